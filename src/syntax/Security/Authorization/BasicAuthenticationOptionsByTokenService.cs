/*
 * Extends basic authentication settings with token service options and an IHttpClientFactory.
 */
namespace syntax.Security.Authorization
{
    using System.Net.Http;

    public class BasicAuthenticationOptionsByTokenService : BasicAuthenticationOptions
    {
        public TokenServiceAuthenticationOptions TokenAuthenticationOptions { get; set; }

        /// <summary>
        /// Stays null until a caller supplies a factory.
        /// </summary>
        public IHttpClientFactory HttpClientFactory { get; set; }
    }
}
