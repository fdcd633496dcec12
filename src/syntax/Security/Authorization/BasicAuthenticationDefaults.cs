/*
 * Holds the scheme name used for basic authentication as one shared constant.
 */
namespace syntax.Security.Authorization
{
    public static class BasicAuthenticationDefaults
    {
        ///<summary>
        ///The authentication scheme.
        ///</summary>
        public const string AuthenticationScheme = "Basic";
    }
}
