/*
 * Marks the handler that sends Basic credentials; it declares no members.
 */
namespace syntax.Security.Authorization
{
    public interface IBasicAuthHandler
    {
    }
}
