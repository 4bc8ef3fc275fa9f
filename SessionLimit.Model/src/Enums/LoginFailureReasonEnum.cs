namespace SessionLimit.Model.Enums;

/// <summary>
/// LoginFailureReasonEnum sınıfı, Session Limit uygulamalarında başarısız login denemelerinin sebeplerini belirten referans enum sınıfıdır.
/// </summary>
public enum LoginFailureReasonEnum
{
    /// <summary>
    /// Codes 17001 to 17009 sit under ParentScopeEnum.LoginFailureReason (17000); Success is also
    /// in this set at 17009.
    /// </summary>
    UsernamePasswordIncorrect = 17001,
    
    VerificationTypeIsNotAvailable = 17002,
    
    MaximumOTPSendingLimitHasBeenReached = 17003,
    
    FailedToSendSMS = 17004,
    
    ValidationCodeTimeout = 17005,
    
    OtpCodeError = 17006,
    
    OtpCodeAttemptCountError = 17007,
    
    UnwantedErrorOccurred = 17008,
    
    Success = 17009
}
