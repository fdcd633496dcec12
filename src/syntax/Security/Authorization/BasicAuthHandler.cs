using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace syntax.Security.Authorization {
    /// <summary>
    /// A class that extends the functionality of HttpClientHandler for basic authentication.
    /// </summary>
    public class BasicAuthHandler : HttpClientHandler, IBasicAuthHandler {
        /// <summary>
        /// Basic authentication header used for authorization.
        /// </summary>
        private readonly string BasicAuthorization;

        /// <summary>
        /// Initializes a new instance of the <see cref="BasicAuthHandler"/> class.
        /// </summary>
        public BasicAuthHandler() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BasicAuthHandler"/> class with the specified user name and password.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="password">The password.</param>
        public BasicAuthHandler(string userName, string password) {
            // Encode the username and password into a base64 string for basic authentication.
            BasicAuthorization = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(userName + ":" + password));
        }

        /// <summary>
        /// Sends the HTTP request to the server.
        /// </summary>
        /// <param name="request">The HTTP request message.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            // Check if the Authorization header exists in the request.
            if (request.Headers.Contains("Authorization")) {
                // Remove the existing Authorization header to ensure a fresh request.
                request.Headers.Remove("Authorization");
            }
            // Add the Authorization header with the basic authentication token.
            request.Headers.Add("Authorization", "Basic " + BasicAuthorization);
            // Send the request to the server.
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
