/*
 * Tests the Basic scheme end to end on an in-memory test server. StartAppAsync builds an app whose
 * only endpoint, /whoami, requires authorization and returns the name claim, and GetWhoAmIAsync
 * sends it a Basic header. TokenServerTests reuses both helpers. The tests check acceptance and
 * the challenge, settings that are missing, and the login repository rules shared by three check
 * classes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using syntax.Security.Authorization;

namespace Security.Tests;

public class BasicAuthenticationTests
{
    /// <summary>
    /// An app on the test server with AddBasic and an endpoint that requires authorization.
    /// </summary>
    public static async Task<HttpClient> StartAppAsync(Action<BasicAuthenticationOptions> configure, syntax.Security.Authorization.HttpClientFactoryBuilderOptions? httpClientFactoryBuilderOptions = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // The builder options are handed to AddBasic unchanged; tests here leave them null.
        builder.Services.AddAuthentication(BasicAuthenticationDefaults.AuthenticationScheme).AddBasic<AuthenticationCheck>(configure, httpClientFactoryBuilderOptions);
        builder.Services.AddAuthorization();
        var app = builder.Build();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapGet("/whoami", (ClaimsPrincipal user) => user.Identity!.Name).RequireAuthorization();
        // The app must be started before GetTestClient, whose client talks to the server in memory
        // without a socket.
        await app.StartAsync();
        return app.GetTestClient();
    }

    public static Task<HttpResponseMessage> GetWhoAmIAsync(HttpClient client, string? credentials)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/whoami");
        if (credentials != null)
        {
            // Latin1 matches the handler's decoding, so each character becomes one byte. Null
            // sends no Authorization header at all.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.Latin1.GetBytes(credentials)));
        }
        return client.SendAsync(request);
    }

    [Fact]
    public async Task ByLoginRepository_AuthenticatesTheUserAndChallengesTheRest()
    {
        var client = await StartAppAsync(o =>
        {
            o.Realm = "demo";
            o.CheckType = BasicAuthenticationCheckType.ByLoginRepository;
            o.LoginRepository = new Dictionary<string, string> { ["alice"] = "wonderland" };
        });

        var ok = await GetWhoAmIAsync(client, "alice:wonderland");
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal("alice", await ok.Content.ReadAsStringAsync());

        // Each case fails a different way: a wrong password fails the check, "nocolon" fails
        // parsing (one part), and null gives no result. All three still end in the same challenge.
        foreach (var credentials in new[] { "alice:wrong", "nocolon", null })
        {
            var refused = await GetWhoAmIAsync(client, credentials);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Equal("Basic realm=\"demo\"", refused.Headers.WwwAuthenticate.ToString());
        }
    }

    /// <summary>
    /// Each row names the setting left out and a configure that omits it; the error message must
    /// begin with that name followed by a space.
    /// </summary>
    public static TheoryData<string, Action<BasicAuthenticationOptions>> MissingSettings => new()
    {
        { "CheckType", o => o.Realm = "demo" },
        { "Realm", o => { o.CheckType = BasicAuthenticationCheckType.ByLoginRepository; o.LoginRepository = new Dictionary<string, string>(); } },
        { "LoginRepository", o => { o.Realm = "demo"; o.CheckType = BasicAuthenticationCheckType.ByLoginRepository; } },
        { "ClientId", o => { o.Realm = "demo"; o.CheckType = BasicAuthenticationCheckType.ByTokenService; o.TokenAuthenticationOptions = new() { AuthServerUrl = "http://127.0.0.1" }; } },
    };

    [Theory]
    [MemberData(nameof(MissingSettings))]
    public void Settings_AreCheckedAtStart(string missing, Action<BasicAuthenticationOptions> configure)
    {
        var services = new ServiceCollection();
        services.AddAuthentication().AddBasic<AuthenticationCheck>(configure);
        var options = services.BuildServiceProvider().GetRequiredService<IOptionsMonitor<BasicAuthenticationOptions>>();

        // Registration and building the provider do not throw; the settings are checked only when
        // the monitor builds the named options.
        var error = Assert.Throws<InvalidOperationException>(() => options.Get(BasicAuthenticationDefaults.AuthenticationScheme));
        Assert.StartsWith(missing + " ", error.Message);
    }

    /// <summary>
    /// A stored "*" user with "*" password accepts any user and any password, as the last two rows
    /// show with "bob" and "anything".
    /// </summary>
    [Theory]
    [InlineData("alice", "wonderland", "alice", "wonderland", true)]
    [InlineData("alice", "wonderland", "alice", "wrong", false)]
    [InlineData("alice", "wonderland", "bob", "wonderland", false)]
    [InlineData("*", "*", "*", "anything", true)]
    [InlineData("*", "*", "bob", "anything", true)]
    public async Task LoginRepositoryRules_AreTheSameInEveryCheck(string storedUser, string storedPassword, string user, string password, bool expected)
    {
        var loginRepository = new Dictionary<string, string> { [storedUser] = storedPassword };
        var options = new BasicAuthenticationOptions
        {
            CheckType = BasicAuthenticationCheckType.ByLoginRepository,
            LoginRepository = loginRepository,
            TokenAuthenticationOptions = new() { UserName = user, UserPassword = password }
        };

        Assert.Equal(expected, await new BasicAuthenticationService().IsValidUserAsync(user, password, loginRepository));
        // A null factory is passed because the login repository check needs no HTTP client.
        Assert.Equal(expected, await new BasicAuthenticationCheck().IsValidUserAsync(options, null!));
        Assert.Equal(expected, await new AuthenticationCheck().IsValidUserAsync(options, null!));
    }
}
