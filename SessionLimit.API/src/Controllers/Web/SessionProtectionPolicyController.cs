/*
 * Serves the HTTP side of session protection policies: the policy records, their IP restrictions,
 * the computer and user target groups mapped to a policy, the domain searches used to pick those
 * targets, priority reordering and paged search. Each action is a thin pass-through that binds
 * input and awaits one call on one of five injected services. It then returns that service's
 * result object as a 400 body when IsOk is false, or as a 200 body otherwise. Actions share
 * nothing but the readonly service references, and the controller imposes no order between calls.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using SessionLimit.API.Attributes;
using SessionLimit.API.Controllers.Base;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.DTOs.Web.Role.Request;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.API.Controllers.Web
{
    /// <summary>
    /// [controller] resolves to SessionProtectionPolicy, so GetSPPById is reached at GET
    /// api/seslim/web/SessionProtectionPolicy/GetSPPById?id=12.
    /// </summary>
    [Route("api/seslim/web/[controller]")]
    [ApiController]
    public class SessionProtectionPolicyController : ApiControllerBase
    {
        /// <summary>
        /// Used by the general policy actions and by UpdatePolicyPriority.
        /// </summary>
        private readonly IPoliciesService _policiesService;
        /// <summary>
        /// Backs every action in the IP Restrictions region except the two domain searches.
        /// </summary>
        private readonly IIPPoliciesService _iPPoliciesService;
        /// <summary>
        /// Used only by the Computer Target Group actions.
        /// </summary>
        private readonly IPolicyComputerMapsService _policyComputerMapsService;
        /// <summary>
        /// Used by the User Target Group actions and also by GetPaginationData.
        /// </summary>
        private readonly IPolicyUserMapsService _policyUserMapsService;
        /// <summary>
        /// Used only by the two domain search actions in the IP Restrictions region.
        /// </summary>
        private readonly IDomainService _domainService;

        /// <summary>
        /// The configuration is passed to ApiControllerBase, and each service is kept for the life
        /// of this controller instance.
        /// </summary>
        public SessionProtectionPolicyController(IConfiguration configuration, IPoliciesService policiesService, IIPPoliciesService iPPoliciesService, IPolicyComputerMapsService policyComputerMapsService, IPolicyUserMapsService policyUserMapsService, IDomainService domainService) : base(configuration)
        {
            _policiesService = policiesService;
            _iPPoliciesService = iPPoliciesService;
            _policyComputerMapsService = policyComputerMapsService;
            _policyUserMapsService = policyUserMapsService;
            _domainService = domainService;
        }

        #region Policy Genel Methodları

        /// <summary>
        /// Seçili Session Protection Policy Getirilir.
        /// </summary>
        /// <param name="id">SPP Id</param>
        [HttpGet("GetSPPById")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> GetSPPById(long id)
        {
            // The simple long id binds from the query string. The whole service result is sent
            // back, so clients can read success from its IsOk field as well as from the status
            // code.
            var result = await _policiesService.GetSPPById(id);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// Session Protection Policy'e Ait Tüm Veriler Getirilir.
        /// </summary>
        [HttpGet("GetAllSPPolicy")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> GetAllSPPolicy()
        {
            // Takes no input and no paging parameters; GetPaginationData is the route that
            // searches and pages.
            var result = await _policiesService.GetAllSPPolicy();

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// Session Protection Policy Eklenir.
        /// </summary>
        /// <param name="policy">SPP Policy</param>
        [HttpPost("AddSessionProtectionPolicy")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> AddSessionProtectionPolicy(SessionProtectionPolicyDto policy)
        {
            // Under [ApiController] the complex DTO binds from the JSON body. If model validation
            // fails, the framework answers 400 before this line runs.
            var result = await _policiesService.AddSessionProtectionPolicy(policy);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// Session Protection Policy Update Edilir.
        /// </summary>
        /// <param name="policy">Update edilecek policy modeli </param>
        [HttpPost("UpdateSessionProtectionPolicy")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> UpdateSessionProtectionPolicy(SessionProtectionPolicyDto policy)
        {
            // Shares the DTO type with AddSessionProtectionPolicy and differs only in route and
            // service call. This action adds no check of its own on the model's identity.
            var result = await _policiesService.UpdateSessionProtectionPolicy(policy);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);

        }

        /// <summary>
        /// Session Protection Policies Delete Edilir.
        /// </summary>
        /// <param name="idList">IdList</param>
        [HttpPost("DeleteSessionProtectionPolicies")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> DeleteSessionProtectionPolicies(List<long> idList)
        {
            // idList binds from the JSON body as an array such as [4, 9], so several policies go
            // to the service in one call. A single IsOk sets the status for the whole batch.
            var result = await _policiesService.DeleteSessionProtectionPolicies(idList);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);

        }
        #endregion

        #region IP Restrictions

        /// <summary>
        /// Bilgisayar ve Grup bilgileri aranır.
        /// </summary>
        [HttpPost("GetDomainComputerAndGroupOrOU")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786", "2BBCF4E0-DDCE-4509-B1C2-F0143E4A0628" })]
        public async Task<IActionResult> GetDomainComputerAndGroupOrOU(DomainRequestDto pDomainRequestDto)
        {
            // Goes to IDomainService instead of a policy service. It lists a second permission
            // string beside the one used on the policy writes, and the DomainRequestDto binds from
            // the JSON body.
            var result = await _domainService.GetDomainComputerAndGroupOrOU(pDomainRequestDto);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// Kullanıcı bilgisi aranır.
        /// </summary>
        [HttpPost("GetDomainUserAndGroupOrOU")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786", "2BBCF4E0-DDCE-4509-B1C2-F0143E4A0628" })]
        public async Task<IActionResult> GetDomainUserAndGroupOrOU(DomainRequestDto pDomainRequestDto)
        {
            // Same shape and the same two permission strings as GetDomainComputerAndGroupOrOU, but
            // it calls the user-and-group search on the domain service.
            var result = await _domainService.GetDomainUserAndGroupOrOU(pDomainRequestDto);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// Session Protection Policy'e Ait IP Adresleri Getirilir.
        /// </summary>
        [HttpGet("GetPolicyIpRestriction")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> GetPolicyIpRestriction(long policyId)
        {
            // policyId binds from the query string, for example
            // GetPolicyIpRestriction?policyId=12; the route takes no other filter.
            var result = await _iPPoliciesService.GetPolicyIpRestriction(policyId);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// Session Protection Policy İçin Yeni Bir IP Adresi Eklenir.
        /// </summary>
        /// <param name="iPAddressList">Eklenecek IP listesi</param>
        [HttpPost("AddPolicyIpRestriction")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> AddPolicyIpRestriction(List<IPAddressDto> iPAddressList)
        {
            // The body is a JSON array of IPAddressDto, so several addresses travel in one
            // request, and one IsOk result covers the whole list.
            var result = await _iPPoliciesService.AddPolicyIpRestriction(iPAddressList);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// Session Protection Policy İçin IP Adresleri Eklenir veya Güncellenir.
        /// </summary>
        /// <param name="iPAddressList">Eklenecek veya güncellenecek ip listesi</param>
        [HttpPost("UpdatePolicyIpRestriction")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> UpdatePolicyIpRestriction(List<IPAddressDto> iPAddressList)
        {
            // The route says Update, but the call is AddOrUpdatePolicyIpRestriction, a different
            // service method from the one AddPolicyIpRestriction uses.
            var result = await _iPPoliciesService.AddOrUpdatePolicyIpRestriction(iPAddressList);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// Gelen IP Id'sine göre IP tablosundan ilgili satır silinir.
        /// </summary>
        /// <param name="ipId">Silinecek ip adresi id'si</param>
        [HttpGet("DeleteIpRestrictionFromIPTable")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> DeleteIpRestrictionFromIPTable(long ipId)
        {
            // Works on a single IP row by its own id, not by policy id. The route is mapped to
            // HTTP GET, so ipId arrives in the query string, as in
            // DeleteIpRestrictionFromIPTable?ipId=31.
            var result = await _iPPoliciesService.DeleteIpRestrictionFromIPTable(ipId);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// Session Protection Policy'e Ait IP Adresleri Toplu Silinir.
        /// </summary>
        /// <param name="policyId">policy id</param>
        [HttpPost("DeletePolicyIpRestriction")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> DeletePolicyIpRestriction(long policyId)
        {
            // policyId is a simple type, so even on this POST it binds from the query string
            // rather than the body. It addresses the policy's IP rows as a set, unlike
            // DeleteIpRestrictionFromIPTable, which takes a single row id.
            var result = await _iPPoliciesService.DeletePolicyIpRestriction(policyId);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }


        #endregion

        #region Computer Target Group

        /// <summary>
        /// Session Protection Policy'e Ait Computer Maps Getirilir.
        /// </summary>
        [HttpGet("GetPolicyComputerMaps")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786", "2BBCF4E0-DDCE-4509-B1C2-F0143E4A0628" })]
        public async Task<IActionResult> GetPolicyComputerMaps(long policyId)
        {
            // Lists the same second permission string as the domain searches, which
            // GetPolicyUserMaps does not. policyId binds from the query string.
            var result = await _policyComputerMapsService.GetPolicyComputerMaps(policyId);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// Session Protection Policy'e Ait Computer Target Group Eklenir veya Güncellenir.
        /// </summary>
        /// <param name="computerUserMapsDto">Eklenecek Computer Target Group Modeli</param>
        [HttpPost("AddOrUpdatePolicyComputerMaps")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> AddOrUpdatePolicyComputerMaps(ComputerUserMapsDto computerUserMapsDto)
        {
            // Both target-group regions accept ComputerUserMapsDto. This action sends it to the
            // computer maps service, while AddOrUpdatePolicyUserMaps sends the same type to the
            // user maps service.
            var result = await _policyComputerMapsService.AddOrUpdatePolicyComputerMaps(computerUserMapsDto);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// Session Protection Policy'e Ait Computer Maps Policy Id'ye göre Silinir.
        /// </summary>
        /// <param name="policyId">policy id</param>
        [HttpPost("DeletePolicyComputerMaps")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> DeletePolicyComputerMaps(long policyId)
        {
            // As with DeletePolicyIpRestriction, policyId binds from the query string despite the
            // POST verb, and the whole policy is handled in one service call.
            var result = await _policyComputerMapsService.DeletePolicyComputerMaps(policyId);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }
        #endregion

        #region User Target Group

        /// <summary>
        /// Session Protection Policy'e Ait User & Group Maps Getirilir.
        /// </summary>
        [HttpGet("GetPolicyUserMaps")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> GetPolicyUserMaps(long policyId)
        {
            // Carries only the single permission string, while its computer counterpart also lists
            // a second one. policyId binds from the query string.
            var result = await _policyUserMapsService.GetPolicyUserMaps(policyId);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// Session Protection Policy'e Ait Yeni User & Group Bilgisi Ekler veya Update Eder.
        /// </summary>
        /// <param name="computerUserMapsDto">Eklenecek User & Group Modeli</param>
        [HttpPost("AddOrUpdatePolicyUserMaps")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> AddOrUpdatePolicyUserMaps(ComputerUserMapsDto computerUserMapsDto)
        {
            // Takes the same ComputerUserMapsDto as the computer target action; only the service
            // that receives the model differs.
            var result = await _policyUserMapsService.AddOrUpdatePolicyUserMaps(computerUserMapsDto);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// SPP User ve Group'taki modelin yoksa UserGroupProtected=0 olarak ekler varsa günceller
        /// </summary>
        [HttpPost("AddUserAndGroupUnprotected")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> AddUserAndGroupUnprotected(List<ADSearchResponseDto> pADSearchResponseDto)
        {
            // The body is a JSON array of ADSearchResponseDto, and the whole list goes to the user
            // maps service in one call. A single IsOk result therefore stands for every entry.
            var result = await _policyUserMapsService.AddUserAndGroupUnprotected(pADSearchResponseDto);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        /// <summary>
        /// Session Protection Policy'e Ait User & Group Maps Policy Id'ye göre Siler.
        /// </summary>
        /// <param name="policyId">policy id</param>
        [HttpPost("DeletePolicyUserMaps")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<IActionResult> DeletePolicyUserMaps(long policyId)
        {
            // Mirrors DeletePolicyComputerMaps for user and group maps. policyId binds from the
            // query string, and one service call handles the whole policy.
            var result = await _policyUserMapsService.DeletePolicyUserMaps(policyId);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        #endregion

        #region UI Actions


        /// <summary>
        /// Session Protection Policy'nin Sırası Değiştirilerek Update Edilir.
        /// </summary>
        /// <param name="policyPriorityOrderList">Policy Sıra Listesi</param>
        [HttpPost("UpdatePolicyPriority")]
        [SLAuthorize(Permission = new String[] { "9D8F8215-6792-4326-B478-ADAE0625D786" })]
        public async Task<ActionResult> UpdatePolicyPriority(List<PolicyPriorityOrderDto> policyPriorityOrderList)
        {
            // The body is a JSON array of PolicyPriorityOrderDto, so a reordering is sent as one
            // list in one service call. Its IsOk decides the status for the whole reorder.
            var result = await _policiesService.UpdatePolicyPriority(policyPriorityOrderList);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);

        }

        /// <summary>
        /// Kısıtlama Kayıtları Arama ve Sayfalama
        /// </summary>
        /// <param name="pi">Kısıtlama Arama Pagination Item</param>
        [HttpPost("GetPaginationData")]
        [SLAuthorize(Permission = new String[] { "FCCFAA53-AA6C-4174-9013-0B4617953246", "9D8F8215-6792-4326-B478-ADAE0625D786", "2BBCF4E0-DDCE-4509-B1C2-F0143E4A0628" })]
        public async Task<ActionResult> GetPaginationData(PaginationItem<LimitationSearchDto> pi)
        {
            // Searches through the user maps service and passes true as the second argument on
            // every call from this route. PaginationItem<LimitationSearchDto> binds from the JSON
            // body, and this action lists three permission strings, the most of any action in the
            // controller.
            var result = await _policyUserMapsService.GetPaginationData(pi, true);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        #endregion
    }
}
