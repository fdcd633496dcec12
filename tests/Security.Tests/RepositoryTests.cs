/*
 * Checks what the two repositories build from configuration that is bound like a user's.
 * Configuration(url) replaces {url} with the token server's address. TokenServerTests also uses it
 * to register real clients against the running fixture. Bind uses a fixed address because nothing
 * is contacted here.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using syntax.Security.Authorization;

namespace Security.Tests;

public class RepositoryTests
{
    /// <summary>
    /// Two token services are defined: "form", with Default values and a locator, and "graphql",
    /// with Url, UserName and Password. Five clients sit under interface api and service echo in
    /// four scopes, and both "token" clients share the bearer scope. IdRef points a client's token
    /// settings at a service. "token" overrides only the user name, "token-bob" also the password,
    /// and the "graphql" client overrides nothing.
    /// </summary>
    private const string Json = """
    {
      "HttpTokenServiceRepository": {
        "Services": [
          { "Id": "form", "ClientType": "HttpClient", "DefaultUrl": "{url}token", "DefaultQuery": "username={userName}&password={password}",
            "DefaultUserName": "alice", "DefaultPassword": "wonderland", "DefaultTokenLocator": "$.authenticate.token" },
          { "Id": "graphql", "ClientType": "GraphQlClient", "Url": "{url}graphql", "UserName": "bob", "Password": "builder",
            "DefaultQuery": "mutation ($userName: String, $password: String) { getToken(userName: $userName, password: $password) { tokenResult { payload { token } } } }" }
        ]
      },
      "RemoteServiceClientRepository": {
        "Clients": [
          { "Fm360Interface": "api", "Fm360Service": "echo", "Fm360Scope": "plain",
            "Client": { "Id": "plain", "BaseUrl": "{url}", "DefaultRequestHeaders": { "Authorization": "Basic Ym9iOmJ1aWxkZXI=" },
              "MessageHandler": { "Type": "HttpMessageHandler", "UseCompression": true, "MaxConnectionsPerServer": 4 } } },
          { "Fm360Interface": "api", "Fm360Service": "echo", "Fm360Scope": "bearer",
            "Client": { "Id": "token", "BaseUrl": "{url}",
              "MessageHandler": { "Type": "TokenService", "TokenAcquisitionHandler": { "HttpTokenServiceConfiguration": { "IdRef": "form", "UserName": "alice" } } } } },
          { "Fm360Interface": "api", "Fm360Service": "echo", "Fm360Scope": "bearer",
            "Client": { "Id": "token-bob", "BaseUrl": "{url}",
              "MessageHandler": { "Type": "TokenService", "TokenAcquisitionHandler": { "HttpTokenServiceConfiguration": { "IdRef": "form", "UserName": "bob", "Password": "builder" } } } } },
          { "Fm360Interface": "api", "Fm360Service": "echo", "Fm360Scope": "graphql",
            "Client": { "Id": "graphql", "BaseUrl": "{url}",
              "MessageHandler": { "Type": "TokenService", "UseCompression": true, "TokenAcquisitionHandler": { "HttpTokenServiceConfiguration": { "IdRef": "graphql" } } } } },
          { "Fm360Interface": "api", "Fm360Service": "echo", "Fm360Scope": "basic",
            "Client": { "Id": "basic", "BaseUrl": "{url}",
              "MessageHandler": { "Type": "BasicAuthHandler", "TokenAcquisitionHandler": { "HttpTokenServiceConfiguration": { "UserName": "bob", "Password": "builder" } } } } }
        ]
      }
    }
    """;

    /// <summary>The configuration that the library's users write, with the token server at url.</summary>
    public static IConfiguration Configuration(string url) =>
        new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(Json.Replace("{url}", url)))).Build();

    /// <summary>
    /// Get returns null for a missing section; the tests rely on both sections being present.
    /// </summary>
    private static T Bind<T>(string section) => Configuration("http://127.0.0.1:5100/").GetSection(section).Get<T>()!;

    [Fact]
    public void HttpTokenServiceRepository_BuildsEachServiceById()
    {
        // Services are found by their Id; TryGet gives null, not an exception, for an id that is
        // not defined.
        var repository = new HttpTokenServiceRepository(Bind<HttpTokenServiceRepositoryConfiguration>(HttpTokenServiceRepositoryConfiguration.ConfigurationSection));

        var service = repository.TryGet("form");
        // {url} has been replaced, so "{url}token" arrives as the fixed address plus "token".
        Assert.Equal(("http://127.0.0.1:5100/token", "alice", "$.authenticate.token"), (service.DefaultUrl, service.DefaultUserName, service.DefaultTokenLocator));
        Assert.Equal(TokenServiceClientType.HttpClient, service.ClientType);
        Assert.Null(repository.TryGet("unknown"));
    }

    [Fact]
    public void RemoteServiceClientRepository_GroupsClientsAndResolvesIdRef()
    {
        var repository = new RemoteServiceClientRepository(
            Bind<RemoteServiceClientRepositoryConfiguration>(RemoteServiceClientRepositoryConfiguration.ConfigurationSection),
            Bind<HttpTokenServiceRepositoryConfiguration>(HttpTokenServiceRepositoryConfiguration.ConfigurationSection));

        // Scope keys keep the order in which the clients first name them, and "bearer" appears
        // once although two clients use it.
        Assert.Equal(new[] { "plain", "bearer", "graphql", "basic" }, repository.Repository["api"]["echo"].Keys);
        Assert.Equal(new[] { "token", "token-bob" }, repository.Repository["api"]["echo"]["bearer"]);
        // ConfigurationRepository holds the full client settings per scope, in the same order as
        // the ids above.
        var tokenServices = repository.ConfigurationRepository["api"]["echo"]["bearer"].Select(c => c.MessageHandler.TokenAcquisitionHandler.HttpTokenServiceConfiguration).ToList();
        Assert.Equal(new[] { "alice", "bob" }, tokenServices.Select(t => t.UserName));
        // Neither bearer client names a URL or client type; both take them from the referenced
        // "form" service, while each keeps its own user name.
        Assert.All(tokenServices, t => Assert.Equal(("http://127.0.0.1:5100/token", TokenServiceClientType.HttpClient), (t.DefaultUrl, t.ClientType)));
        var graphql = repository.ConfigurationRepository["api"]["echo"]["graphql"][0].MessageHandler.TokenAcquisitionHandler.HttpTokenServiceConfiguration;
        // With only IdRef set, the client takes Url, UserName and Password from the "graphql"
        // service.
        Assert.Equal(("http://127.0.0.1:5100/graphql", "bob", "builder"), (graphql.Url, graphql.UserName, graphql.Password));
    }
}
