/*
 * Names how authentication with a token service is done; None is the zero default, OAuth2 the only
 * other choice.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace syntax.Security.Authorization
{
    ///<summary>
    ///The authentication type enum used by the <see cref="BasicAuthenticationCheck"/>.
    ///</summary>
    public enum TokenServiceAuthenticationType
    {
        None,
        OAuth2
    }
}
