/*
 * Marks the handler that attaches an acquired token; it declares no members.
 */
namespace syntax.Security.Authorization
{
    public interface ITokenAcquisitionHandler
    {
    }
}
