/*
 * Logs each outgoing request made through an HttpClient configured with this logger, and defines
 * the configuration shapes bound from the RemoteServiceClientRepository section.
 * Microsoft.Extensions.Http calls LogRequestStart before sending. It passes the returned value as
 * the context to LogRequestStop when a response arrives or to LogRequestFailed on an exception,
 * along with the elapsed time. The configuration tree starts from a list of items tagged with
 * Fm360Interface, Fm360Service and Fm360Scope. Each item holds a RemoteServiceClient with a base
 * url, default headers, handler pool settings and an optional token acquisition setup that reuses
 * HttpTokenServiceConfiguration.
 */
using Microsoft.Extensions.Http.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace syntax.Security.Authorization {
    /// <summary>
    /// Logs the outcome and duration of http requests issued by remote service clients.
    /// </summary>
    public class RemoteServiceClientHttpLogger : IHttpClientLogger {
        /// <summary>
        /// A typed logger, so entries are categorised under this class's name.
        /// </summary>
        private readonly ILogger<RemoteServiceClientHttpLogger> Logger;
        /// <summary>
        /// Initialises an instance
        /// </summary>
        public RemoteServiceClientHttpLogger(
            ILogger<RemoteServiceClientHttpLogger> logger) {
            // Fails at construction with ArgumentNullException rather than on the first logged
            // request.
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Nothing is logged when a request starts; the timing comes from the elapsed value passed
        /// to the stop and failure methods.
        /// </summary>
        public object LogRequestStart(HttpRequestMessage request) {
            
            // No per-request state is kept, so the context handed to the later calls is always
            // null and they do not read it.
            return null;
        }

        public void LogRequestStop(object context, HttpRequestMessage request, HttpResponseMessage response, TimeSpan elapsed) {
            // The URL is rebuilt from scheme, host and port plus path and query, which leaves out
            // any user-info part of the URI. Example: 12.345 ms with status 200 is logged as
            // '12.3ms' and 'OK (200)', and the decimal separator follows the current culture.
            this.Logger.LogInformation($"RSC.Log: URL {request.RequestUri?.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped)}{request.RequestUri?.PathAndQuery} succeeded after {elapsed.TotalMilliseconds.ToString("F1")}ms with code  {response.StatusCode} ({(int)response.StatusCode})");
        }

        public void LogRequestFailed(object context, HttpRequestMessage request, HttpResponseMessage response, Exception exception, TimeSpan elapsed) {
            // The message uses only the request and the elapsed time, not the response; the
            // exception is passed to LogError so its details are recorded with the entry.
            this.Logger.LogError(exception, $"RSC.Log: URL {request.RequestUri?.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped)}{request.RequestUri?.PathAndQuery} failed after {elapsed.TotalMilliseconds.ToString("F1")}ms");
        }
    }

    /// <summary>
    /// Repository of local client configurations for remote webapi services.
    /// </summary>
    public class RemoteServiceClientRepositoryConfiguration {
        /// <summary>
        /// List client configurations for remote service clients.
        /// </summary>
        public List<RemoteServiceClientRepositoryItem> Clients { get; set; }

        /// <summary>
        /// Key under which this configuration type should be registered in the configuration
        /// system.
        /// </summary>
        public static readonly string ConfigurationSection = "RemoteServiceClientRepository";
    }

    /// <summary>
    /// An item in the repository of remote service clients.
    /// </summary>
    public class RemoteServiceClientRepositoryItem {
        /// <summary>
        /// Id of the categorisation interface that the service implements
        /// </summary>
        public string Fm360Interface { get; set; }

        /// <summary>
        /// Id of the categorisation service being provided
        /// </summary>
        public string Fm360Service { get; set; }

        /// <summary>
        /// Id of the categorisation serviceId for which the service is being provided.
        /// </summary>
        public string Fm360Scope { get; set; }

        /// <summary>
        /// Instance of RemoteServiceClient
        /// </summary>
        public RemoteServiceClient Client { get; set; }
    }

    /// <summary>
    /// Client configuration for remote webapi services.
    /// </summary>
    public class RemoteServiceClient {
        /// <summary>
        /// Identifier for the client configuration.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Url for the destination service(s).
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Default headers to include in the request to the destination service(s).
        /// </summary>
        public Dictionary<string, string> DefaultRequestHeaders { get; set; }

        /// <summary>
        /// Configuration of the message handler chain of a HttpClient e.g. for authentication,
        /// retry etc.
        /// </summary>
        public RemoteServiceClientMessageHandler MessageHandler { get; set; }

        /// <summary>
        /// List of fm360 services and service types for which this API client can fetch data
        /// from remote webapi services.
        /// </summary>
        public List<RemoteServiceDescription> Relevance { get; set; }
    }

    /// <summary>
    /// Wrapper for common configuration of message handler chains of 
    /// <see cref="HttpClient"/>.
    /// </summary>
    public class RemoteServiceClientMessageHandler {
        /// <summary>
        /// Type of message handler.
        /// </summary>
        public RemoteServiceClientMessageHandlerType Type { get; set; }

        /// <summary>
        /// Lifetime in seconds 
        /// </summary>
        public int HandlerLifetime { get; set; }

        /// <summary>
        /// Value of MaxConnectionsPerServer property of <see cref="SocketsHttpHandler"/>.
        /// Passed to <see cref="HttpClient"/> instances via the <see cref="RemoteServiceClientMessageHandler"/>
        /// class.
        /// </summary>
        public int MaxConnectionsPerServer { get; set; }

        /// <summary>
        /// Value of PooledConnectionLifetime property of <see cref="SocketsHttpHandler"/>.
        /// Passed to <see cref="HttpClient"/> instances via the <see cref="RemoteServiceClientMessageHandler"/>
        /// class.
        /// </summary>
        public int PooledConnectionLifetime { get; set; }

        /// <summary>
        /// Value of PooledConnectionIdleTimeout property of <see cref="SocketsHttpHandler"/>.
        /// Passed to <see cref="HttpClient"/> instances via the <see cref="RemoteServiceClientMessageHandler"/>
        /// class.
        /// </summary>
        public int PooledConnectionIdleTimeout { get; set; }

        /// <summary>
        /// Value of UseCompression option passed to the <see cref="SocketsHttpHandler"/> constructor.
        /// Passed to <see cref="HttpClient"/> instances via the <see cref="RemoteServiceClientMessageHandler"/>
        /// class.
        /// </summary>
        public bool UseCompression { get; set; }

        /// <summary>
        /// Configuration of a token acquisition handler in the handler chain.
        /// </summary>
        public RemoteServiceClientTokenAcquisitionHandlerConfiguration TokenAcquisitionHandler { get; set; }
    }

    /// <summary>
    /// An instance of this class records the type of a service that a token acquisition handler
    /// can use to acquire a security token via http and attach the token to the request.
    /// </summary>
    public class RemoteServiceClientTokenAcquisitionHandlerConfiguration : HttpTokenServiceConfiguration {

        /// <summary>
        /// Optional configuration of an instance of <see cref="HttpTokenService"/> that will issue
        /// the token request.
        /// </summary>
        public HttpTokenServiceConfiguration HttpTokenServiceConfiguration { get; set; }
    }

    /// <summary>
    /// An instance of this class describes a fm360 service and service type
    /// </summary>
    public class RemoteServiceDescription {
        /// <summary>
        /// Id of the categorisation service
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Id of the categorisation serviceId
        /// </summary>
        public string ServiceVersion { get; set; }
    }
}
