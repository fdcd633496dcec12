/*
 * Authenticates a request that carries "Authorization: Basic base64(user:password)" through the
 * registered IAuthenticationCheck. The user and password go into a per-request copy of the
 * configured options, so concurrent requests never share credentials. No header, or one of another
 * scheme, gives no result; the challenge answers 401 with the realm.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace syntax.Security.Authorization;

/// <summary>
/// Scheme handler for Basic authentication; it decodes the header itself and leaves the decision on
/// user and password to the injected IAuthenticationCheck.
/// </summary>
public class BasicAuthenticationHandler : AuthenticationHandler<BasicAuthenticationOptions>
{
    private readonly IAuthenticationCheck AuthenticationCheck;

    public BasicAuthenticationHandler(IOptionsMonitor<BasicAuthenticationOptions> options, ILoggerFactory logger, UrlEncoder encoder, IAuthenticationCheck authenticationCheck)
        : base(options, logger, encoder)
    {
        AuthenticationCheck = authenticationCheck;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing header fails TryParse, and the scheme is compared ignoring case, so "basic" is
        // accepted too. NoResult leaves the decision to authorization, which on a protected
        // endpoint ends in the challenge.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || !header.Scheme.Equals(BasicAuthenticationDefaults.AuthenticationScheme, StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.NoResult();
        }

        string[] credentials = null;
        try
        {
            // Split with a count of 2 keeps any further colons in the password: "bob:a:b" gives
            // "bob" and "a:b". Text that is not base64 throws FormatException and leaves
            // credentials null.
            credentials = Encoding.Latin1.GetString(Convert.FromBase64String(header.Parameter ?? string.Empty)).Split(':', 2);
        }
        catch (FormatException)
        {
        }
        // Null (bad base64) and a single part (no colon) both fail here.
        if (credentials?.Length != 2)
        {
            return AuthenticateResult.Fail("Invalid Basic authentication header");
        }

        // The JSON round trip copies TokenAuthenticationOptions, so setting the user and password
        // below never writes into the monitor's shared instance. Null options serialize to null
        // and come back null, hence the fallback.
        var options = new BasicAuthenticationOptions
        {
            Realm = Options.Realm,
            CheckType = Options.CheckType,
            LoginRepository = Options.LoginRepository,
            TokenAuthenticationOptions = JsonConvert.DeserializeObject<TokenServiceAuthenticationOptions>(JsonConvert.SerializeObject(Options.TokenAuthenticationOptions)) ?? new TokenServiceAuthenticationOptions()
        };
        options.TokenAuthenticationOptions.UserName = credentials[0];
        options.TokenAuthenticationOptions.UserPassword = credentials[1];

        // GetService gives null when no IHttpClientFactory is registered; the check gets that null
        // as it is.
        if (!await AuthenticationCheck.IsValidUserAsync(options, Context.RequestServices.GetService<IHttpClientFactory>()).ConfigureAwait(false))
        {
            return AuthenticateResult.Fail("Invalid user name or password");
        }

        // The identity's authentication type is the scheme name, which makes it authenticated; its
        // name is the user part of the header.
        var principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, credentials[0]) }, Scheme.Name));
        return AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // The header is set before the base call, which sets the 401 status.
        Response.Headers.WWWAuthenticate = $"{BasicAuthenticationDefaults.AuthenticationScheme} realm=\"{Options.Realm}\"";
        return base.HandleChallengeAsync(properties);
    }
}
