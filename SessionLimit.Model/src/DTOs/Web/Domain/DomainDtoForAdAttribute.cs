/*
 * Connection details for a directory server: host name, bind credentials, port, a TLS switch and
 * an authentication flag.
 */
namespace SessionLimit.Model.DTOs.Web.Domain;

public class DomainDtoForAdAttribute
{
    public string FQDN { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public int Port { get; set; }
    public bool TLS { get; set; }
    public bool AdAuthentication { get; set; }
}
