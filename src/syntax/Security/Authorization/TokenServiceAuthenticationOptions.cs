/*
 * Holds plain settings for reaching a token server, plus the form field names and grant value used
 * for a password-grant request. The post-configure step requires only AuthServerUrl and ClientId.
 */
namespace syntax.Security.Authorization;

public class TokenServiceAuthenticationOptions
{
    public string Audience { get; set; }
    public string AuthServerUrl { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public string GroupClaimType { get; set; }
    public string NameClaimType { get; set; }
    public string OpenIdConnectUrl { get; set; }
    public string Realm { get; set; }
    public string RealmUrl { get; set; }
    public string Resource { get; set; }
    public string RoleClaimType { get; set; }
    public string SslRequired { get; set; }
    public string TokenEndpoint { get; set; }
    public string UserName { get; set; }
    public string UserPassword { get; set; }
    /// <summary>
    /// Nullable, so "not configured" stays distinct from an explicit false.
    /// </summary>
    public bool? VerifyTokenAudience { get; set; }
    public bool? LogoutAfterTokenAcquisition { get; set; }
    public string AdminClientId { get; set; }
    public string AdminClientSecret { get; set; }
    /// <summary>
    /// Defaults to TimeSpan.Zero when it is not set.
    /// </summary>
    public TimeSpan TokenClockSkew { get; set; }

    /// <summary>
    /// Null unless configured.
    /// </summary>
    public HttpClientFactoryBuilderOptions? HttpClientFactoryOptions { get; set; }
}

public class HttpClientFactoryBuilderOptions
{
    public string HttpClientName { get; set; }
    public bool AcceptUntrustedSsl { get; set; }
}

/// <summary>
/// Form field names for a password-grant token request.
/// </summary>
public static class TokenServiceAuthenticationRequestMapping
{
    public static string GrantType { get; } = "grant_type";
    public static string ClientId { get; } = "client_id";
    public static string ClientSecret { get; } = "client_secret";
    public static string Username { get; } = "username";
    public static string Password { get; } = "password";

    /// <summary>
    /// This is the value of the grant_type field, not a field name; it happens to equal the
    /// Password field name.
    /// </summary>
    public static string GrantType_Password { get; } = "password";
}
