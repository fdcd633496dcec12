/*
 * Decides whether a basic-auth login is valid, either against an in-memory user-to-password map or
 * by requesting a password-grant token. On the token route, IsValidUserAsync calls
 * GetAuthTokenAsync and treats a positive ExpiresIn as success. It then may call
 * LogoutAfterTokenAcquisitionAsync, which fetches an admin token by client credentials and deletes
 * the session just created. HTTP failures in both methods are logged and folded into the returned
 * models instead of being thrown.
 */
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Serilog;

namespace syntax.Security.Authorization;

public class AuthenticationCheck : IAuthenticationCheck
{

    /// <summary>
    /// Returns false for null options and for check types other than the two handled below.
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
                // Usernames are matched by dictionary key and passwords by ordinal, case-sensitive
                // equality; a blank stored password never matches, and a blank username fails
                // before any lookup.
                if (options.LoginRepository != null && !string.IsNullOrWhiteSpace(options.TokenAuthenticationOptions.UserName))
                {
                    options.LoginRepository.TryGetValue(options.TokenAuthenticationOptions.UserName, out var loginRepositoryPassword);
                    if (!string.IsNullOrWhiteSpace(loginRepositoryPassword))
                    {
                        if (loginRepositoryPassword.Equals(options.TokenAuthenticationOptions.UserPassword, StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                    // Reached when the user is unknown or the password differs; the wildcard only
                    // applies to a single-entry repository, so {"*": "*"} accepts any non-blank
                    // user, while {"*": "*", "a": "b"} does not.
                    if(options.LoginRepository.Count == 1)
                    {
                        //check for wildcard accept...
                        options.LoginRepository.TryGetValue("*", out var wildcardPassword);
                        if (wildcardPassword == "*")
                        {
                            return true;
                        }
                    }
                }
                break;
            case BasicAuthenticationCheckType.ByTokenService:

                var response = await GetAuthTokenAsync(options.TokenAuthenticationOptions, httpClientFactory).ConfigureAwait(false);

                // A failed logout is only recorded on the response, which is not returned, so it
                // never changes the true result.
                if(response != null && response.ExpiresIn > 0)
                {
                    var logoutErrors = await LogoutAfterTokenAcquisitionAsync(options.TokenAuthenticationOptions, httpClientFactory, response.SessionState).ConfigureAwait(false);
                    
                    response.AuthenticationTokenLogoutError = logoutErrors?.AuthenticationTokenLogoutError ?? AuthenticationTokenError.None;

                    return true;
                }
                break;
        }
        
        return false;
    }

    public async Task<AuthenticationTokenResponseModel> GetAuthTokenAsync(TokenServiceAuthenticationOptions authenticationOptions, IHttpClientFactory httpClientFactory)
    {
        // CreateClient returns a new HttpClient each call, which is disposed here after the
        // request; without a configured client name the default name is used.
        using var httpClient = httpClientFactory.CreateClient(authenticationOptions.HttpClientFactoryOptions?.HttpClientName ?? Options.DefaultName);
        return await GetAuthTokenAsync(authenticationOptions, httpClient).ConfigureAwait(false);
    }

    public async Task<AuthenticationTokenResponseModel> GetAuthTokenAsync(TokenServiceAuthenticationOptions authenticationOptions, HttpClient httpClient)
    {
        AuthenticationTokenResponseModel? result = null;
        HttpResponseMessage? httpResponse = null;

        try
        {
            // A missing ClientId or ClientSecret throws inside the try, so the catch logs it and
            // the method returns null without sending anything.
            var tokenRequestBody = GetTokenRequestBody(new AuthenticationTokenRequestModel
            {
                GrantType = TokenServiceAuthenticationRequestMapping.GrantType_Password,
                ClientId = authenticationOptions.ClientId ?? throw new Exception(nameof(authenticationOptions.ClientId)),
                ClientSecret = authenticationOptions.ClientSecret ?? throw new Exception(nameof(authenticationOptions.ClientSecret)),
                Username = authenticationOptions.UserName,
                Password = authenticationOptions.UserPassword
            });

            httpResponse = await httpClient.PostAsync(
                authenticationOptions.TokenEndpoint,
                tokenRequestBody)
                .ConfigureAwait(false);

            var httpResponseContent = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

            result = JsonConvert.DeserializeObject<AuthenticationTokenResponseModel>(httpResponseContent);

            // Error text containing "max", "session" and "client" in any case, such as "Maximum
            // sessions for client reached", is flagged TooManyClients.
            if(!string.IsNullOrEmpty(result.Error) && result.Error.Contains("max", StringComparison.OrdinalIgnoreCase) && result.Error.Contains("session", StringComparison.OrdinalIgnoreCase) && result.Error.Contains("client", StringComparison.OrdinalIgnoreCase))
            {
                result.AuthenticationTokenAcquisitionError = AuthenticationTokenError.TooManyClients;
            }

            // && binds tighter than ||, so any status below 200 throws, but a status above 299
            // throws only when no acquisition error was flagged; a flagged TooManyClients response
            // is returned as is.
            if ((int)httpResponse.StatusCode < 200 || (int)httpResponse.StatusCode > 299 && result.AuthenticationTokenAcquisitionError == AuthenticationTokenError.None)
            {
                throw new HttpRequestException(String.Empty, null, httpResponse?.StatusCode);
            }
        }
        catch (Exception httpException)
        {
            Log.Error("Error in {Method} ({Status}): {Message}.\n{StackTrace}", nameof(GetAuthTokenAsync), httpResponse?.StatusCode, httpException.Message, httpException.StackTrace);
            if(httpException.InnerException != null)
            {
                Log.Error("Inner exception: {Message}.\n{StackTrace}", httpException.InnerException.Message, httpException.InnerException.StackTrace);
            }
        }
        
        // Returns null when building the request, sending it, reading the body or deserializing
        // failed; otherwise the deserialized model, which can come from a non-success response.
        return result;
    }

    /// <summary>
    /// Returns null when logout is off, skipped for missing data, or succeeds; only a failed
    /// exchange yields an object, with AuthenticationTokenLogoutError set to RequestFailed.
    /// </summary>
    public async Task<AuthenticationTokenResponseErrors> LogoutAfterTokenAcquisitionAsync(TokenServiceAuthenticationOptions authenticationOptions, IHttpClientFactory httpClientFactory, string session)
    {
        AuthenticationTokenResponseErrors result = null;

        if(!authenticationOptions.LogoutAfterTokenAcquisition.GetValueOrDefault())
        {
            return result;
        }
        // The URL is built before validation so the warning can include it; TrimEnd('/') keeps a
        // trailing slash on AuthServerUrl from doubling before "/admin".
        var sessionLogoutUrl = $"{authenticationOptions.AuthServerUrl.TrimEnd('/')}/admin/realms/{authenticationOptions.Realm}/sessions/{session}?isOffline=false";

        if (string.IsNullOrEmpty(session) || string.IsNullOrEmpty(authenticationOptions.AdminClientId) || string.IsNullOrEmpty(authenticationOptions.AdminClientSecret))
        {
            Log.Warning("Warning: {Method}: Logout of session {Session} (client {AdminClientId}) failed. URL: {Url}. Session, AdminClientId or AdminClientSecret not provided.", nameof(GetAuthTokenAsync), session, authenticationOptions.AdminClientId, sessionLogoutUrl);
            return result;
        }
        
        using var httpClient = httpClientFactory.CreateClient(authenticationOptions.HttpClientFactoryOptions?.HttpClientName ?? Options.DefaultName);

        HttpResponseMessage? httpResponse = null;
        try
        {
            var requestTokenContent = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
            {
                new(TokenServiceAuthenticationRequestMapping.GrantType, "client_credentials"),
                new(TokenServiceAuthenticationRequestMapping.ClientId, authenticationOptions.AdminClientId),
                new(TokenServiceAuthenticationRequestMapping.ClientSecret, authenticationOptions.AdminClientSecret)
            });

            // The admin token comes from a client-credentials grant at the same TokenEndpoint used
            // for the user login.
            var tokenHttpResponse = await httpClient.PostAsync(authenticationOptions.TokenEndpoint, requestTokenContent).ConfigureAwait(false);

            tokenHttpResponse.EnsureSuccessStatusCode();

            var tokenResponseContent = await tokenHttpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

            var tokenResponse = JsonConvert.DeserializeObject<AuthenticationTokenResponseModel>(tokenResponseContent);

            // The Bearer header goes onto this call's own HttpClient, which is disposed when the
            // method ends, so it does not reach later clients.
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + tokenResponse.AccessToken);

            httpResponse = await httpClient.DeleteAsync(sessionLogoutUrl).ConfigureAwait(false);

            httpResponse.EnsureSuccessStatusCode();

            var httpResponseContent = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

            Log.Information("Basic authentication session {Session} logged out successfully via admin client.", session);
        }
        catch (Exception httpException)
        {
            result ??= new AuthenticationTokenResponseErrors();
            result.AuthenticationTokenLogoutError = AuthenticationTokenError.RequestFailed;
            Log.Error("Error in {Method} ({Status}): Logout of basic authentication session {Session} failed. URL: {Url}. Message: {Message}.\n{StackTrace}", nameof(GetAuthTokenAsync), httpResponse?.StatusCode, session, sessionLogoutUrl, httpException.Message, httpException.StackTrace);
            if (httpException.InnerException != null)
            {
                Log.Error("Inner exception: {Message}.\n{StackTrace}", httpException.InnerException.Message, httpException.InnerException.StackTrace);
            }
        }

        return result;
    }

    public FormUrlEncodedContent GetTokenRequestBody(AuthenticationTokenRequestModel authenticationTokenRequestModel)
    {
        // The keys come from TokenServiceAuthenticationRequestMapping, not from the model's
        // JsonProperty names.
        return new FormUrlEncodedContent(new List<KeyValuePair<string, string>>()
        {
            new(TokenServiceAuthenticationRequestMapping.GrantType, authenticationTokenRequestModel.GrantType),
            new(TokenServiceAuthenticationRequestMapping.ClientId, authenticationTokenRequestModel.ClientId),
            new(TokenServiceAuthenticationRequestMapping.ClientSecret, authenticationTokenRequestModel.ClientSecret),
            new(TokenServiceAuthenticationRequestMapping.Username, authenticationTokenRequestModel.Username),
            new(TokenServiceAuthenticationRequestMapping.Password, authenticationTokenRequestModel.Password)
        });
    }
}
