/*
 * Reports the outcome of a token request; None, the zero value, means no error, the others name a
 * failure.
 */
namespace syntax.Security.Authorization
{
    ///<summary>
    ///The error of an authentication token request.
    ///</summary>
    public enum AuthenticationTokenError
    {
        None,
        RequestFailed,
        TooManyClients
    }
}
