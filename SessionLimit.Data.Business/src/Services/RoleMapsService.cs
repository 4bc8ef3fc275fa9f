/*
 * Implements the role maps service contract by keeping a role maps repository that is supplied
 * through the constructor.
 */
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;

namespace SessionLimit.Data.Business.Services
{
    public class RoleMapsService: IRoleMapsService
    {
        private readonly IRoleMapsRepository _roleMapsRepsoitory;
        /// <summary>
        /// Stores the given repository as it is, with no null check.
        /// </summary>
        public RoleMapsService(IRoleMapsRepository roleMapsRepsoitory)
        {
            _roleMapsRepsoitory = roleMapsRepsoitory;
        }
    }
}
