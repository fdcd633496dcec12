/*
 * Decides whether the credentials in a BasicAuthenticationOptions are valid, either by checking
 * them against an in-memory login repository or by asking a token service. On the token-service
 * path, IsValidUserAsync calls GetTokenResponseAsync, which builds a password-grant request model,
 * turns it into a form body with GetTokenRequestBody, posts it to the configured token endpoint
 * and deserializes the JSON reply. There a user counts as valid only when a reply comes back with
 * a positive ExpiresIn.
 */
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace syntax.Security.Authorization
{
    public interface IBasicAuthenticationCheck
    {
        Task<bool> IsValidUserAsync(BasicAuthenticationOptions options, IHttpClientFactory httpClientFactory);
    }
    public class BasicAuthenticationCheck : IBasicAuthenticationCheck
    {
        /// <summary>
        /// Returns false for null options, for an unlisted check type, and whenever the chosen
        /// check does not succeed.
        /// </summary>
        public async Task<bool> IsValidUserAsync(BasicAuthenticationOptions options, IHttpClientFactory httpClientFactory)
        {
            if (options == null)
            {
                return false;
            }
            switch (options.CheckType)
            {
                case BasicAuthenticationCheckType.ByLoginRepository:
                    // Even the repository check reads the user name and password from
                    // TokenAuthenticationOptions, and a blank user name is rejected before any
                    // lookup.
                    if (options.LoginRepository != null && !string.IsNullOrWhiteSpace(options.TokenAuthenticationOptions.UserName))
                    {
                        // When the user is not found, TryGetValue leaves the password null, so the
                        // whitespace test below rejects both unknown users and blank stored
                        // passwords.
                        options.LoginRepository.TryGetValue(options.TokenAuthenticationOptions.UserName,out string loginRepositoryPassword);

                        if (!string.IsNullOrWhiteSpace(loginRepositoryPassword))
                        {
                            // The ordinal comparison is exact and case-sensitive.
                            if (loginRepositoryPassword.Equals(options.TokenAuthenticationOptions.UserPassword, StringComparison.Ordinal))
                            {
                                return true;
                            }
                        }
                        // A repository whose only entry is the key "*" mapped to "*" accepts any
                        // non-blank user name with any password; for example, {"*":"*"} with user
                        // "bob" and password "x" returns true.
                        if (options.LoginRepository.Count == 1)
                        {
                            options.LoginRepository.TryGetValue("*", out string wildcardPassword);
                            if (wildcardPassword == "*")
                            {
                                return true;
                            }
                        }
                    }
                    break;
                case BasicAuthenticationCheckType.ByTokenService:
                    // Exceptions from the HTTP call, or from a missing ClientId or ClientSecret,
                    // propagate to the caller instead of producing false.
                    var response = await GetTokenResponseAsync(options.TokenAuthenticationOptions, httpClientFactory).ConfigureAwait(false);
                    if (response != null && response.ExpiresIn > 0)
                    {
                        return true;
                    }
                    break;
                default:
                    break;
            }

            return false;
        }


        public async Task<AuthenticationTokenResponseModel> GetTokenResponseAsync(TokenServiceAuthenticationOptions authenticationOptions, IHttpClientFactory httpClientFactory)
        {
            // The named client comes from HttpClientFactoryOptions.HttpClientName, or the options
            // default name when that is absent, and it is disposed after the call.
            using (var httpClient = httpClientFactory.CreateClient(authenticationOptions.HttpClientFactoryOptions?.HttpClientName ?? Options.DefaultName))
            {
                // ClientId and ClientSecret are required, and a null value throws an Exception
                // whose message names the field, while the user name and password are passed
                // through as given.
                var authenticationTokenRequestModel = new AuthenticationTokenRequestModel
                {
                    GrantType = TokenServiceAuthenticationRequestMapping.GrantType_Password,
                    ClientId = authenticationOptions.ClientId ?? throw new Exception("ClientId"),
                    ClientSecret = authenticationOptions.ClientSecret ?? throw new Exception("ClientSecret"),
                    Username = authenticationOptions.UserName,
                    Password = authenticationOptions.UserPassword
                };

                var tokenRequestBody = GetTokenRequestBody(authenticationTokenRequestModel);
                var httpResponse = await httpClient.PostAsync(authenticationOptions.TokenEndpoint, tokenRequestBody).ConfigureAwait(false);
                // The body is read and deserialized whatever the status code, so IsValidUserAsync
                // relies on ExpiresIn alone.
                var httpResponseContent = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<AuthenticationTokenResponseModel>(httpResponseContent);
            }
        }


        public FormUrlEncodedContent GetTokenRequestBody(AuthenticationTokenRequestModel authenticationTokenRequestModel)
        {
            // The five fields are sent in this order under the names from
            // TokenServiceAuthenticationRequestMapping, and FormUrlEncodedContent URL-encodes each
            // key and value.
            var tokenRequestFields = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(TokenServiceAuthenticationRequestMapping.GrantType,authenticationTokenRequestModel.GrantType),
                new KeyValuePair<string, string>(TokenServiceAuthenticationRequestMapping.ClientId,authenticationTokenRequestModel.ClientId),
                new KeyValuePair<string, string>(TokenServiceAuthenticationRequestMapping.ClientSecret,authenticationTokenRequestModel.ClientSecret),
                new KeyValuePair<string, string>(TokenServiceAuthenticationRequestMapping.Username,authenticationTokenRequestModel.Username),
                new KeyValuePair<string, string>(TokenServiceAuthenticationRequestMapping.Password,authenticationTokenRequestModel.Password)
            };
            return new FormUrlEncodedContent(tokenRequestFields);
        }
    }
}
