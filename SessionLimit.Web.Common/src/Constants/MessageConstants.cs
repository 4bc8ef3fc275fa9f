/*
 * Holds the English texts of result and log messages in one private dictionary, which is built
 * once when the class is first used. The properties hold no text of their own: they look the text
 * up on every read, so editing an entry changes what every reader of that property gets. Keys that
 * begin with Log have texts but no property, so they can only be read by passing the key string to
 * CheckLanguage.
 */
namespace SessionLimit.Web.Common.Constants
{
    /// <summary>
    /// Texts the services return and log. Each member is looked up by its own name through
    /// CheckLanguage; a key that has no text comes back as the key itself.
    /// </summary>
    public static class MessageConstants
    {
        /// <summary>
        /// Private and filled only by its initializer, so the texts cannot change at run time.
        /// OrdinalIgnoreCase lets "success" and "SUCCESS" both find Success. It also means that two
        /// keys differing only in case clash: the initializer's Add would throw when the class is
        /// first touched.
        /// </summary>
        private static readonly Dictionary<string, string> _texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "UpdateSuccess", "The record was updated." },
            { "AddFail", "The record could not be added." },
            { "UpdateFail", "The record could not be updated." },
            { "DomainNotFound", "The domain was not found." },
            { "DeletedFail", "The record could not be deleted." },
            { "AddSuccess", "The record was added." },
            { "UsernamePasswordIncorrect", "The user name or password is incorrect." },
            { "UnwantedErrorOccurred", "An unexpected error occurred." },
            { "DeletedSuccess", "The record was deleted." },
            { "AgentLoggedOut", "Your session has been logged off." },
            { "VerificationTypeIsNotAvailable", "This verification type is not available." },
            { "OtpCodeError", "The verification code is incorrect." },
            { "AgentYouCannotLoginMultiSessionLimit", "You cannot log on: you have reached your maximum number of open sessions." },
            { "FailMfaFirstSms", "The first verification SMS could not be sent." },
            { "DomainCouldNotBeFetched", "The domain could not be fetched." },
            { "UserNotFound", "The user was not found." },
            { "SystemError", "A system error occurred." },
            { "Success", "The operation was successful." },
            { "PolicyNotFound", "The policy was not found." },
            { "NotificationControl", "Please check the notification settings." },
            { "LogoffSuccessful", "The logoff command was sent." },
            { "FailedToSendSMS", "The SMS could not be sent." },
            { "DomainConnectionFail", "The connection to the domain failed." },
            { "AgentComputerInformationNotRetrieved", "The computer information could not be retrieved." },
            { "AgentCannotLogin", "You are not allowed to log on." },
            { "ValidationCodeTimeout", "The verification code has expired." },
            { "UserOpenSessionNotFound", "No open session of the user was found." },
            { "RoleAssignmentError", "The role could not be assigned." },
            { "OtpCodeAttemptCountError", "The maximum number of verification attempts has been reached." },
            { "NotLookup", "No lookup record was found." },
            { "MaximumOTPSendingLimitHasBeenReached", "The maximum number of verification codes has been sent." },
            { "LicenseNotFound", "No valid licence was found." },
            { "Failed", "The operation failed." },
            { "DomainConnectionSuccess", "The connection to the domain was successful." },
            { "AgentNotHavePermissionToAccessThisComputer", "You do not have permission to log on to this computer." },
            { "UserDeletionSuccessful", "The user was deleted." },
            { "UserAuthenticatorResetSuccessful", "The user's authenticator was reset." },
            { "RoleCouldNotBeFetched", "The roles could not be fetched." },
            { "RoleAssignmentSuccessful", "The role was assigned." },
            { "PolicyIpRestrictionNotFound", "The policy's IP restriction was not found." },
            { "PolicyComputerMapsNotFound", "The policy's computer assignments were not found." },
            { "HBSessionCheckException", "An error occurred while checking the sessions of the heartbeat." },
            { "HBActionDataException", "An error occurred while reading the actions of the heartbeat." },
            { "DisableUser", "The user account is disabled." },
            { "ComputerNotFound", "The computer was not found." },
            { "AgentSettingsException", "An error occurred while reading the agent settings." },
            { "UserGroupMapError", "The user could not be mapped to the group." },
            { "UserAuthenticatorNotFound", "No authenticator is registered for the user." },
            { "SinceTheyWereAuthorized", "These objects were skipped because they are already authorized." },
            { "ShutDownSuccessful", "The shutdown command was sent." },
            { "SendMessageSuccessful", "The message was sent." },
            { "SamAccountNameCouldNotBeResolved", "The account name could not be resolved." },
            { "RestartSuccessful", "The restart command was sent." },
            { "RestartAgentServiceSuccessful", "The agent service restart command was sent." },
            { "PolicyAlreadyExist", "A policy with this name already exists." },
            { "OpenSessionNotfound", "No open session was found." },
            { "NotAdd", "The record was not added." },
            { "NoRecordFound", "No record was found." },
            { "NameSupplyError", "The name could not be supplied." },
            { "MobileAttributeNotNull", "The mobile attribute must not be empty." },
            { "MfaPolicyMapsNotFound", "No two-factor policy is assigned." },
            { "MaxPolicy", "The maximum number of policies has been reached." },
            { "InformationToLogin", "Please enter your logon information." },
            { "ErrorWhileAddingUser", "An error occurred while adding the user." },
            { "EmailBodyMessage", "The requested report is attached." },
            { "DomainNotFoundForPolicy", "The domain of the policy was not found." },
            { "DomainExist", "The domain already exists." },
            { "DomainCouldNotBeResolved", "The domain could not be resolved." },
            { "CheckMailAdress", "Please check the e-mail address." },
            { "CaptchaNotValid", "The captcha is not valid." },
            { "CaptchaIsExpired", "The captcha has expired." },
            { "CaptchaDataIsIncorrect", "The captcha data is incorrect." },
            { "CannotBeRooted", "The root user cannot be used for this operation." },
            { "ADSmsInfoControl", "The user's phone number in the directory is missing or invalid." },
            { "ADObjectNotFound", "The directory object was not found." },
            { "Log2FAOperations", "Two-factor operations" },
            { "LogSuccess2FAOperations", "Two-factor verification succeeded" },
            { "LogFail2FAOperations", "Two-factor verification failed" },
            { "LogLogonOperations", "Logon operations" },
            { "LogSuccessLogonOperations", "Logon succeeded" },
            { "LogFailLogonOperations", "Logon failed" },
            { "LogMultilogonOperations", "Multiple logon denied" },
            { "LogComputerRestrictionOperations", "Logon denied by computer restriction" },
            { "LogIPRestrictionOperations", "Logon denied by IP restriction" },
            { "LogLockLogonOperations", "Session locked" },
            { "LogUnlockLogonOperations", "Session unlocked" },
            { "LogLogoffLogonOperations", "Session logged off" },
            { "LogPolicyOperations", "Policy operations" },
            { "LogAddPolicyOperations", "Policy added" },
            { "LogChangePolicyOperations", "Policy changed" },
            { "LogDeletePolicyOperations", "Policy deleted" },
            { "LogRolOperations", "Role operations" },
            { "LogAddRolOperations", "Role assigned" },
            { "LogDeleteRolOperations", "Role removed" },
            { "LogServerSettings", "Server settings" },
            { "LogAddServerSettings", "Server settings added" },
            { "LogChangeServerSettings", "Server settings changed" },
            { "LogLDAPSettings", "LDAP settings" },
            { "LogAddLDAPSettings", "LDAP settings added" },
            { "LogChangeLDAPSettings", "LDAP settings changed" },
            { "LogEMailSettings", "E-mail settings" },
            { "LogAddEMailSettings", "E-mail settings added" },
            { "LogChangeEMailSettings", "E-mail settings changed" },
            { "LogSMSSettings", "SMS settings" },
            { "LogAddSMSSettings", "SMS settings added" },
            { "LogChangeSMSSettings", "SMS settings changed" },
            { "LogSyslogSettings", "Syslog settings" },
            { "LogAddSyslogSettings", "Syslog settings added" },
            { "LogChangeSyslogSettings", "Syslog settings changed" },
            { "LogPortal2FASettings", "Portal two-factor settings" },
            { "LogAddPortal2FASettings", "Portal two-factor settings added" },
            { "LogChangePortal2FASettings", "Portal two-factor settings changed" },
            { "LogAgentSettings", "Agent settings" },
            { "LogAddAgentSettings", "Agent settings added" },
            { "LogChangeAgentSettings", "Agent settings changed" },
            { "LogPortalLogonOperations", "Portal logon operations" },
            { "LogSuccessPortalLogonOperations", "Portal logon succeeded" },
            { "LogFailPortalLogonOperations", "Portal logon failed" },
        };

        /// <summary>
        /// Text of a message key, or the key itself when no text is known for it.
        /// </summary>
        public static string CheckLanguage(string key)
        {
            // Checked first because Dictionary.TryGetValue throws on a null key. Null and empty
            // both give an empty string rather than the key.
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            // Example: CheckLanguage("notlookup") returns "No lookup record was found." because
            // case is ignored, while CheckLanguage("LogAddRole") has no entry and returns
            // "LogAddRole".
            return _texts.TryGetValue(key, out var text) ? text : key;
        }

        /// <summary>
        /// Each property is an expression body, so the lookup runs on every read; UpdateSuccess,
        /// for example, yields "The record was updated." If a property is renamed, nameof passes
        /// the new name, and unless the dictionary key is renamed too, the property returns that
        /// name as its text.
        /// </summary>
        public static string UpdateSuccess => CheckLanguage(nameof(UpdateSuccess));
        /// <summary>
        /// AddFail, UpdateFail and DeletedFail are the failure halves of AddSuccess, UpdateSuccess
        /// and DeletedSuccess. All six texts speak of "the record", not of a given type.
        /// </summary>
        public static string AddFail => CheckLanguage(nameof(AddFail));
        public static string UpdateFail => CheckLanguage(nameof(UpdateFail));
        public static string DomainNotFound => CheckLanguage(nameof(DomainNotFound));
        public static string DeletedFail => CheckLanguage(nameof(DeletedFail));
        public static string AddSuccess => CheckLanguage(nameof(AddSuccess));
        /// <summary>
        /// A single text covers both a wrong user name and a wrong password, so the message does
        /// not say which of the two was wrong.
        /// </summary>
        public static string UsernamePasswordIncorrect => CheckLanguage(nameof(UsernamePasswordIncorrect));
        /// <summary>
        /// UnwantedErrorOccurred, SystemError and Failed are three distinct keys, each with its own
        /// general failure wording.
        /// </summary>
        public static string UnwantedErrorOccurred => CheckLanguage(nameof(UnwantedErrorOccurred));
        public static string DeletedSuccess => CheckLanguage(nameof(DeletedSuccess));
        /// <summary>
        /// Speaks to the user ("Your session has been logged off."), unlike LogoffSuccessful, which
        /// reports only that the command was sent.
        /// </summary>
        public static string AgentLoggedOut => CheckLanguage(nameof(AgentLoggedOut));
        public static string VerificationTypeIsNotAvailable => CheckLanguage(nameof(VerificationTypeIsNotAvailable));
        /// <summary>
        /// Code texts: OtpCodeError is a wrong code, OtpCodeAttemptCountError is too many tries,
        /// ValidationCodeTimeout is an expired code, and MaximumOTPSendingLimitHasBeenReached is
        /// too many codes sent.
        /// </summary>
        public static string OtpCodeError => CheckLanguage(nameof(OtpCodeError));
        /// <summary>
        /// The Agent-prefixed texts address the person logging on. This one covers a user whose
        /// open sessions are already at their maximum.
        /// </summary>
        public static string AgentYouCannotLoginMultiSessionLimit => CheckLanguage(nameof(AgentYouCannotLoginMultiSessionLimit));
        /// <summary>
        /// Names the first verification SMS in particular; FailedToSendSMS is the general SMS
        /// failure text.
        /// </summary>
        public static string FailMfaFirstSms => CheckLanguage(nameof(FailMfaFirstSms));
        /// <summary>
        /// DomainCouldNotBeFetched, DomainCouldNotBeResolved, DomainNotFound,
        /// DomainNotFoundForPolicy and DomainExist are separate keys: the first four for different
        /// domain failures, the last for a duplicate.
        /// </summary>
        public static string DomainCouldNotBeFetched => CheckLanguage(nameof(DomainCouldNotBeFetched));
        public static string UserNotFound => CheckLanguage(nameof(UserNotFound));
        public static string SystemError => CheckLanguage(nameof(SystemError));
        /// <summary>
        /// Pairs with Failed further down as the generic outcome texts.
        /// </summary>
        public static string Success => CheckLanguage(nameof(Success));
        public static string PolicyNotFound => CheckLanguage(nameof(PolicyNotFound));
        /// <summary>
        /// Asks the reader to check the notification settings rather than reporting an outcome.
        /// </summary>
        public static string NotificationControl => CheckLanguage(nameof(NotificationControl));
        /// <summary>
        /// First of five command texts, one for each ActionTypeScope command: LogoffSuccessful
        /// (ForcedSignOut), ShutDownSuccessful, RestartSuccessful, SendMessageSuccessful (Message)
        /// and RestartAgentServiceSuccessful. Each says the command was sent, not that it ran.
        /// </summary>
        public static string LogoffSuccessful => CheckLanguage(nameof(LogoffSuccessful));
        public static string FailedToSendSMS => CheckLanguage(nameof(FailedToSendSMS));
        /// <summary>
        /// DomainConnectionFail and DomainConnectionSuccess are the two outcomes of connecting to
        /// the domain.
        /// </summary>
        public static string DomainConnectionFail => CheckLanguage(nameof(DomainConnectionFail));
        public static string AgentComputerInformationNotRetrieved => CheckLanguage(nameof(AgentComputerInformationNotRetrieved));
        /// <summary>
        /// The general refusal. AgentNotHavePermissionToAccessThisComputer is the refusal tied to
        /// one computer.
        /// </summary>
        public static string AgentCannotLogin => CheckLanguage(nameof(AgentCannotLogin));
        public static string ValidationCodeTimeout => CheckLanguage(nameof(ValidationCodeTimeout));
        /// <summary>
        /// UserOpenSessionNotFound and OpenSessionNotfound are different keys. The second ends in
        /// lower-case "found", yet the dictionary would also match it written with a capital F.
        /// </summary>
        public static string UserOpenSessionNotFound => CheckLanguage(nameof(UserOpenSessionNotFound));
        public static string RoleAssignmentError => CheckLanguage(nameof(RoleAssignmentError));
        public static string OtpCodeAttemptCountError => CheckLanguage(nameof(OtpCodeAttemptCountError));
        /// <summary>
        /// NotLookup is the lookup-specific text; NoRecordFound is the general no-record text.
        /// </summary>
        public static string NotLookup => CheckLanguage(nameof(NotLookup));
        public static string MaximumOTPSendingLimitHasBeenReached => CheckLanguage(nameof(MaximumOTPSendingLimitHasBeenReached));
        public static string LicenseNotFound => CheckLanguage(nameof(LicenseNotFound));
        public static string Failed => CheckLanguage(nameof(Failed));
        public static string DomainConnectionSuccess => CheckLanguage(nameof(DomainConnectionSuccess));
        public static string AgentNotHavePermissionToAccessThisComputer => CheckLanguage(nameof(AgentNotHavePermissionToAccessThisComputer));
        /// <summary>
        /// UserDeletionSuccessful and UserAuthenticatorResetSuccessful are user-specific success
        /// texts, beside the generic DeletedSuccess.
        /// </summary>
        public static string UserDeletionSuccessful => CheckLanguage(nameof(UserDeletionSuccessful));
        public static string UserAuthenticatorResetSuccessful => CheckLanguage(nameof(UserAuthenticatorResetSuccessful));
        /// <summary>
        /// RoleCouldNotBeFetched, RoleAssignmentSuccessful and RoleAssignmentError cover listing
        /// and assigning roles. Removing a role has only the LogDeleteRolOperations log text.
        /// </summary>
        public static string RoleCouldNotBeFetched => CheckLanguage(nameof(RoleCouldNotBeFetched));
        public static string RoleAssignmentSuccessful => CheckLanguage(nameof(RoleAssignmentSuccessful));
        /// <summary>
        /// PolicyIpRestrictionNotFound and PolicyComputerMapsNotFound say which part of a policy is
        /// missing; PolicyNotFound is for the policy itself.
        /// </summary>
        public static string PolicyIpRestrictionNotFound => CheckLanguage(nameof(PolicyIpRestrictionNotFound));
        public static string PolicyComputerMapsNotFound => CheckLanguage(nameof(PolicyComputerMapsNotFound));
        /// <summary>
        /// The two HB texts describe an error during the heartbeat: one while checking its
        /// sessions, one while reading its actions.
        /// </summary>
        public static string HBSessionCheckException => CheckLanguage(nameof(HBSessionCheckException));
        public static string HBActionDataException => CheckLanguage(nameof(HBActionDataException));
        public static string DisableUser => CheckLanguage(nameof(DisableUser));
        public static string ComputerNotFound => CheckLanguage(nameof(ComputerNotFound));
        /// <summary>
        /// Like the HB texts, this names where an error happened, here while reading the agent
        /// settings.
        /// </summary>
        public static string AgentSettingsException => CheckLanguage(nameof(AgentSettingsException));
        public static string UserGroupMapError => CheckLanguage(nameof(UserGroupMapError));
        /// <summary>
        /// Pairs with UserAuthenticatorResetSuccessful: no authenticator is registered for the
        /// user.
        /// </summary>
        public static string UserAuthenticatorNotFound => CheckLanguage(nameof(UserAuthenticatorNotFound));
        /// <summary>
        /// Says that some objects were skipped because they are already authorized.
        /// </summary>
        public static string SinceTheyWereAuthorized => CheckLanguage(nameof(SinceTheyWereAuthorized));
        public static string ShutDownSuccessful => CheckLanguage(nameof(ShutDownSuccessful));
        public static string SendMessageSuccessful => CheckLanguage(nameof(SendMessageSuccessful));
        /// <summary>
        /// About the account name only; DomainCouldNotBeResolved is the matching text for the
        /// domain.
        /// </summary>
        public static string SamAccountNameCouldNotBeResolved => CheckLanguage(nameof(SamAccountNameCouldNotBeResolved));
        public static string RestartSuccessful => CheckLanguage(nameof(RestartSuccessful));
        public static string RestartAgentServiceSuccessful => CheckLanguage(nameof(RestartAgentServiceSuccessful));
        /// <summary>
        /// The text for a duplicate policy name. MaxPolicy is the text for reaching the limit on
        /// the number of policies.
        /// </summary>
        public static string PolicyAlreadyExist => CheckLanguage(nameof(PolicyAlreadyExist));
        public static string OpenSessionNotfound => CheckLanguage(nameof(OpenSessionNotfound));
        /// <summary>
        /// NotAdd and AddFail are distinct keys with near-identical texts ("was not added" and
        /// "could not be added").
        /// </summary>
        public static string NotAdd => CheckLanguage(nameof(NotAdd));
        public static string NoRecordFound => CheckLanguage(nameof(NoRecordFound));
        public static string NameSupplyError => CheckLanguage(nameof(NameSupplyError));
        /// <summary>
        /// MobileAttributeNotNull and ADSmsInfoControl both concern the directory phone number: the
        /// first says it must not be empty, the second that it is missing or invalid.
        /// </summary>
        public static string MobileAttributeNotNull => CheckLanguage(nameof(MobileAttributeNotNull));
        public static string MfaPolicyMapsNotFound => CheckLanguage(nameof(MfaPolicyMapsNotFound));
        public static string MaxPolicy => CheckLanguage(nameof(MaxPolicy));
        public static string InformationToLogin => CheckLanguage(nameof(InformationToLogin));
        public static string ErrorWhileAddingUser => CheckLanguage(nameof(ErrorWhileAddingUser));
        /// <summary>
        /// A mail body text, "The requested report is attached.", rather than a status message.
        /// </summary>
        public static string EmailBodyMessage => CheckLanguage(nameof(EmailBodyMessage));
        public static string DomainNotFoundForPolicy => CheckLanguage(nameof(DomainNotFoundForPolicy));
        public static string DomainExist => CheckLanguage(nameof(DomainExist));
        public static string DomainCouldNotBeResolved => CheckLanguage(nameof(DomainCouldNotBeResolved));
        /// <summary>
        /// The property name must keep exactly this spelling, because nameof passes it as the key
        /// and the dictionary holds the same spelling.
        /// </summary>
        public static string CheckMailAdress => CheckLanguage(nameof(CheckMailAdress));
        /// <summary>
        /// The three captcha texts separate an invalid captcha, an expired captcha and incorrect
        /// captcha data.
        /// </summary>
        public static string CaptchaNotValid => CheckLanguage(nameof(CaptchaNotValid));
        public static string CaptchaIsExpired => CheckLanguage(nameof(CaptchaIsExpired));
        public static string CaptchaDataIsIncorrect => CheckLanguage(nameof(CaptchaDataIsIncorrect));
        public static string CannotBeRooted => CheckLanguage(nameof(CannotBeRooted));
        public static string ADSmsInfoControl => CheckLanguage(nameof(ADSmsInfoControl));
        /// <summary>
        /// Last keyed property. Any new property needs a matching entry in the dictionary above, or
        /// it returns its own name.
        /// </summary>
        public static string ADObjectNotFound => CheckLanguage(nameof(ADObjectNotFound));
    }
}
