/*
 * Registers AutoMapper maps between the database entities (t_* types) and the DTOs used by the
 * agent, web and private web API layers, plus a few DTO-to-DTO maps. Almost every map calls
 * ReverseMap, so the same profile converts in both directions. Members are matched by name unless
 * ForMember renames, flattens or ignores them. Several maps read through navigation properties
 * such as Computer, Domain, User or ADObject, so callers must load those for the fields to be
 * filled. Maps created with MemberList.None are skipped by configuration validation for unmapped
 * members.
 */
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Model.DTOs.Cache;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Authentication.Response;
using SessionLimit.Model.DTOs.Web.Computer;
using SessionLimit.Model.DTOs.Web.Report.Response;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.DTOs.Web.Scope;
using SessionLimit.Model.DTOs.Web.Session;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Models;
using AutoMapper;

namespace SessionLimit.Data.Business.Mapper
{
    /// <summary>
    /// AutoMapper picks up these maps when the profile is added to a mapper configuration; the
    /// class holds no state beyond them.
    /// </summary>
    public class MappingProfile : Profile
    {
        /// <summary>
        /// Only registers maps; nothing is converted here. Broken member names or types show up
        /// when the configuration is built or validated, not at this call.
        /// </summary>
        public MappingProfile()
        {
            // ReverseMap registers the opposite direction from the same name matching, so each
            // pair here is usable entity-to-DTO and DTO-to-entity.
            CreateMap<t_ADObjectMaps, t_ADObjectMapsDto>()
               .ReverseMap();
            // The entity's unprefixed collections feed the DTO's t_-prefixed collections; each
            // element is converted with the element maps registered in this constructor, whose
            // order does not matter.
            CreateMap<t_ADObjects, t_ADObjectsDto>()
                .ForMember(a => a.t_ADObjectMaps, o => o.MapFrom(s => s.ADObjectMaps))
                .ForMember(a => a.t_PolicyComputerMaps, o => o.MapFrom(s => s.PolicyComputerMaps))
                .ForMember(a => a.t_PolicyUserMaps, o => o.MapFrom(s => s.PolicyUserMaps))
                .ReverseMap();
            // TotalLimit has no entity source and stays at its default after mapping.
            CreateMap<t_Policies, t_PoliciesDto>()
                .ForMember(a => a.TotalLimit, o => o.Ignore())
                .ReverseMap();
            // The DTO spells the id PoliciyId, so name matching alone would leave it unset; this
            // explicit source is needed.
            CreateMap<t_PolicyComputerMaps, t_PolicyComputerMapsDto>()
                .ForMember(a => a.PoliciyId, o => o.MapFrom(s => s.PolicyId))
                .ReverseMap();
            // Plain name-for-name copy in both directions.
            CreateMap<t_PolicyUserMaps, t_PolicyUserMapsDto>()
                .ReverseMap();
            CreateMap<t_IPPolicies, t_IPPoliciesDto>()
                .ReverseMap();
            // The DTO's t_* collections are not filled from the entity's navigations.
            CreateMap<t_Computers, t_ComputersDto>(MemberList.None)
                .ReverseMap();
            CreateMap<t_Domains, t_DomainsDto>()
                .ReverseMap();
            // Parent is converted with this same map, so a chain of parent scopes is copied as
            // deep as the loaded entity graph goes.
            CreateMap<t_Scopes, t_ScopesDto>(MemberList.None)
                .ForMember(a => a.ParentDto, o => o.MapFrom(s => s.Parent))
                .ReverseMap();
            // The actions and events collections on the DTO are left unset by this map.
            CreateMap<t_Sessions, t_SessionsDto>()
                .ForMember(a => a.t_ActionsDto, o => o.Ignore())
                .ForMember(a => a.t_EventsDto, o => o.Ignore())
                .ReverseMap();
            CreateMap<t_Settings, t_SettingsDto>()
                .ReverseMap();
            // ActivityDeniedLogs is never filled from the entity here.
            CreateMap<t_Users, t_UsersDto>()
                .ForMember(a => a.ActivityDeniedLogs, o => o.Ignore())
                .ReverseMap();
            // ActivityTypeScopeName and SamAccountName are set by the caller after mapping.
            CreateMap<t_Events, t_EventsDto>()
                .ForMember(a => a.ActivityTypeScopeName, o => o.Ignore())
                .ForMember(a => a.SamAccountName, o => o.Ignore())
                .ForMember(a => a.t_ActivityDeniedLogsDto, o => o.Ignore())
                .ReverseMap();

            //Agent Mapping

            CreateMap<t_Scopes, ActionTypesScopeResponseDto>()
                .ForMember(a => a.RowGUID, o => o.Ignore())
                .ReverseMap();

            //Web Api Mapping

            // Directory data fills only the directory fields; the rest is set by the caller.
            CreateMap<LdapResponseDto, t_Computers>(MemberList.None)
                .ReverseMap();

            // Same directory-only fill as the entity map above, but into the computer DTO.
            CreateMap<LdapResponseDto, t_ComputersDto>(MemberList.None)
                .ReverseMap();

            // A null MobileAttribute becomes an empty string, so the settings DTO never carries
            // null for it; the reverse direction copies the empty string back as is.
            CreateMap<t_Domains, ActiveDirectorySettingsDto>()
                .ForMember(a => a.MobileAttribute, o => o.MapFrom(s => s.MobileAttribute == null ? string.Empty : s.MobileAttribute))
                .ReverseMap();

            // ObjectGuid is ignored; all other members are copied by name.
            CreateMap<HeartBeatRequestDto, ADComputerRequestDto>()
                .ForMember(a => a.ObjectGuid, o => o.Ignore())
                .ReverseMap();

            // Flattens the nested ComputerItem onto the flat request. AutoMapper null-checks
            // member chains in MapFrom, so a null ComputerItem leaves these fields at their
            // defaults instead of throwing.
            CreateMap<SessionPolicyDto, ADComputerRequestDto>()
                .ForMember(a => a.IPAddress, o => o.MapFrom(s => s.ComputerItem.IPAddress))
                .ForMember(a => a.ComputerUId, o => o.MapFrom(s => s.ComputerItem.ComputerUId))
                .ForMember(a => a.ComputerName, o => o.MapFrom(s => s.ComputerItem.ComputerName))
                .ForMember(a => a.OperatingSystem, o => o.MapFrom(s => s.ComputerItem.OperatingSystem))
                .ForMember(a => a.AgentVersion, o => o.MapFrom(s => s.ComputerItem.AgentVersion))
                .ForMember(a => a.ObjectGuid, o => o.Ignore())
                .ReverseMap();

            // The user name and SID come from UserInformation; ObjectType and ObjectGuid stay
            // unset.
            CreateMap<SessionPolicyDto, ADUserRequestDto>()
                .ForMember(a => a.SamAccountName, o => o.MapFrom(s => s.UserInformation.UserName))
                .ForMember(a => a.UserSID, o => o.MapFrom(s => s.UserInformation.UserSID))
                .ForMember(a => a.ObjectType, o => o.Ignore())
                .ForMember(a => a.ObjectGuid, o => o.Ignore())
                .ReverseMap();

            // ComputerInfo and UserInfo are built from the whole source object, so AutoMapper
            // needs a map from SessionPolicyDto to each of their types, such as the two maps just
            // above.
            CreateMap<SessionPolicyDto, ADUserComputerMapDto>()
                .ForMember(a => a.UserDomainFQDN, o => o.MapFrom(s => s.UserInformation.Domain))
                .ForMember(a => a.ComputerDomainFQDN, o => o.MapFrom(s => s.ComputerItem.DomainFQDN))
                .ForMember(a => a.ComputerInfo, o => o.MapFrom(s => s))
                .ForMember(a => a.UserInfo, o => o.MapFrom(s => s))
                .ReverseMap();

            // Name and DisplayName differ only in name; everything else matches by name.
            CreateMap<LdapResponseDto, t_Users>()
                .ForMember(a => a.DisplayName, o => o.MapFrom(s => s.Name))
                .ReverseMap();

            // Declares the user-to-directory direction explicitly, skipping validation of
            // LdapResponseDto members that t_Users cannot fill.
            CreateMap<t_Users, LdapResponseDto>(MemberList.None)
                .ForMember(a => a.Name, o => o.MapFrom(s => s.DisplayName))
                .ReverseMap();

            // ComputerUId, ComputerName and DomainName come through the Computer and Domain
            // navigations; if those are not loaded they end up null or default.
            CreateMap<t_Sessions, SessionResponseDto>()
               .ForMember(a => a.ComputerId, o => o.MapFrom(s => s.ComputerId))
               .ForMember(a => a.ComputerUId, o => o.MapFrom(s => s.Computer.ComputerUId))
               .ForMember(a => a.ComputerName, o => o.MapFrom(s => s.Computer.Name))
               .ForMember(a => a.DomainName, o => o.MapFrom(s => s.Domain.FQDN))
               .ForMember(a => a.SessionStart, o => o.MapFrom(s => s.SessionStart))
               .ForMember(a => a.IsRemote, o => o.MapFrom(s => s.IsRemote))
               .ForMember(a => a.SessionGUID, o => o.MapFrom(s => s.SessionGUID))
                .ReverseMap();

            // Copies the user fields that share names with the token DTO.
            CreateMap<t_Users, TokenUserInfoDto>()
                .ReverseMap();

            // The role's Description is shown as its Name.
            CreateMap<t_Roles, RoleReponseDto>()
                .ForMember(a => a.Name, o => o.MapFrom(s => s.Description))
                .ReverseMap();

            // The domain's FQDN serves as its display name in the login list.
            CreateMap<t_Domains, LoginDomainResponseDto>()
                .ForMember(a => a.Name, o => o.MapFrom(s => s.FQDN))
                .ForMember(a => a.ObjectGuid, o => o.MapFrom(s => s.ObjectGUID))
                .ReverseMap();

           

            // Category codes are compared in upper case and exactly, so the source must already be
            // upper-cased. Any category other than user, person, group or computer becomes
            // OrganisationalUnit, including null and unknown values.
            CreateMap<LdapResponseDto, ADSearchResponseDto>(MemberList.None)
                .ForMember(a => a.ADObjectTypeId, o => o.MapFrom(s => s.ObjectCategory == "USER" || s.ObjectCategory == "PERSON" ? (long)ADObjectTypeEnum.User : s.ObjectCategory == "GROUP" ? (long)ADObjectTypeEnum.Group : s.ObjectCategory == "COMPUTER" ? (long)ADObjectTypeEnum.Computer : (long)ADObjectTypeEnum.OrganisationalUnit))
                .ForMember(a => a.SamAccountName, o => o.MapFrom(s => s.ObjectCategory == "ORGANIZATIONAL-UNIT" ? s.Name : s.SamAccountName))
                .ForMember(a => a.ObjectType, o => o.MapFrom(s => s.ObjectCategory == "PERSON" ? "USER" : s.ObjectCategory))
                .ReverseMap();

            // A role map row points at either a user or a directory object. With UserId = 5 the
            // GUID, account name and domain come from User and ObjectType is User; with UserId
            // null they come from ADObject, ObjectType is Group and DomainName is an empty string.
            CreateMap<t_RoleMaps, ADSearchResponseDto>(MemberList.None)
                .ForMember(a => a.ObjectGuid, o => o.MapFrom(s => s.UserId != null ? s.User.ObjectGUID : s.ADObject.ObjectGUID))
                .ForMember(a => a.SamAccountName, o => o.MapFrom(s => s.UserId != null ? s.User.SamAccountName : s.ADObject.Name))
                .ForMember(a => a.ObjectType, o => o.MapFrom(s => s.UserId != null ? ADObjectTypeEnum.User : ADObjectTypeEnum.Group))
                .ForMember(a => a.DomainName, o => o.MapFrom(s => s.UserId != null ? s.User.Domain.FQDN : ""))
                .ReverseMap();
                

            CreateMap<t_ReleaseNotes, t_ReleaseNotesDto>()
                .ReverseMap();

            // The *Str display names are set by the caller after mapping.
            CreateMap<t_Mfas, t_MfasDto>()
                .ForMember(a => a.RemoteLogonOptionTypeStr, o => o.Ignore())
                .ForMember(a => a.InteractiveLogonOptionTypeStr, o => o.Ignore())
                .ReverseMap();

            // Straight name-matched copy between MFA map entity and DTO.
            CreateMap<t_MfaMaps, t_MfaMapsDto>()
                .ReverseMap();

            CreateMap<t_SmsProviders, t_SmsProvidersDto>()
                .ReverseMap();

            // Report name and GUID are exposed under the generic Name and ObjectGuid members.
            CreateMap<t_ReportLookup, ReportLookupDto>()
                .ForMember(a => a.Name, o => o.MapFrom(s => s.ReportName))
                .ForMember(a => a.ObjectGuid, o => o.MapFrom(s => s.ReportGuid))
                .ReverseMap();

            // Copies offline license settings to and from the license library's item type by
            // matching member names.
            CreateMap<OfflineLicenseSettingsDto, Telrilix.License.Items.OfflineLicenseInfoItem>()
            .ReverseMap();

            // The nullable numeric flags become booleans: only an exact value of 1 gives true, so
            // null, 0 or 2 all give false.
            CreateMap<t_Computers, AgentInfoDto>()
                .ForMember(a => a.IsADDeleted, o => o.MapFrom(s => s.IsADDeleted != null && s.IsADDeleted == 1 ? true : false))
                .ForMember(a => a.IsADEnabled, o => o.MapFrom(s => s.IsADEnabled != null && s.IsADEnabled == 1 ? true : false))
                .ReverseMap();

            //t_Sessions→OpenSessionDto
            CreateMap<t_Sessions, OpenSessionDto>()
                .ForMember(a => a.SessionId, o => o.MapFrom(s => s.Id))
                .ForMember(a => a.SessionStartDate, o => o.MapFrom(s => s.SessionStart))
                .ForMember(a => a.IsRemote, o => o.MapFrom(s => s.IsRemote))
                .ForMember(a => a.ComputerName, o => o.MapFrom(s => s.Computer.Name))
                .ReverseMap();

            // ScopeName is renamed to Name; Id and ParentId copy directly.
            CreateMap<t_Scopes, ScopeDto>()
                    .ForMember(a => a.Id, o => o.MapFrom(s => s.Id))
                    .ForMember(a => a.Name, o => o.MapFrom(s => s.ScopeName))
                    .ForMember(a => a.ParentId, o => o.MapFrom(s => s.ParentId))
                    .ReverseMap();
            // ObjectType takes the scope id of the object type. SamAccountType is matched as an
            // exact string against the listed codes: "805306368" becomes "User Object
            // (805306368)", while null, empty or any unlisted value, including numbers with extra
            // spaces, becomes an empty string.
            CreateMap<t_ADObjects, ADDto>()
                   .ForMember(a => a.Name, o => o.MapFrom(s => s.Name))
                    .ForMember(a => a.ObjectType, o => o.MapFrom(s => s.ADObjectTypeScopeId))
                    .ForMember(a => a.WhenCreated, o => o.MapFrom(s => s.WhenCreated))
                    .ForMember(a => a.WhenChanged, o => o.MapFrom(s => s.WhenChanged))
                    .ForMember(a => a.DistinguishedName, o => o.MapFrom(s => s.DistinguishedName))
                    .ForMember(a => a.ObjectSid, o => o.MapFrom(s => s.ObjectSid))
                    .ForMember(a => a.ObjectCategory, o => o.MapFrom(s => s.ObjectCategory))
                    .ForMember(a => a.SamAccountType, o => o.MapFrom(s => s.SamAccountType == string.Empty ||
                                                            s.SamAccountType == null ? string.Empty :
                                                            s.SamAccountType == "268435456" ? "Group Object (268435456)" :
                                                            s.SamAccountType == "536870912" ? "Group Object (536870912)" :
                                                            s.SamAccountType == "805306368" ? "User Object (805306368)" :
                                                            s.SamAccountType == "1073741824" ? "Computer Object (1073741824)" :
                                                            s.SamAccountType == "2147483648" ? "Security Group (2147483648)" :
                                                            s.SamAccountType == "268435457" ? "Local Group (268435457)" :
                                                            string.Empty))
                    .ForMember(a => a.SamAccountName, o => o.MapFrom(s => s.SamAccountName))
                    .ForMember(a => a.ObjectGUID, o => o.MapFrom(s => s.ObjectGUID))
                    .ReverseMap();
            // Cache DTOs are filled from same-named entity members only.
            CreateMap<t_Computers, ComputerCacheDto>()
                .ReverseMap();
            CreateMap<t_Users, UserCacheDto>()
                .ReverseMap();
            // ObjectSid feeds UserSID and ObjectType stays unset; unlike the SessionPolicyDto map,
            // ObjectGuid is not ignored, so it is filled by name matching.
            CreateMap<t_Users, ADUserRequestDto>()
                .ForMember(a => a.UserSID, o => o.MapFrom(s => s.ObjectSid))
                .ForMember(a => a.ObjectType, o => o.Ignore())
                .ReverseMap();
        }
    }
}
