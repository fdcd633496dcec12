/*
 * Obtains bearer tokens from a remote token service and caches one per (url, user name) pair in a
 * concurrent dictionary, so repeated requests reuse the same token. Every public method first
 * fills blank arguments from the Default values set at construction, then derives the cache key
 * from url and user name. ReadOrAcquireTokenAsync returns a cached token or calls
 * RefreshTokenAsync. RefreshTokenAsync either posts form fields built from the query template or
 * sends a GraphQL mutation, then extracts the token string and stores it. LastRefreshedAnyToken is
 * shared by all keys and moves forward only when a non-empty token is stored.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using System.Linq;
using System.Net.Http.Headers;
using syntax.Security.Helpers;

namespace syntax.Security.Authorization {
    /// <summary>
    /// Acquires an authentication token via http from a service that provides the 
    /// token in its http response. Then stores the token and repeatedly issues the same
    /// token until expiry. Tokens stored in a token repository with a separate
    /// token for each (TokenService, UserName) tuple. 
    /// </summary>
    public class HttpTokenService : IHttpTokenService {
        /// <summary>
        /// Initialises <see cref="HttpTokenService"/> with hard-coded defaults.
        /// </summary>
        public HttpTokenService() : this(TokenServiceClientType.HttpClient, null, null, null, null, null) {
        }

        /// <summary>
        /// Initialises <see cref="HttpTokenService"/> with a specified client type and service url (the default token
        /// acquisition URL).
        /// </summary>
        public HttpTokenService(TokenServiceClientType clientType, string defaultUrl) : this(clientType, defaultUrl, null, null, null, null) {
        }

        /// <summary>
        /// Initialises <see cref="HttpTokenService"/> with a configuration parameter.
        /// </summary>
        public HttpTokenService(HttpTokenServiceConfiguration config) : this(
            config?.ClientType ?? TokenServiceClientType.HttpClient, 
            config?.DefaultUrl.AsNullIfEmpty(), 
            config?.DefaultQuery.AsNullIfEmpty(), 
            config?.DefaultUserName.AsNullIfEmpty(), 
            config?.DefaultPassword.AsNullIfEmpty(), 
            config?.DefaultTokenLocator.AsNullIfEmpty()) {
        }

        /// <summary>
        /// Initialises <see cref="HttpTokenService"/> with a specified parameters.
        /// </summary>
        public HttpTokenService(TokenServiceClientType clientType, string defaultUrl = null, 
            string defaultQuery = null, string defaultUserName = null, string defaultPassword = null, 
            string defaultTokenLocator = null) {

            // Both start equal, and the token methods fall back to DefaultClientType when no
            // client type is passed, so that value picks the acquisition path.
            ClientType = clientType;
            DefaultClientType = clientType;
            DefaultUrl = defaultUrl;
            DefaultQuery = defaultQuery;
            DefaultUserName = defaultUserName;
            DefaultPassword = defaultPassword;
            DefaultTokenLocator = defaultTokenLocator;
        }

        /// <summary>
        /// Stores one token per (Url, UserName) tuple.
        /// </summary>
        public ConcurrentDictionary<(string Url, string UserName), AuthToken> TokenRepository { get; private set; } = new ConcurrentDictionary<(string Url, string UserName), AuthToken>();

        /// <summary>
        /// Date when latest token was last refreshed.
        /// </summary>
        public DateTime? LastRefreshedAnyToken {
            // One UTC timestamp for the whole service rather than one per key, so a refresh for
            // any user moves it forward.
            get;
            private set;
        }

        /// <summary>
        /// Token authorization scheme e.g. "Bearer".
        /// </summary>
        public string Scheme { get; } = "Bearer";

        /// <summary>
        /// Type of client that can be used to acquire a token from the token service.
        /// </summary>
        public TokenServiceClientType ClientType { get; set; }

        /// <summary>
        /// Default: Url for endpoint of this token service.
        /// </summary>
        public string DefaultUrl { get; set; }

        /// <summary>
        /// Default: user name to use for authentication with this token service.
        /// </summary>
        public string DefaultUserName { get; set; }

        /// <summary>
        /// Default: Password to use for authentication with this token service.
        /// </summary>
        public string DefaultPassword { get; set; }

        /// <summary>
        /// Default: HTTP query (GET) or body (POST) for authentication with this token service.
        /// </summary>
        public string DefaultQuery { get; set; }

        /// <summary>
        /// Default: token locator. A sequence of property traversals that describes the location of the 
        /// token in the Json serialization of the http response. For example: "$.authenticate.token".
        /// </summary>
        public string DefaultTokenLocator { get; set; }

        /// <summary>
        /// Default: type of client that can be used to acquire a token from the token service.
        /// </summary>
        public TokenServiceClientType DefaultClientType { get; set; }

        /// <summary>
        /// Attempt to read the latest token for the specified url and user name.
        /// </summary>
        /// <param name="url">Url for a token service.</param>
        /// <param name="userName">User name for authentication by token service.</param>
        /// <returns>An instance of <see cref="AuthToken"/> if there is a token available
        /// otherwise null.</returns>
        public AuthToken ReadToken(string url, string userName) {
            // An argument that AsNullIfEmpty turns into null is replaced by the configured
            // default, so callers may pass null or an empty string to mean the default url or
            // user.
            url = url.AsNullIfEmpty() ?? DefaultUrl;
            userName = userName.AsNullIfEmpty() ?? DefaultUserName;

            // Throws ArgumentNullException when neither the argument nor the default supplies a
            // url or user name.
            var key = GetRepositoryKey(url, userName);

            // Returns null when no token has been stored for this pair; this overload never
            // contacts the token service.
            return ReadToken(key);
        }

        /// <summary>
        /// Read latest token for url and username or request new token 
        /// if there is no token for this url and username.
        /// </summary>
        /// <param name="url">Url for a token service.</param>
        /// <param name="userName">User name for authentication by token service.</param>
        /// <param name="password">Password for authentication by token service.</param>
        /// <param name="query">Query parameter parameterised with userName and password;
        /// passed either on the query string (a GET) or request body (a POST).</param>
        /// <param name="tokenLocator">Location, a Json expression, of a json property in the 
        /// json serialization of the token service response.</param>
        /// <param name="clientType">Type of client that can acquire a token from the specified 
        /// token service.</param>
        /// <returns>A <see cref="Task{AuthToken}"/> that can be awaited. Exceptions can be thrown if
        /// (a) the parameters are invalid for the client type
        /// or (b) the authentication fails.</returns>
        public async Task<AuthToken> ReadOrAcquireTokenAsync(string url, string userName, string password = null, 
            string query = null, string tokenLocator = null, TokenServiceClientType? clientType = default) {

            // Defaults are applied here as well as in RefreshTokenAsync, so the key computed below
            // matches the key under which the refreshed token is stored.
            url = url.AsNullIfEmpty() ?? DefaultUrl;
            userName = userName.AsNullIfEmpty() ?? DefaultUserName;
            password = password.AsNullIfEmpty() ?? DefaultPassword;
            query = query.AsNullIfEmpty() ?? DefaultQuery;
            tokenLocator = tokenLocator.AsNullIfEmpty() ?? DefaultTokenLocator;
            // A null clientType falls back to DefaultClientType, which is non-nullable, so
            // RefreshTokenAsync always receives a type.
            clientType = clientType ?? DefaultClientType;

            var key = GetRepositoryKey(url, userName);

            // A cached token is returned as stored, with no age check; it is replaced only when
            // RefreshTokenAsync runs for the same pair.
            if (TokenRepository.TryGetValue(key, out var token)) {
                return token;
            }
            // The returned timestamp is ignored; success is judged by whether the cache holds a
            // token for the key afterwards.
            await RefreshTokenAsync(url, userName, password, query, tokenLocator, clientType);

            // Null when acquisition produced no token, for example after a non-success HTTP status
            // or when nothing sits at the token locator.
            return ReadToken(key);
        }

        /// <summary>
        /// Refresh a token for the specified username and url.
        /// </summary>
        /// <param name="url">Url for a token service.</param>
        /// <param name="userName">User name for authentication by token service.</param>
        /// <param name="password">Password for authentication by token service.</param>
        /// <param name="query">Query parameter parameterised with userName and password;
        /// passed either on the query string (a GET) or request body (a POST).</param>
        /// <param name="tokenLocator">Location, a Json expression, of a json property in the 
        /// json serialization of the token service response.</param>
        /// <param name="clientType">Type of client that can acquire a token from the specified 
        /// token service.</param>
        /// <returns>The date when the last token for any (url, user) tuple was refreshed.
        /// Used by callers to determine if a refresh is overdue.
        /// </returns>
        public async Task<DateTime?> RefreshTokenAsync(string url, string userName, string password = null,
            string query = null, string tokenLocator = null, TokenServiceClientType? clientType = default) {

            // Apply default values for any missing parameters.
            url = url.AsNullIfEmpty() ?? DefaultUrl;
            userName = userName.AsNullIfEmpty() ?? DefaultUserName;
            password = password.AsNullIfEmpty() ?? DefaultPassword;
            query = query.AsNullIfEmpty() ?? DefaultQuery;
            tokenLocator = tokenLocator.AsNullIfEmpty() ?? DefaultTokenLocator;
            clientType = clientType ?? DefaultClientType;

            // Try to acquire a new token.
            string token = null;
            // Always true here, because the fallback to the non-nullable DefaultClientType has
            // already run.
            if (clientType.HasValue) {
                switch (clientType.Value) {
                    case TokenServiceClientType.GraphQlClient:
                        // The GraphQL path does not use tokenLocator; the token is read from a
                        // fixed path in the response.
                        token = await AcquireTokenViaGraphQlQueryAsync(url, userName, password, query);
                        break;

                    case TokenServiceClientType.HttpClient:
                        var paramPairs = new List<KeyValuePair<string, string>>();

                        // Splits the query template into name=value pairs and substitutes the
                        // credentials, ignoring case in the placeholders. Example:
                        // '?user={userName}&pwd={PASSWORD}' with user 'alice' and password 'pw'
                        // gives the form fields user=alice and pwd=pw. A null query gives no
                        // fields.
                        foreach (var pair in query?.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries) ?? new string[0]) {
                            var values = pair.Split("=");
                            // Pieces without exactly one '=', such as 'flag' or 'a=b=c', are
                            // dropped rather than sent.
                            if (values.Length == 2) {
                                var name = values[0];
                                var value = values[1].Replace("{userName}", userName, StringComparison.OrdinalIgnoreCase)
                                    .Replace("{password}", password, StringComparison.OrdinalIgnoreCase);
                                paramPairs.Add(new KeyValuePair<string, string>(name, value));
                            }
                        }
                        using (var httpClient = new HttpClient())
                        // The fields are sent as an application/x-www-form-urlencoded POST body,
                        // whose encoding escapes special characters in the substituted
                        // credentials.
                        using (var response = await httpClient.PostAsync(url, new FormUrlEncodedContent(paramPairs)))
                        // A non-success status leaves token null, so nothing is cached and no
                        // exception is raised for it.
                        if (response.IsSuccessStatusCode) {
                            var content = await response.Content.ReadAsStringAsync();
                            var json = JsonConvert.DeserializeObject<JToken>(content);
                            // The body must parse as JSON, and tokenLocator is a JSONPath for
                            // SelectToken that defaults to '$.token'. Example: body
                            // {"token":"abc"} with no locator yields 'abc', while a missing
                            // property yields null.
                            token = json?.SelectToken(tokenLocator ?? "$.token")?.ToString();
                        }
                        break;

                    default:
                        // Any client type other than the two handled ones throws instead of
                        // quietly returning no token.
                        throw new NotImplementedException($"{nameof(HttpTokenService)}: Token acquisition via tokenService client type {clientType} not implemented.");
                }
            }
            // Store the token for this url + username tuple.
            if (!string.IsNullOrEmpty(token)) {

                // Uses the same key derivation as the lookup methods, so a later ReadToken with
                // the same url and user finds this entry.
                var key = GetRepositoryKey(url, userName);

                // A new entry gets this service's Scheme. An existing entry is replaced by a new
                // AuthToken that keeps the old Scheme and carries the new token string, so callers
                // holding the previous instance still see the old token.
                TokenRepository.AddOrUpdate(key, new AuthToken() { Scheme = Scheme, Token = token }, (_, existingToken) => {
                    return new AuthToken() { Scheme = existingToken.Scheme, Token = token };
                });

                // Set only after a non-empty token is stored, so a failed attempt returns the
                // earlier timestamp, or null if nothing was ever stored.
                LastRefreshedAnyToken = DateTime.UtcNow;
            }
            return LastRefreshedAnyToken;
        }

        private async Task<string> AcquireTokenViaGraphQlQueryAsync(string url, string userName, string password = null, 
            string query = null) {

            url = url.AsNullIfEmpty() ?? DefaultUrl;
            userName = userName.AsNullIfEmpty() ?? DefaultUserName;
            password = password.AsNullIfEmpty() ?? DefaultPassword;
            query = query.AsNullIfEmpty() ?? DefaultQuery;

            // The Uri constructor throws for a null or malformed url, so this path fails before
            // any request is made without a usable url.
            using var graphQLClient = new GraphQLHttpClient(new Uri(url), new NewtonsoftJsonSerializer());
            {
                // userName and password are sent as GraphQL variables with those exact names, so
                // the configured query must declare matching variables; they are not substituted
                // into the query text.
                var graphQLRequest = new GraphQLRequest {
                    Query = query,
                    Variables = new { userName, password }
                };
                {
                    var graphQLResponse = await graphQLClient.SendMutationAsync<dynamic>(graphQLRequest);

                    // Read through dynamic binding, so the response data must contain
                    // getToken.tokenResult.payload.token; a missing level throws at run time.
                    return Convert.ToString(graphQLResponse.Data.getToken.tokenResult.payload.token);
                }
            }
        }

        /// <summary>
        /// Null when the key has no entry; shared by the public ReadToken overload and
        /// ReadOrAcquireTokenAsync.
        /// </summary>
        private AuthToken ReadToken((string Url, string UserName) key) {
            this.TokenRepository.TryGetValue(key, out var token);
            return token;
        }

        /// <summary>
        /// Password, query, locator and client type are not part of the key, so calls with the same
        /// url and user name share one cached token even when their passwords differ.
        /// </summary>
        private (string Url, string UserName) GetRepositoryKey(string url, string userName) {
            if (string.IsNullOrEmpty(url)) {
                throw new ArgumentNullException("url");
            }
            if (string.IsNullOrEmpty(userName)) {
                throw new ArgumentNullException("userName");
            }
            // Example: url 'U' and user 'alice' produce the key ('U', 'alice').
            return (url, userName);
        }
    }
}
