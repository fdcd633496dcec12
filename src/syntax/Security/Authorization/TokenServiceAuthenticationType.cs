/*
 * Names how authentication with a token service is done; None is the zero default, OAuth2 the only
 * other choice.
 */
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
