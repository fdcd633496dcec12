/*
 * Contract for checking basic-authentication credentials and for requesting a token from a token
 * service, both asynchronous.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace syntax.Security.Authorization
{
    /// <summary>
    /// IAuthenticationCheck
    /// </summary>
    public interface IAuthenticationCheck
    {
        /// <summary>
        /// Validates the user
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        public Task<bool> IsValidUserAsync(BasicAuthenticationOptions options, IHttpClientFactory httpClientFactory);

        public Task<AuthenticationTokenResponseModel> GetAuthTokenAsync(TokenServiceAuthenticationOptions authenticationOptions, IHttpClientFactory httpClientFactory);

        /// <summary>
        /// Same token request as the factory overload, but using an HttpClient the caller supplies.
        /// </summary>
        public Task<AuthenticationTokenResponseModel> GetAuthTokenAsync(TokenServiceAuthenticationOptions authenticationOptions, HttpClient httpClient);
    }
}
