/*
 * Holds the five fields of a password-grant token request; GetTokenRequestBody sends them as form
 * fields, so the JSON names apply only to Newtonsoft serialization.
 */
using Newtonsoft.Json;

namespace syntax.Security.Authorization;

public class AuthenticationTokenRequestModel
{
    [JsonProperty("grant_type")]
    public string GrantType { get; set; }

    [JsonProperty("client_id")]
    public string ClientId { get; set; }

    [JsonProperty("username")]
    public string Username { get; set; }

    [JsonProperty("password")]
    public string Password { get; set; }

    [JsonProperty("client_secret")]
    public string ClientSecret { get; set; }
}
