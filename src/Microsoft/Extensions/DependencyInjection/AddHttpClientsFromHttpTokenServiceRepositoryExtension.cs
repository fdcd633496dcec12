/*
 * Registers one named HttpClient per remote service client listed in configuration and gives each
 * a primary message handler that matches its configured handler type. The method walks the
 * repository's four levels (application, group, key, client list). Every client gets its base
 * address and default headers, then optionally a socket, token-acquisition or basic-auth handler
 * with its own logger. Token-service and basic-auth clients also get a policy that retries once on
 * 401 Unauthorized, and a configured handler lifetime is applied last.
 */
using Polly;
using System.Net;
using syntax.Security.Authorization;
using syntax.Security.Helpers;
using Microsoft.Extensions.Configuration;
using System.Net.Http;

namespace Microsoft.Extensions.DependencyInjection;

public static class AddHttpClientsFromHttpTokenServiceRepositoryExtension
{
    public static IServiceCollection AddHttpClientsFromHttpTokenServiceRepository(this IServiceCollection services, IConfiguration configuration)
    {
        // Registered before any client so the AddLogger<RemoteServiceClientHttpLogger> calls below
        // can resolve it; it is added even when no clients are configured.
        services.AddScoped<RemoteServiceClientHttpLogger>();

        // Get returns null for an absent section, which the next check treats like an empty client
        // list, so only the logger gets registered.
        var clientRepositoryConfiguration = configuration.GetSection(RemoteServiceClientRepositoryConfiguration.ConfigurationSection).Get<RemoteServiceClientRepositoryConfiguration>();

        if (clientRepositoryConfiguration != null && clientRepositoryConfiguration.Clients.Any())
        {
            var tokenServiceRepositoryConfiguration = configuration.GetSection(HttpTokenServiceRepositoryConfiguration.ConfigurationSection).Get<HttpTokenServiceRepositoryConfiguration>();
            var remoteServiceClients = new RemoteServiceClientRepository(clientRepositoryConfiguration, tokenServiceRepositoryConfiguration);

            if (remoteServiceClients != null && remoteServiceClients.ConfigurationRepository != null && remoteServiceClients.ConfigurationRepository.Any())
            {
                foreach (var (applicationKey, remoteServiceClientDictionary) in remoteServiceClients.ConfigurationRepository)
                {
                    foreach (var (remoteServiceClientGroup, remoteServiceClientGroupDictionary) in remoteServiceClientDictionary)
                    {
                        foreach (var (remoteServiceClientKey, remoteServiceClientsCollection) in remoteServiceClientGroupDictionary)
                        {
                            foreach (var client in remoteServiceClientsCollection)
                            {
                                // The configure lambda runs each time the factory creates this
                                // named client, so it sees client.DefaultRequestHeaders as they
                                // are at that moment, including entries a handler callback below
                                // added earlier.
                                var httpClientBuilder = services.AddHttpClient(client.Id, c =>
                                {
                                    // A null or empty BaseUrl leaves BaseAddress null, so callers
                                    // must then pass absolute URIs.
                                    c.BaseAddress = string.IsNullOrEmpty(client.BaseUrl) ? null : new Uri(client.BaseUrl);
                                    // A null header dictionary is swapped for an empty one, so no
                                    // headers are added.
                                    foreach ((string key, string value) in client.DefaultRequestHeaders ?? new Dictionary<string, string>())
                                    {
                                        c.DefaultRequestHeaders.Add(key, value);
                                    }
                                });
                                // Without a MessageHandler section, or with a type no case
                                // matches, the client keeps the factory's default primary handler
                                // and logging.
                                if (client.MessageHandler != null)
                                {
                                    switch (client.MessageHandler.Type)
                                    {
                                        case RemoteServiceClientMessageHandlerType.HttpMessageHandler:
                                            {
                                                // RemoveAllLoggers drops the factory's default
                                                // logging, and AddLogger with true wraps the whole
                                                // handler pipeline, so this logger sees each call
                                                // from outside any retry policy.
                                                httpClientBuilder
                                                    .RemoveAllLoggers()
                                                    .ConfigurePrimaryHttpMessageHandler(sp =>
                                                    {
                                                        // The callback runs whenever the factory builds a
                                                        // new handler, so these settings are reapplied after
                                                        // each handler rotation.
                                                        var handler = new SocketsHttpHandler();
                                                        // Values of zero or below leave the handler defaults
                                                        // in place; the same guard applies to both pool
                                                        // timeouts.
                                                        if (client.MessageHandler.MaxConnectionsPerServer > 0)
                                                        {
                                                            handler.MaxConnectionsPerServer = client.MessageHandler.MaxConnectionsPerServer;
                                                        }
                                                        if (client.MessageHandler.PooledConnectionLifetime > 0)
                                                        {
                                                            // Settings are in minutes: PooledConnectionLifetime
                                                            // 5 gives TimeSpan.FromMinutes(5).
                                                            handler.PooledConnectionLifetime = TimeSpan.FromMinutes(client.MessageHandler.PooledConnectionLifetime);
                                                        }
                                                        if (client.MessageHandler.PooledConnectionIdleTimeout > 0)
                                                        {
                                                            handler.PooledConnectionIdleTimeout = TimeSpan.FromMinutes(client.MessageHandler.PooledConnectionIdleTimeout);
                                                        }
                                                        // The Accept-Encoding entry is written through an
                                                        // indexer, so repeated handler builds overwrite one
                                                        // entry rather than adding duplicates;
                                                        // AutomaticDecompression then unpacks gzip or
                                                        // deflate bodies.
                                                        if (client.MessageHandler.UseCompression)
                                                        {
                                                            (client.DefaultRequestHeaders ??= new Dictionary<string, string>())["Accept-Encoding"] = "gzip, deflate;q=0.8";
                                                            handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                                                        }
                                                        return handler;
                                                    })
                                                    .AddLogger<RemoteServiceClientHttpLogger>(true);
                                                break;
                                            }
                                        // The primary handler is only replaced when the nested
                                        // HttpTokenServiceConfiguration exists; the retry policy
                                        // is added in either case.
                                        case RemoteServiceClientMessageHandlerType.TokenService:
                                            {
                                                if (client.MessageHandler.TokenAcquisitionHandler?.HttpTokenServiceConfiguration != null)
                                                {
                                                    httpClientBuilder.RemoveAllLoggers()
                                                        .ConfigurePrimaryHttpMessageHandler(sp =>
                                                        {
                                                            var tokenServiceConfig = client.MessageHandler.TokenAcquisitionHandler.HttpTokenServiceConfiguration;
                                                            // Each setting falls back to its Default counterpart
                                                            // when null or empty, so a Url of "" passes
                                                            // DefaultUrl; ClientType's default enum value
                                                            // becomes TokenServiceClientType.HttpClient.
                                                            var handler = new TokenAcquisitionHandler(
                                                                new HttpTokenService(tokenServiceConfig),
                                                                tokenServiceConfig.Url.AsNullIfEmpty() ?? tokenServiceConfig.DefaultUrl,
                                                                tokenServiceConfig.UserName.AsNullIfEmpty() ?? tokenServiceConfig.DefaultUserName,
                                                                tokenServiceConfig.Password.AsNullIfEmpty() ?? tokenServiceConfig.DefaultPassword,
                                                                tokenServiceConfig.Query.AsNullIfEmpty() ?? tokenServiceConfig.DefaultQuery,
                                                                tokenServiceConfig.TokenLocator.AsNullIfEmpty() ?? tokenServiceConfig.DefaultTokenLocator,
                                                                tokenServiceConfig.ClientType == default ? TokenServiceClientType.HttpClient : tokenServiceConfig.ClientType
                                                                );
                                                            // Only the connection limit and compression are
                                                            // applied here; the pooled-connection timeouts are
                                                            // read only in the HttpMessageHandler case.
                                                            if (client.MessageHandler.MaxConnectionsPerServer > 0)
                                                            {
                                                                handler.MaxConnectionsPerServer = client.MessageHandler.MaxConnectionsPerServer;
                                                            }
                                                            if(client.MessageHandler.UseCompression)
                                                            {
                                                                (client.DefaultRequestHeaders ??= new Dictionary<string, string>())["Accept-Encoding"] = "gzip, deflate;q=0.8";
                                                                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                                                            }
                                                            return handler;
                                                        })
                                                        .AddLogger<RemoteServiceClientHttpLogger>(true);
                                                }

                                                // GenerateAnyPolicy is called per request, and the
                                                // policy handler sits in front of the primary
                                                // handler, so a 401 response makes it resend the
                                                // request once through the token handler.
                                                httpClientBuilder.AddPolicyHandler((sp, request) => GenerateAnyPolicy(sp, request));

                                                break;
                                            }
                                        // Here the policy is added first, then a BasicAuthHandler
                                        // built from the token-service UserName and Password with
                                        // their default fallbacks, again only when that
                                        // configuration exists.
                                        case RemoteServiceClientMessageHandlerType.BasicAuthHandler:
                                            {
                                                httpClientBuilder.AddPolicyHandler((sp, request) => GenerateAnyPolicy(sp, request));

                                                if (client.MessageHandler.TokenAcquisitionHandler?.HttpTokenServiceConfiguration != null)
                                                {
                                                    var tokenServiceConfig = client.MessageHandler.TokenAcquisitionHandler.HttpTokenServiceConfiguration;

                                                    httpClientBuilder.RemoveAllLoggers()
                                                    .ConfigurePrimaryHttpMessageHandler(sp =>
                                                    {
                                                        var handler = new BasicAuthHandler(
                                                            tokenServiceConfig.UserName.AsNullIfEmpty() ?? tokenServiceConfig.DefaultUserName,
                                                            tokenServiceConfig.Password.AsNullIfEmpty() ?? tokenServiceConfig.DefaultPassword
                                                            );
                                                        if (client.MessageHandler.MaxConnectionsPerServer > 0)
                                                        {
                                                            handler.MaxConnectionsPerServer = client.MessageHandler.MaxConnectionsPerServer;
                                                        }
                                                        if (client.MessageHandler.UseCompression)
                                                        {
                                                            (client.DefaultRequestHeaders ??= new Dictionary<string, string>())["Accept-Encoding"] = "gzip, deflate;q=0.8";
                                                            handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                                                        }
                                                        return handler;
                                                    })
                                                    .AddLogger<RemoteServiceClientHttpLogger>(true);
                                                }
                                                break;
                                            }
                                    }
                                }

                                // The null-conditional makes the test false when MessageHandler is
                                // null; HandlerLifetime 10 keeps each primary handler for 10
                                // minutes before the factory builds a fresh one, whatever the
                                // handler type.
                                if (client.MessageHandler?.HandlerLifetime > 0)
                                {
                                    httpClientBuilder.SetHandlerLifetime(TimeSpan.FromMinutes(client.MessageHandler.HandlerLifetime));
                                }
                            }
                        }
                    }
                }
            }
        }
        return services;
    }

    /// <summary>
    /// Treats only a 401 Unauthorized response as failure and retries once, with a no-op onRetry;
    /// exceptions and other status codes pass through. The service provider and request are not
    /// used, so every call yields an equivalent policy.
    /// </summary>
    public static IAsyncPolicy<HttpResponseMessage> GenerateAnyPolicy(IServiceProvider sp, HttpRequestMessage request)
        => Policy<HttpResponseMessage>
            .HandleResult(response => response.StatusCode == HttpStatusCode.Unauthorized)
            .RetryAsync(
            1,
            (response, retryCount, context) =>
            {
            }
            );
}
