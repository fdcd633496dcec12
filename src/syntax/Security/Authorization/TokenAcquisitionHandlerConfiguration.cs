/*
 * Describes a settings section as a list of token sources, each giving its token service, client
 * kind, address, user name, query and where the token sits in the response.
 */
namespace syntax.Security.Authorization;

public class TokenAcquisitionHandlerConfiguration
{
    public static readonly string ConfigurationSection = "TokenAcquisitionHandler";
    /// <summary>
    /// Stays null unless something assigns it, so code reading it must allow for a missing list.
    /// </summary>
    public List<TokenAcquisitionHandlerConfigurationItem> TokenAcquisitionHandlers { get; set; }
    
}

public class TokenAcquisitionHandlerConfigurationItem
{
    public HttpTokenServiceConfiguration? TokenService { get; set; }
    public TokenServiceClientType ClientType { get; set; }
    public string? Url { get; set; }
    public string? UserName { get; set; }
    public string? Query { get; set; }
    public string? TokenLocator { get; set; }
    
    private string Password { get; set; }
}
