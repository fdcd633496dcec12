/*
 * Lists the ways basic-authentication credentials can be checked: against a login repository or
 * through a token service. None comes first, so it is the zero value and the default.
 */
namespace syntax.Security.Authorization
{
    public enum BasicAuthenticationCheckType
    {
        None,
        ByLoginRepository,
        ByTokenService
    }
}
