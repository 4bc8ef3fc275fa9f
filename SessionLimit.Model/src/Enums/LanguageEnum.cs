namespace SessionLimit.Model.Enums;

/// <summary>
/// LanguageEnum sınıfı, Session Limit transactionlarının loglanırken hangi dilde loglanması gerektiğini belirten referans enum sınıfıdır
/// </summary>
public enum LanguageEnum
{
    /// <summary>
    /// Codes sit in the 18000 block of ParentScopeEnum.Language.
    /// </summary>
    Turkish = 18001,

    English = 18002
}
