/*
 * Holds two error codes, for acquisition and for logout, both None until set; the logout method
 * returns this type on its own.
 */
using Newtonsoft.Json;

namespace syntax.Security.Authorization;

public class AuthenticationTokenResponseErrors
{
    public AuthenticationTokenError AuthenticationTokenAcquisitionError { get; set; } = AuthenticationTokenError.None;
    public AuthenticationTokenError AuthenticationTokenLogoutError { get; set; } = AuthenticationTokenError.None;
}
