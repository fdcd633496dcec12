/*
 * Obtains tokens by running an authorization-code login in code. It requests the authorization
 * endpoint and scrapes the login form's action URL from the HTML. It then posts the username and
 * password there and reads the code from the URL reached after redirects. Finally it exchanges
 * that code at the token endpoint. The static GetTokenAsync supplies a cookie-keeping,
 * redirect-following client so the session from the first request carries into the login post, and
 * decodes both returned tokens as JWTs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.IdentityModel.Tokens;

namespace syntax.Security.Authorization;

public class AuthorizationCodeFlowTokenService
{
    private readonly string AuthorizationServiceUrl;
    private readonly string TokenServiceUrl;
    private readonly string AppRedirectUrl;
    private readonly string Scope;
    private readonly HttpClient HttpClient;
    private readonly Credentials Credentials;

    public AuthorizationCodeFlowTokenService(string authorizationServiceUrl, string tokenServiceUrl, string appRedirectUrl, string scope, Credentials credentials, HttpClient httpClient)
    {
        AuthorizationServiceUrl = authorizationServiceUrl;
        TokenServiceUrl = tokenServiceUrl;
        AppRedirectUrl = appRedirectUrl;
        Scope = scope;
        HttpClient = httpClient;
        Credentials = credentials;
    }

    /// <summary>
    /// Each call creates and disposes its own client and cookie container, so no session carries
    /// over between calls.
    /// </summary>
    public static async Task<AuthorizationCodeFlowTokenServiceResponse?> GetTokenAsync(
        string clientId, string username, string password, string scope,
        string authorizationServiceUrl, string tokenServiceUrl, string appRedirectUrl
        )
    {
        TokenResponse? tokenResponse = null;
        // Both settings are needed: the login post must send the cookies set by the first GET, and
        // the code appears only on the URL reached after redirects.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            CookieContainer = new CookieContainer()
        };

        using (var client = new HttpClient(handler))
        {
            var authService = new AuthorizationCodeFlowTokenService(
                authorizationServiceUrl,
                tokenServiceUrl,
                appRedirectUrl,
                scope,
                new Credentials (clientId, username, password),
                client
            );

            tokenResponse = await authService.GetAccessTokenAsync();
        }

        // This only decodes the token strings; nothing here validates signatures or lifetimes.
        // No id token comes back when the scope does not ask for one (no openid).
        var idToken = tokenResponse?.IdToken == null ? null : new System.IdentityModel.Tokens.Jwt.JwtSecurityToken(tokenResponse.IdToken);
        var accessToken = new System.IdentityModel.Tokens.Jwt.JwtSecurityToken(tokenResponse?.AccessToken);

        return new AuthorizationCodeFlowTokenServiceResponse (tokenResponse, idToken, accessToken);
    }

    /// <summary>
    /// The steps must run in this order on the same client, since each uses the previous result and
    /// the cookies gathered so far.
    /// </summary>
    public async Task<TokenResponse?> GetAccessTokenAsync()
    {
        var (codeVerifier, codeChallenge) = GenerateCodeChallengeAndVerifier();
        var (authUrl, state) = await GetAuthUrl(codeChallenge);
        var code = await LoginAsync(authUrl, state);
        return await GetTokensAsync(code, codeVerifier);
    }

    private async Task<(string authUrl, string state)> GetAuthUrl(string codeChallenge)
    {
        // Only the redirect URI is escaped; client id and scope go into the query as given.
        var authorizationRequestUrl = AuthorizationServiceUrl +
                        $"?client_id={Credentials.ClientId}" +
                        $"&redirect_uri={Uri.EscapeDataString(AppRedirectUrl)}" +
                        $"&response_type=code" +
                        $"&scope={Scope}" +
                        $"&code_challenge={codeChallenge}&code_challenge_method=S256";

        var response = await HttpClient.GetAsync(authorizationRequestUrl);
        response.EnsureSuccessStatusCode();

        var html = await response.Content.ReadAsStringAsync();
        // The id attribute must come before action inside the form tag, or the match fails and
        // this throws.
        var authUrlMatch = Regex.Match(html, @"<form\s+id=""kc-form-login""[^>]+action=""([^""]+)""[^>]+>");
        if (!authUrlMatch.Success) throw new Exception("authUrl not found");

        var authUrl = authUrlMatch.Groups[1].Value;
        // The action is HTML-encoded in the page, so &amp; must become & before the URL is posted
        // to.
        authUrl = authUrl.Replace("&amp;", "&");

        // session_code must be followed by another parameter. If it is the last one in the query,
        // this throws.
        var stateMatch = Regex.Match(authUrl, @"session_code=([^&]+)&");
        if (!stateMatch.Success) throw new Exception("state not found");

        var state = stateMatch.Groups[1].Value;

        return (authUrl, state);
    }

    private async Task<string> LoginAsync(string authUrl, string state)
    {
        var credentialValues = new Dictionary<string, string>();
        credentialValues.Add("username", Credentials.Username);
        credentialValues.Add("password", Credentials.Password);

        var credentials = new FormUrlEncodedContent(credentialValues);

        HttpResponseMessage response = await HttpClient.PostAsync(authUrl, credentials);

        response.EnsureSuccessStatusCode();

        return ExtractCodeFromUriQueryParameter(response.RequestMessage.RequestUri);
    }

    private async Task<TokenResponse?> GetTokensAsync(string code, string codeVerifier)
    {
        // The form body is built by hand, and the code is inserted as received.
        var value = $"client_id={Credentials.ClientId}&redirect_uri={Uri.EscapeDataString(AppRedirectUrl)}&grant_type=authorization_code&code={code}&code_verifier={codeVerifier}";

        var content = new StringContent(value, Encoding.UTF8, "application/x-www-form-urlencoded");

        HttpResponseMessage response = await HttpClient.PostAsync(TokenServiceUrl, content);

        response.EnsureSuccessStatusCode();

        // A JSON null body throws instead of returning null.
        return await response.Content.ReadFromJsonAsync<TokenResponse>()
            ?? throw new Exception("Unable to get token: invalid response");
    }

    /// <summary>
    /// 32 random bytes give 44 Base64 characters with one '=' pad, so the verifier is 43
    /// characters. The SHA-256 hash is also 32 bytes, which likewise yields a 43-character
    /// challenge.
    /// </summary>
    private static (string codeVerifier, string codeChallenge) GenerateCodeChallengeAndVerifier()
    {
        var rng = RandomNumberGenerator.Create();
        var bytes = new byte[32];
        rng.GetBytes(bytes);
        var codeVerifier = Base64UrlEncode(Convert.ToBase64String(bytes));
        var codeChallenge = Base64UrlEncode(Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(codeVerifier))));

        return (codeVerifier, codeChallenge);
    }

    /// <summary>
    /// Maps standard Base64 to the URL-safe alphabet and strips padding; for example, "a+b/c="
    /// becomes "a-b_c".
    /// </summary>
    private static string Base64UrlEncode(string input)
    {
        return input.Replace('+', '-')
                    .Replace('/', '_')
                    .Replace("=", "");
    }

    /// <summary>
    /// For example, a query of "?code=xyz&amp;state=1" gives "xyz". A query with no code parameter
    /// throws.
    /// </summary>
    private static string ExtractCodeFromUriQueryParameter(Uri location)
    {
        string code = location
            ?.Query
            .TrimStart('?')
            .Split('&')
            .FirstOrDefault(param => param.StartsWith("code="))
            ?.Remove(0, "code=".Length);

        if (code == null)
        {
            throw new Exception("Response did not return a code.");
        }

        return code;
    }
}

public record AuthorizationCodeFlowTokenServiceResponse (TokenResponse? TokenResponse, System.IdentityModel.Tokens.Jwt.JwtSecurityToken? IdToken, System.IdentityModel.Tokens.Jwt.JwtSecurityToken? AccessToken);
public record Credentials (string ClientId, string Username, string Password);

/// <summary>
/// The attributes map the token endpoint's snake_case JSON fields onto these properties.
/// </summary>
public record TokenResponse (
    [property: JsonPropertyName("token_type")]
    string TokenType,
    [property: JsonPropertyName("expires_in")]
    int ExpiresIn,
    [property: JsonPropertyName("access_token")]
    string AccessToken,
    [property: JsonPropertyName("id_token")]
    string IdToken,
    [property: JsonPropertyName("scope")]
    string Scope);

public class AuthToken
{
    public string Scheme { get; set; }
    public string Token { get; set; }
    /// <summary>
    /// Defaults to the UTC time at which the object is created.
    /// </summary>
    public DateTime TokenAcquisitionTime { get; set; } = DateTime.UtcNow;
}
