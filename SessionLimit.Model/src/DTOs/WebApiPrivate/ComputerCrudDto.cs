/*
 * Bundles a computer request with its domain entity and an IsUpdateLastHeartBeat flag.
 */
using SessionLimit.Model.Models;

namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class ComputerCrudDto
    {
        public ADComputerRequestDto ADComputerRequestDto { get; set; }
        public t_Domains Domains { get; set; }

        public bool IsUpdateLastHeartBeat { get; set; }
    }
}
