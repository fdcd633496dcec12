/*
 * Holds the settings for a basic-authentication scheme: a realm, a check type, and either an
 * in-memory login dictionary or token-server options. The post-configure step requires whichever
 * of the last two the check type selects.
 */
using Microsoft.AspNetCore.Authentication;

namespace syntax.Security.Authorization;

public class BasicAuthenticationOptions : AuthenticationSchemeOptions, IBasicAuthenticationOptions
{
    public string Realm { get; set; }

    public BasicAuthenticationCheckType CheckType { get; set; }

    public TokenServiceAuthenticationOptions TokenAuthenticationOptions { get; set; }

    /// <summary>
    /// A simple in memory repository with clientId/client secret information
    /// </summary>
    public IDictionary<string, string> LoginRepository { get; set; }

    public bool SyncLoginRepositoryToAuthenticationUsers { get; set; }
}
