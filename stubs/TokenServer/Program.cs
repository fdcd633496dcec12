/*
 * Stand-in token server for the library's tests and example; not a real sign-in server. For the
 * realm, clients and users in appsettings.json it answers the URL shapes that the library calls:
 * an OpenID Connect token endpoint (password, client_credentials and authorization_code grants;
 * the last with PKCE, S256 only, and an id token for the openid scope), a login page with its form
 * post, the admin API's session delete, a plain HTTP token service (/token), a GraphQL getToken
 * mutation (/graphql) and /api/echo, which stands for a remote API.
 * What it issued is kept in memory; its JWTs are unsigned.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GraphQL;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<TokenStore>();
builder.Services.AddGraphQL(b => b.AddAutoSchema<Query>(s => s.WithMutation<Mutation>()).AddSystemTextJson());
var app = builder.Build();
var store = app.Services.GetRequiredService<TokenStore>();
var realm = app.Configuration["Realm"];
var adminClient = app.Configuration["AdminClient"];

IResult Error(int status, string error) => Results.Json(new { error, error_description = error.Replace('_', ' ') }, statusCode: status);

IResult LoginPage(HttpContext context, string sessionCode, string clientId) => Results.Content(
    $"<html><body><form id=\"kc-form-login\" class=\"form\" action=\"{context.Request.Scheme}://{context.Request.Host}/realms/{realm}/login-actions/authenticate?session_code={sessionCode}&amp;execution={Guid.NewGuid()}&amp;client_id={Uri.EscapeDataString(clientId)}\" method=\"post\">" +
    "<input name=\"username\"><input name=\"password\" type=\"password\"><button type=\"submit\">Sign in</button></form></body></html>", "text/html");

app.MapPost($"/realms/{realm}/protocol/openid-connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string? clientId = form["client_id"], userName = form["username"];
    switch ((string?)form["grant_type"])
    {
        case "password":
            // A failed client or password check is answered with 401 here; RFC 6749 answers
            // invalid_grant and unauthorized_client with 400, and allows 401 only for a failed
            // client authentication.
            if (!store.IsClient(clientId, form["client_secret"])) return Error(401, "unauthorized_client");
            if (!store.IsUser(userName, form["password"])) return Error(401, "invalid_grant");
            var session = store.OpenSession(userName!);
            return Results.Json(new { access_token = store.Issue(userName!, session), expires_in = 300, refresh_expires_in = 1800, refresh_token = store.Issue(userName!, session), token_type = "Bearer", session_state = session });
        case "client_credentials":
            if (clientId != adminClient || !store.IsClient(clientId, form["client_secret"])) return Error(401, "unauthorized_client");
            return Results.Json(new { access_token = store.Issue(clientId!, null, admin: true), expires_in = 60, token_type = "Bearer" });
        case "authorization_code":
            // The code exchange checks neither a client secret nor redirect_uri; RFC 6749 requires
            // redirect_uri to match the one in the authorization request when that request carried
            // it.
            if (!store.Codes.TryRemove(form["code"].ToString(), out var code) || code.ClientId != clientId
                || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) != code.CodeChallenge) return Error(400, "invalid_grant");
            var openId = code.Scope?.Split(' ').Contains("openid") == true;
            return Results.Json(new { token_type = "Bearer", expires_in = 300, access_token = store.Issue(code.User, code.Session), id_token = openId ? store.Issue(code.User, code.Session) : null, scope = code.Scope });
        default:
            return Error(400, "unsupported_grant_type");
    }
});

app.MapDelete($"/admin/realms/{realm}/sessions/{{session}}", (HttpRequest request, string session) =>
{
    if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header) || header.Scheme != "Bearer"
        || !store.Tokens.TryGetValue(header.Parameter ?? string.Empty, out var grant) || !grant.Admin) return Results.Unauthorized();
    return store.Sessions.TryRemove(session, out _) ? Results.NoContent() : Results.NotFound();
});

// Only the client's presence is checked, not redirect_uri against registered addresses as OpenID
// Connect requires. PKCE is demanded here, while RFC 7636 also allows the plain method.
app.MapGet($"/realms/{realm}/protocol/openid-connect/auth", (HttpContext context, string client_id, string redirect_uri, string? scope, string? code_challenge, string? code_challenge_method) =>
{
    if (app.Configuration[$"Clients:{client_id}"] == null) return Error(400, "invalid_client");
    if (string.IsNullOrEmpty(code_challenge) || code_challenge_method != "S256") return Error(400, "invalid_request");
    var sessionCode = Guid.NewGuid().ToString("N");
    store.Logins[sessionCode] = new TokenStore.Login(client_id, redirect_uri, scope, code_challenge);
    context.Response.Cookies.Append("LOGIN_SESSION", sessionCode);
    return LoginPage(context, sessionCode, client_id);
});

app.MapPost($"/realms/{realm}/login-actions/authenticate", async (HttpContext context, string session_code, string client_id) =>
{
    var form = await context.Request.ReadFormAsync();
    string? userName = form["username"];
    if (context.Request.Cookies["LOGIN_SESSION"] != session_code || !store.Logins.TryGetValue(session_code, out var login)) return Error(400, "invalid_request");
    if (!store.IsUser(userName, form["password"])) return LoginPage(context, session_code, client_id);
    store.Logins.TryRemove(session_code, out _);
    var session = store.OpenSession(userName!);
    var code = Guid.NewGuid().ToString("N");
    store.Codes[code] = new TokenStore.Code(login.ClientId, userName!, session, login.Scope, login.CodeChallenge);
    return Results.Redirect(QueryHelpers.AddQueryString(login.RedirectUri, new Dictionary<string, string?> { ["code"] = code, ["session_state"] = session }));
});

app.MapGet("/callback", () => Results.Content("<html><body>Signed in.</body></html>", "text/html"));

app.MapPost("/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string? userName = form["username"];
    return store.IsUser(userName, form["password"]) ? Results.Json(new { authenticate = new { token = store.Issue(userName!, null) } }) : Results.Unauthorized();
});

app.MapGet("/api/echo", (HttpRequest request) =>
{
    AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header);
    string? user = null;
    if (header?.Scheme == "Bearer" && store.Tokens.TryGetValue(header.Parameter ?? string.Empty, out var grant) && !grant.Admin
        && (grant.Session == null || store.Sessions.ContainsKey(grant.Session)))
    {
        user = grant.User;
    }
    else if (header?.Scheme == "Basic")
    {
        var credentials = Encoding.Latin1.GetString(Convert.FromBase64String(header.Parameter ?? string.Empty)).Split(':', 2);
        user = credentials.Length == 2 && store.IsUser(credentials[0], credentials[1]) ? credentials[0] : null;
    }
    return user == null ? Results.Unauthorized() : Results.Json(new { user, scheme = header!.Scheme, acceptEncoding = request.Headers.AcceptEncoding.ToString() });
});

app.UseGraphQL("/graphql");
app.Run();

/// <summary>What the stand-in issued, in memory, and its check of clients and users.</summary>
public class TokenStore(IConfiguration configuration)
{
    public record Grant(string User, string? Session, bool Admin);
    public record Login(string ClientId, string RedirectUri, string? Scope, string CodeChallenge);
    public record Code(string ClientId, string User, string Session, string? Scope, string CodeChallenge);

    public ConcurrentDictionary<string, Grant> Tokens { get; } = new();
    public ConcurrentDictionary<string, string> Sessions { get; } = new();
    public ConcurrentDictionary<string, Login> Logins { get; } = new();
    public ConcurrentDictionary<string, Code> Codes { get; } = new();

    public bool IsClient(string? clientId, string? secret) => Matches("Clients", clientId, secret);

    public bool IsUser(string? userName, string? password) => Matches("Users", userName, password);

    private bool Matches(string section, string? name, string? secret) =>
        !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(secret) && configuration[$"{section}:{name}"] == secret;

    public string OpenSession(string userName)
    {
        var session = Guid.NewGuid().ToString();
        Sessions[session] = userName;
        return session;
    }

    /// <summary>An unsigned JWT for the user, recorded as issued.</summary>
    public string Issue(string userName, string? session, bool admin = false)
    {
        var claims = new { sub = userName, preferred_username = userName, sid = session, jti = Guid.NewGuid(), exp = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds() };
        var token = $"{Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "none", typ = "JWT" }))}.{Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims))}.";
        Tokens[token] = new Grant(userName, session, admin);
        return token;
    }
}

/// <summary>The GraphQL root query; a schema needs one.</summary>
public class Query
{
    public static string? Realm([FromServices] IConfiguration configuration) => configuration["Realm"];
}

/// <summary>The GraphQL sign-in: getToken(userName, password) { tokenResult { payload { token } } }.</summary>
public class Mutation
{
    public static GetTokenResult GetToken(string? userName, string? password, [FromServices] TokenStore store) =>
        new() { TokenResult = new() { Payload = new() { Token = store.IsUser(userName, password) ? store.Issue(userName!, null) : null } } };
}

public class GetTokenResult { public TokenResult TokenResult { get; init; } = new(); }
public class TokenResult { public TokenPayload Payload { get; init; } = new(); }
public class TokenPayload { public string? Token { get; init; } }
