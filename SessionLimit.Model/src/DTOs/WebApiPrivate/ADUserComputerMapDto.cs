/*
 * Pairs a computer request and a user request, each with its domain FQDN.
 */
namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class ADUserComputerMapDto
    {
        /// <summary>
        /// Creates both info objects, so neither starts null.
        /// </summary>
        public ADUserComputerMapDto()
        {
            ComputerInfo = new ADComputerRequestDto();
            UserInfo = new ADUserRequestDto();
        }
        public string UserDomainFQDN { get; set; }
        public string ComputerDomainFQDN { get; set; }
        public ADComputerRequestDto ComputerInfo { get; set; }
        public ADUserRequestDto UserInfo { get; set; }
    }
}
