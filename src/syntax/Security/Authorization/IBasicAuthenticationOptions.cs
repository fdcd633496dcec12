/*
 * Marks basic-authentication settings; it declares no members.
 */
namespace syntax.Security.Authorization
{
    public interface IBasicAuthenticationOptions
    {
    }
}
