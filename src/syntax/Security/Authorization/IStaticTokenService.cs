/*
 * Contract for reading a fixed token that needs no acquisition step.
 */
namespace syntax.Security.Authorization
    {
    public interface IStaticTokenService
    {
        AuthToken ReadToken();
    }
}
