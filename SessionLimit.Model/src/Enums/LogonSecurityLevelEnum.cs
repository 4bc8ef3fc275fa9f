using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.Enums;

/// <summary>
/// LogonSecurityLevelEnum sınıfı, Session Limit Uygulamalarında oturum açma güvenlik seviyesini
/// belirleme adına referans olarak aldığımız enum sınıfıdır.
/// </summary>
public enum LogonSecurityLevelEnum
{
    /// <summary>
    /// Uzak Masaüstü Bağlantısı Eylemleri Geçerli Olmuyor 
    /// </summary>
    [Description("Less Secure")]
    [Display(Name = nameof(LessSecure))]
    LessSecure = 8000,
    
    /// <summary>
    /// Uzak Masaüstü Bağlantısı > Farklı Computer > Local & Server Kullanıcıları
    /// </summary>
    [Description("Mid Secure")]
    [Display(Name = nameof(MidSecure))]
    MidSecure = 8001,
    
    /// <summary>
    /// Uzak Masaüstü Bağlantısı > Farklı Computerlar + Aynı Computer > Sadece Local olmayan kullanıcılar
    /// </summary>
    [Description("More Secure")]
    [Display(Name = nameof(MoreSecure))]
    MoreSecure = 8002
}
