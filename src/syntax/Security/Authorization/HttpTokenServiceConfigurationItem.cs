/*
 * Inherits every HttpTokenService setting and adds only a nullable Id.
 */
namespace syntax.Security.Authorization;

public class HttpTokenServiceConfigurationItem : HttpTokenService
{
    /// <summary>
    /// Stays null unless set; nothing here checks uniqueness.
    /// </summary>
    public string? Id { get; set; }

    public HttpTokenServiceConfigurationItem()
    { }
}
