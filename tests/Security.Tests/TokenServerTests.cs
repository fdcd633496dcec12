/*
 * Drives the library against the shared token server and checks what the server recorded in its
 * store. The tests cover Basic authentication through the token service, direct checks, error
 * mapping from a canned reply, clients from configuration, the token handler, token caching per
 * user, GraphQL sign-in and the authorization code flow. Other tests use the same server, so
 * session counts are compared with the count read at the start of each test.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using syntax.Security.Authorization;

namespace Security.Tests;

[Collection(nameof(TokenServerFixture))]
public class TokenServerTests(TokenServerFixture server)
{
    /// <summary>
    /// The server's Mutation answers this with the token at tokenResult.payload.token.
    /// </summary>
    private const string GetTokenMutation = "mutation ($userName: String, $password: String) { getToken(userName: $userName, password: $password) { tokenResult { payload { token } } } }";

    /// <summary>
    /// Mirrors the JSON fields that /api/echo returns.
    /// </summary>
    private record Echo(string User, string Scheme, string AcceptEncoding);

    /// <summary>
    /// The token endpoint is the url plus the demo realm's OpenID Connect path. The admin client
    /// pair is there so that LogoutAfterTokenAcquisition can delete the session after sign-in.
    /// </summary>
    private static TokenServiceAuthenticationOptions TokenOptions(string url, syntax.Security.Authorization.HttpClientFactoryBuilderOptions? httpClientFactoryOptions) => new()
    {
        AuthServerUrl = url,
        Realm = "demo",
        TokenEndpoint = url + "realms/demo/protocol/openid-connect/token",
        ClientId = "example-api",
        ClientSecret = "example-secret",
        LogoutAfterTokenAcquisition = true,
        AdminClientId = "admin-cli",
        AdminClientSecret = "admin-secret",
        HttpClientFactoryOptions = httpClientFactoryOptions
    };

    [Fact]
    public async Task ByTokenService_AuthenticatesOverUntrustedHttpsAndEndsTheSession()
    {
        // AcceptUntrustedSsl is needed because the fixture's https certificate is self-signed. The
        // same options go to AddBasic and to the token settings, so both name the same client.
        var httpClientFactoryOptions = new syntax.Security.Authorization.HttpClientFactoryBuilderOptions { HttpClientName = "token-server", AcceptUntrustedSsl = true };
        var client = await BasicAuthenticationTests.StartAppAsync(o =>
        {
            o.Realm = "demo";
            o.CheckType = BasicAuthenticationCheckType.ByTokenService;
            o.TokenAuthenticationOptions = TokenOptions(server.HttpsUrl, httpClientFactoryOptions);
        }, httpClientFactoryOptions);
        var sessions = server.Store.Sessions.Count;

        var ok = await BasicAuthenticationTests.GetWhoAmIAsync(client, "alice:wonderland");
        Assert.Equal("alice", await ok.Content.ReadAsStringAsync());
        // An unchanged count shows that the session opened by the password grant was deleted
        // again.
        Assert.Equal(sessions, server.Store.Sessions.Count);

        // The server answers a wrong password with invalid_grant, the check fails, and the app
        // answers with its challenge.
        var refused = await BasicAuthenticationTests.GetWhoAmIAsync(client, "alice:wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task BasicAuthenticationCheck_AsksTheTokenServerWithoutLogout()
    {
        var factory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        // Plain http here, so the named client needs no certificate setting.
        var options = new BasicAuthenticationOptions { CheckType = BasicAuthenticationCheckType.ByTokenService, TokenAuthenticationOptions = TokenOptions(server.Url, new() { HttpClientName = "token-server" }) };
        options.TokenAuthenticationOptions.UserName = "bob";
        var sessions = server.Store.Sessions.Count;

        options.TokenAuthenticationOptions.UserPassword = "builder";
        Assert.True(await new BasicAuthenticationCheck().IsValidUserAsync(options, factory));
        // One more session: this check leaves the session open although
        // LogoutAfterTokenAcquisition is set.
        Assert.Equal(sessions + 1, server.Store.Sessions.Count);

        options.TokenAuthenticationOptions.UserPassword = "wrong";
        Assert.False(await new BasicAuthenticationCheck().IsValidUserAsync(options, factory));

        options.TokenAuthenticationOptions.UserPassword = "builder";
        // Even without factory options, both check classes still sign in.
        options.TokenAuthenticationOptions.HttpClientFactoryOptions = null;
        Assert.True(await new BasicAuthenticationCheck().IsValidUserAsync(options, factory));
        Assert.True(await new AuthenticationCheck().IsValidUserAsync(options, factory));
    }

    /// <summary>
    /// Answers every request with the fixed status and body and sends nothing on.
    /// </summary>
    private class ReplyHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    [Fact]
    public async Task GetAuthToken_TellsMaximumSessionsForClientAsTooManyClients()
    {
        // The body imitates the server's reply when a client has reached its session limit; the
        // test expects it mapped to TooManyClients.
        var httpClient = new HttpClient(new ReplyHandler(HttpStatusCode.BadRequest, """{"error": "Maximum number of sessions for this client reached"}"""));

        var response = await new AuthenticationCheck().GetAuthTokenAsync(TokenOptions(server.Url, null), httpClient);

        Assert.Equal(AuthenticationTokenError.TooManyClients, response.AuthenticationTokenAcquisitionError);
    }

    [Fact]
    public async Task HttpClientsFromConfiguration_CarryTheirCredentials()
    {
        var services = new ServiceCollection().AddLogging();
        services.AddHttpClientsFromHttpTokenServiceRepository(RepositoryTests.Configuration(server.Url));
        var factory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

        // "plain" sends its fixed default header, and "basic" builds its header from its own user
        // and password. The bearer clients take their tokens from "form" with their own users or
        // from "graphql" as bob. Only "plain" and "graphql" set UseCompression, so only they send
        // gzip in Accept-Encoding.
        foreach (var (id, scheme, user) in new[] { ("plain", "Basic", "bob"), ("token", "Bearer", "alice"), ("token-bob", "Bearer", "bob"), ("graphql", "Bearer", "bob"), ("basic", "Basic", "bob") })
        {
            var echo = await factory.CreateClient(id).GetFromJsonAsync<Echo>("api/echo");
            Assert.Equal((scheme, user), (echo!.Scheme, echo.User));
            Assert.Equal(id is "plain" or "graphql", echo.AcceptEncoding.Contains("gzip"));
        }
    }

    [Fact]
    public async Task TokenAcquisitionHandler_SendsTheTokenWhateverThePollyContext()
    {
        var services = new ServiceCollection().AddLogging();
        services.AddHttpClientsFromHttpTokenServiceRepository(RepositoryTests.Configuration(server.Url));
        var request = new HttpRequestMessage(HttpMethod.Get, "api/echo");
        // A caller's Polly context on the request must not stop the handler from adding the token.
        request.SetPolicyExecutionContext(new Context("caller", new Dictionary<string, object> { ["attempt"] = 1 }));
        var response = await services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>().CreateClient("token").SendAsync(request);
        Assert.Equal("alice", (await response.Content.ReadFromJsonAsync<Echo>())!.User);

        var service = new HttpTokenService(TokenServiceClientType.HttpClient, server.Url + "token", "username={userName}&password={password}", "bob", "builder", "$.authenticate.token");
        // Built by hand outside dependency injection, with a service and two null arguments.
        var withoutPolicy = new HttpClient(new TokenAcquisitionHandler(service, null, null));
        Assert.Equal("bob", (await withoutPolicy.GetFromJsonAsync<Echo>(server.Url + "api/echo"))!.User);

        // Without a service no Authorization header is sent, so the echo endpoint refuses the
        // request.
        var withoutService = await new HttpClient(new TokenAcquisitionHandler()).GetAsync(server.Url + "api/echo");
        Assert.Equal(HttpStatusCode.Unauthorized, withoutService.StatusCode);
    }

    [Fact]
    public async Task HttpTokenService_PostsTheFormAndKeepsOneTokenPerUser()
    {
        var service = new HttpTokenService(TokenServiceClientType.HttpClient, server.Url + "token", "username={userName}&password={password}", "alice", "wonderland", "$.authenticate.token");

        // Null url and user select the service's defaults.
        var token = await service.ReadOrAcquireTokenAsync(null, null);
        Assert.Equal("alice", server.Store.Tokens[token.Token].User);
        // The second call returns the same instance, so the token is kept and not fetched again.
        Assert.Same(token, await service.ReadOrAcquireTokenAsync(null, null));
        Assert.Same(token, service.ReadToken(null, null));

        // A refused sign-in gives null rather than an exception.
        Assert.Null(await service.ReadOrAcquireTokenAsync(null, "bob", "wrong"));

        // The url and user name are the key as they are: no joined string of the two is shared.
        Assert.Equal("alice", server.Store.Tokens[(await service.ReadOrAcquireTokenAsync(server.Url + "token?a-b", "c", null, "username=alice&password=wonderland"))!.Token].User);
        Assert.Equal("bob", server.Store.Tokens[(await service.ReadOrAcquireTokenAsync(server.Url + "token?a", "b-c", null, "username=bob&password=builder"))!.Token].User);
    }

    [Fact]
    public async Task HttpTokenService_SignsInOverGraphQl()
    {
        // No token locator is passed for the GraphQL client type.
        var service = new HttpTokenService(TokenServiceClientType.GraphQlClient, server.Url + "graphql", GetTokenMutation, "bob", "builder");

        var token = await service.ReadOrAcquireTokenAsync(null, null);
        Assert.Equal("bob", server.Store.Tokens[token.Token].User);
    }

    [Fact]
    public async Task RefreshingTokenService_SignsInOverGraphQlAndKeepsTheToken()
    {
        var service = new RefreshingTokenService(TokenServiceClientType.GraphQlClient, server.Url + "graphql", GetTokenMutation, "alice", "wonderland");

        var token = await service.ReadOrAcquireTokenAsync();
        Assert.Equal(("Bearer", "alice"), (token.Scheme, server.Store.Tokens[token.Token].User));
        Assert.Equal(token.Token, (await service.ReadOrAcquireTokenAsync()).Token);
        Assert.Equal(token.Token, service.ReadToken().Token);

        var refused = new RefreshingTokenService(TokenServiceClientType.GraphQlClient, server.Url + "graphql", GetTokenMutation, "alice", "wrong");
        // A refused sign-in gives an empty or null token, not an exception.
        Assert.True(string.IsNullOrEmpty((await refused.ReadOrAcquireTokenAsync()).Token));
    }

    [Fact]
    public async Task AuthorizationCodeFlow_SignsInAndDecodesTheTokens()
    {
        var openIdConnect = server.Url + "realms/demo/protocol/openid-connect/";

        // The openid scope makes the server add an id token; both subjects come from the sub
        // claim, which holds the user name.
        var response = await AuthorizationCodeFlowTokenService.GetTokenAsync("example-api", "alice", "wonderland", "openid", openIdConnect + "auth", openIdConnect + "token", server.Url + "callback");
        Assert.Equal(("alice", "alice"), (response!.IdToken!.Subject, response.AccessToken!.Subject));

        var withoutOpenId = await AuthorizationCodeFlowTokenService.GetTokenAsync("example-api", "bob", "builder", "profile", openIdConnect + "auth", openIdConnect + "token", server.Url + "callback");
        // Without openid in the scope the server sends no id token, so IdToken is null.
        Assert.Equal(("bob", null), (withoutOpenId!.AccessToken!.Subject, withoutOpenId.IdToken));

        // With a wrong password the server shows the login page again instead of redirecting;
        // ThrowsAsync requires exactly Exception, not a subclass.
        await Assert.ThrowsAsync<Exception>(() => AuthorizationCodeFlowTokenService.GetTokenAsync("example-api", "alice", "wrong", "openid", openIdConnect + "auth", openIdConnect + "token", server.Url + "callback"));
    }
}
