/*
 * Example host of the library: Basic authentication bound from the BasicAuthentication section,
 * and the named HttpClients of the RemoteServiceClientRepository and HttpTokenServiceRepository
 * sections, beside the stand-in token server (stubs/TokenServer).
 */
using System.Security.Claims;
using syntax.Security.Authorization;

var builder = WebApplication.CreateBuilder(args);
var basicAuthentication = builder.Configuration.GetSection("BasicAuthentication");
builder.Services.AddAuthentication(BasicAuthenticationDefaults.AuthenticationScheme)
    .AddBasic<AuthenticationCheck>(basicAuthentication.Bind, basicAuthentication.GetSection("TokenAuthenticationOptions:HttpClientFactoryOptions").Get<syntax.Security.Authorization.HttpClientFactoryBuilderOptions>());
builder.Services.AddAuthorization();
builder.Services.AddHttpClientsFromHttpTokenServiceRepository(builder.Configuration);

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();

app.MapGet("/whoami", (ClaimsPrincipal user) => user.Identity!.Name).RequireAuthorization();

app.MapGet("/remote/{id}", async (string id, IHttpClientFactory httpClientFactory) =>
{
    var response = await httpClientFactory.CreateClient(id).GetAsync("api/echo");
    return Results.Text(await response.Content.ReadAsStringAsync(), "application/json", statusCode: (int)response.StatusCode);
}).RequireAuthorization();

app.Run();
