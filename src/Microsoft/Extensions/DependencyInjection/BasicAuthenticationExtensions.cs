/*
 * Adds a basic authentication scheme together with the services its handler uses: a post-configure
 * step for BasicAuthenticationOptions, a transient IAuthenticationCheck implementation and, when a
 * client name is given, a named HttpClient that sends Accept: application/json. The three shorter
 * overloads forward to the full one, filling in the default scheme name and an empty options
 * action.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Serilog;
using syntax.Security.Authorization;
using System.Net.Http;
using System.Net.Security;

namespace Microsoft.Extensions.DependencyInjection;

public static class BasicAuthenticationExtensions
{
    public static AuthenticationBuilder AddBasic<TAuthCheck>(this AuthenticationBuilder builder, syntax.Security.Authorization.HttpClientFactoryBuilderOptions? httpClientFactoryBuilderOptions = null)
        where TAuthCheck : class, IAuthenticationCheck
    {
        return builder.AddBasic<TAuthCheck>(
            BasicAuthenticationDefaults.AuthenticationScheme,
            httpClientFactoryBuilderOptions,
            _ => { });
    }

    public static AuthenticationBuilder AddBasic<TAuthCheck>(this AuthenticationBuilder builder, string authenticationScheme, syntax.Security.Authorization.HttpClientFactoryBuilderOptions? httpClientFactoryBuilderOptions = null)
    where TAuthCheck : class, IAuthenticationCheck
    {
        return builder.AddBasic<TAuthCheck>(
            authenticationScheme,
            httpClientFactoryBuilderOptions,
            _ => { });
    }

    /// <summary>
    /// This overload takes configureOptions before the factory options and reorders them when
    /// forwarding.
    /// </summary>
    public static AuthenticationBuilder AddBasic<TAuthCheck>(this AuthenticationBuilder builder, Action<BasicAuthenticationOptions> configureOptions, syntax.Security.Authorization.HttpClientFactoryBuilderOptions? httpClientFactoryBuilderOptions = null)
        where TAuthCheck : class, IAuthenticationCheck
    {
        return builder.AddBasic<TAuthCheck>(
            BasicAuthenticationDefaults.AuthenticationScheme,
            httpClientFactoryBuilderOptions,
            configureOptions
            );
    }

    public static AuthenticationBuilder AddBasic<TAuthCheck>(this AuthenticationBuilder builder, string authenticationScheme, syntax.Security.Authorization.HttpClientFactoryBuilderOptions? httpClientFactoryBuilderOptions, Action<BasicAuthenticationOptions> configureOptions)
        where TAuthCheck : class, IAuthenticationCheck
    {
        // As an IPostConfigureOptions registration, the options system runs it after every
        // configure action for these options, including configureOptions.
        builder.Services.AddSingleton<IPostConfigureOptions<BasicAuthenticationOptions>, BasicAuthenticationPostConfigureOptions>();

        // Transient, so each resolution creates a new TAuthCheck; further AddBasic calls add
        // further IAuthenticationCheck registrations.
        builder.Services.AddTransient<IAuthenticationCheck, TAuthCheck>();

        // Without options or with an empty HttpClientName no client is registered here; the check
        // then asks the factory for whatever name its own options carry, or the default name.
        if (httpClientFactoryBuilderOptions != null && !string.IsNullOrEmpty(httpClientFactoryBuilderOptions.HttpClientName))
        {
            var httpClientBuilder = builder.Services.AddHttpClient(httpClientFactoryBuilderOptions.HttpClientName, c =>
            {
                c.DefaultRequestHeaders.Add("Accept", "application/json");
            });

            // The replacement HttpClientHandler's validation callback logs any certificate
            // problems and then returns true, so the TLS handshake proceeds regardless of the
            // reported errors.
            if (httpClientFactoryBuilderOptions.AcceptUntrustedSsl)
            {
                httpClientBuilder.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                    {
                        // A certificate without policy errors is not logged; otherwise the server
                        // certificate is logged as an error, and each chain element's status is
                        // logged at information level.
                        if (policyErrors != SslPolicyErrors.None)
                        {
                            Log.Error("Certificate {CertificateName} ({Thumbprint}): {CertificateInformation}",
                                cert?.FriendlyName ?? cert?.Subject,
                                cert?.Thumbprint,
                                policyErrors);
                            if (certChain != null)
                            {
                                foreach (var item in certChain.ChainElements)
                                {
                                    Log.Information("Certificate {CertificateName} ({Thumbprint}): {CertificateStatus}: {CertificateInformation}",
                                        item.Certificate?.FriendlyName ?? item.Certificate?.Subject,
                                        item.Certificate?.Thumbprint,
                                        item.ChainElementStatus,
                                        item.Information ?? item.ToString()
                                        );
                                }
                            }
                            policyErrors = SslPolicyErrors.None; // Ignore all SSL errors
                        }
                        return true;
                    }
                });
            }
        }

        // The scheme is registered last, with configureOptions applied to the options named after
        // authenticationScheme.
        return builder.AddScheme<BasicAuthenticationOptions, BasicAuthenticationHandler>(
            authenticationScheme, configureOptions);
    }
}
