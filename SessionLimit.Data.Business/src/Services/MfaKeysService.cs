/*
 * Wraps an injected IMfaKeysRepository, kept in a read-only field that only the constructor sets;
 * the class declares no other members.
 */
using System.Text.Json;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Items;

namespace SessionLimit.Data.Business.Services
{
    public class MfaKeysService : IMfaKeysService
    {
        private readonly IMfaKeysRepository _mfaKeysRepository;

        public MfaKeysService(IMfaKeysRepository mfaKeysRepository)
        {
            _mfaKeysRepository = mfaKeysRepository;
        }
    }
}
