/*
 * Attaches an Authorization header to every request sent through this handler. The constructor
 * settles the url, credentials, query, token locator and client type once, falling back to the
 * token service's defaults. On send, the request's Polly execution context is checked: if it holds
 * no token, the token service is asked for a token, which is stored under a fixed key in a new
 * context attached to the request. The token is then read from that context, its scheme and value
 * are written to the header, and the request goes on to the base handler.
 */
using Polly;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using syntax.Security.Helpers;

namespace syntax.Security.Authorization
{
    /// <summary>
    /// Add headers for the token service (so the token is sent)
    /// If token needed
    ///     if token not present - acquire a token from the token service
    ///     if the token is present - add it to the headers
    /// else
    ///     pass to any inner handler (or base handler)
    /// </summary>
    public class TokenAcquisitionHandler : HttpClientHandler, ITokenAcquisitionHandler
    {
        /// <summary>
        /// Unset when the parameterless constructor is used; the other constructor fills each one
        /// once.
        /// </summary>
        readonly IHttpTokenService TokenService;
        readonly string Url;
        readonly string UserName;
        readonly string Password;
        readonly string Query;
        readonly string? TokenLocator;
        readonly TokenServiceClientType? ClientType;

        const string TokenRetrieval = "TokenRetrieval";
        const string TokenKey = "TokenKey";

        /// <summary>
        /// This empty construct constructor is used by IHttpClientFactory
        /// </summary>
        public TokenAcquisitionHandler() : base() { }

        /// <summary>
        /// This is the constructor generaly used 
        /// if url is null or empty - use the default url for the service (as provided in the service object)
        /// if user name is null or empty - use the default user namer for the service (as provided in the service object)
        /// </summary>
        /// <param name="service"></param>
        /// <param name="url"></param>
        /// <param name="userName"></param>
        /// <param name="query"></param>
        public TokenAcquisitionHandler(IHttpTokenService service, string url, string userName, string password = null, string query = null, string tokenLocator = null, TokenServiceClientType? clientType = null)
        {
            TokenService = service;
            // An explicit client type wins; otherwise the service's type is used, with None turned
            // into HttpClient, so a service reporting None and no argument gives HttpClient.
            ClientType = clientType ?? (service.ClientType == TokenServiceClientType.None ? TokenServiceClientType.HttpClient : service.ClientType);
            // Any argument the helper returns as null falls back to the matching service default,
            // e.g. an empty url uses service.DefaultUrl.
            Url = url.AsNullIfEmpty(false) ?? service.DefaultUrl;
            UserName = userName.AsNullIfEmpty(false) ?? service.DefaultUserName;
            Password = password.AsNullIfEmpty(false) ?? service.DefaultPassword;
            Query = query.AsNullIfEmpty(false) ?? service.DefaultQuery;
            TokenLocator = tokenLocator.AsNullIfEmpty(false) ?? service.DefaultTokenLocator;
        }

        /// <summary>
        /// Read the token from the token service repository based on url and user name.
        ///     if the token is available and valid - use it (and add the scheme and token to the auth header of the request) 
        ///     if not  (expired or not there) - request a token for the url and user name provided
        /// <para>
        ///  Note if the token service base url is provided - will look for a token for any base url with url as the suffix  
        /// </para>
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Without a token service (the parameterless constructor) no token is needed, and the
            // request goes on to the base handler as it is.
            if (TokenService == null)
            {
                return await base.SendAsync(request, cancellationToken);
            }

            var context = request.GetPolicyExecutionContext();

            // A context without the token key (or none at all) means no token has been fetched for
            // this request; once one is stored on the request, sending the same request object
            // again reuses it instead of asking the service.
            if (context?.ContainsKey(TokenKey) != true)
            {
                var data = new Dictionary<string, object>()
                {
                    { TokenKey, await TokenService.ReadOrAcquireTokenAsync(Url, UserName, Password, Query, TokenLocator, ClientType) }
                };

                context = new Context(TokenRetrieval, data);
                request.SetPolicyExecutionContext(context);
            }

            var token = (AuthToken)context[TokenKey];

            // Replaces any Authorization header already on the request.
            request.Headers.Authorization = new AuthenticationHeaderValue(token.Scheme, token.Token);

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
