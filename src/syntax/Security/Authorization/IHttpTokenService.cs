using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace syntax.Security.Authorization
    {
    /// <summary>
    /// IHttpTokenService is used for calling a remote STS service in order to recieve an authorization token to be passed to a Microservice/API
    /// The http token service stores tokens for several rameme STS, this service is handling the token acqusition expiration and refreshmen
    /// <list type="bullet">
    /// <item> <see cref="ReadOrAcquireTokenAsync"/></item>
    /// <item> <see cref="ReadToken"/> </item>
    /// <item> <see cref="RefreshTokenAsync"/> </item>
    /// </list>
    /// </summary>
    public interface IHttpTokenService
    {
        /// <summary>
        /// Thread safe collection of tokens acquired from all the toke services. 
        /// Should only be accessed via <see cref="ReadToken"/> 
        /// and <see cref="ReadOrAcquireTokenAsync"/> 
        /// or <see cref="RefreshTokenAsync"/>
        /// </summary>
        ConcurrentDictionary<(string Url, string UserName), AuthToken> TokenRepository { get; }

        /// <summary>
        /// Read the time from refreshing any token
        /// </summary>
        DateTime? LastRefreshedAnyToken { get; }

        /// <summary>
        /// The authorization scheme used for the service
        /// </summary>
        string Scheme { get; }

        /// <summary>
        /// The default client type
        /// </summary>
        TokenServiceClientType ClientType { get; }

        /// <summary>
        /// The token exchange token service url
        /// </summary>
        string DefaultUrl { get; }

        /// <summary>
        /// The user the service will use to authenticate with the token service
        /// </summary>
        string DefaultUserName { get; }

        /// <summary>
        /// The password that the service will use tp authenticate with the token service
        /// </summary>
        string DefaultPassword { get; }

        /// <summary>
        /// The query used to authenticate with the token service
        /// </summary>
        string DefaultQuery { get; }

        /// <summary>
        /// The property name (locator) of the token
        /// </summary>
        string DefaultTokenLocator { get; }

        /// <summary>
        /// Set the default client type
        /// </summary>
        TokenServiceClientType DefaultClientType { get; set; }

        /// <summary>
        /// Read the existing token from the stale, do not acquire
        /// </summary>
        /// <param name="url"></param>
        /// <param name="userName"></param>
        /// <returns>the non stale token</returns>
        public AuthToken ReadToken(string url, string userName);

        /// <summary>
        /// Read the existing token, acquire a new one if it is missing or stale
        /// </summary>
        /// <param name="url"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns>the non stale token</returns>
        public Task<AuthToken> ReadOrAcquireTokenAsync(string url, string userName, string password = null, string query = null, string tokenLocator = null, TokenServiceClientType? clientType = null);

        /// <summary>
        /// Rrefresh a token, side effect (refreshed token available in the <see cref="TokenRepository"/> and returned as <see cref="AuthToken.TokenAcquisitionTime"/>)
        /// </summary>
        /// <param name="url"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns>a fresh token <see cref="AuthToken.TokenAcquisitionTime"/></returns>
        public Task<DateTime?> RefreshTokenAsync(string url, string userName, string password = null, string query = null, string tokenLocator = null, TokenServiceClientType? clientType = null);
    }
}
