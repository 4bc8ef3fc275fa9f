namespace SessionLimit.Model.Attributes;

/// <summary>
/// LdapIgnore sınıfı, Session limit bünyesindeki projelerde Ldap sınıfı propertyleri ile çalışırken göz ardı edilmesi istenilen propertyleri
/// işaretlememize yarayan sınıftır.
/// </summary>
public class LdapIgnore : Attribute
{
}
