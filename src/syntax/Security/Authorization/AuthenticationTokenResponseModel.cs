/*
 * Token endpoint reply, deserialized by snake_case JSON names, which also carries the inherited
 * error codes.
 */
using Newtonsoft.Json;

namespace syntax.Security.Authorization;

public class AuthenticationTokenResponseModel : AuthenticationTokenResponseErrors
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    /// <summary>
    /// IsValidUserAsync treats a value above zero as a successful login; a missing field stays 0.
    /// </summary>
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonProperty("refresh_expires_in")]
    public int RefreshExpiresIn { get; set; }

    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }

    [JsonProperty("token_type")]
    public string TokenType { get; set; }

    [JsonProperty("session_state")]
    public string SessionState { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }
}
