/*
 * Runs the token server program in process on real Kestrel sockets, so clients built outside the
 * test host can reach it by URL. A single instance is shared by every test in the collection, and
 * Store exposes the server's live TokenStore.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Security.Tests;

/// <summary>
/// The stand-in token server on Kestrel at free 127.0.0.1 ports: one http, one https with a
/// self-signed certificate that no client here trusts.
/// </summary>
public sealed class TokenServerFixture : IDisposable
{
    private readonly WebApplicationFactory<Program> Factory = new();

    public string Url { get; }

    public string HttpsUrl { get; }

    public TokenStore Store => Factory.Services.GetRequiredService<TokenStore>();

    public TokenServerFixture()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var selfSigned = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Exporting to PFX and loading it back gives a certificate object that carries its private
        // key, which Kestrel needs for TLS.
        var certificate = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pfx), null);

        Factory.UseKestrel(o =>
        {
            // Port 0 lets the system pick a free port; the real ports are read back from the
            // server after start.
            o.Listen(IPAddress.Loopback, 0);
            o.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate));
        });
        Factory.StartServer();
        var addresses = Factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        // The listed addresses have no trailing slash; the one added lets tests append paths such
        // as "token".
        Url = addresses.First(a => a.StartsWith("http:")) + "/";
        HttpsUrl = addresses.First(a => a.StartsWith("https:")) + "/";
    }

    public void Dispose() => Factory.Dispose();
}

[CollectionDefinition(nameof(TokenServerFixture))]
public class TokenServerCollection : ICollectionFixture<TokenServerFixture>
{
}
