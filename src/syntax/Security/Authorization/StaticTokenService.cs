/*
 * Returns a fixed token given at construction, always with the Bearer scheme; each ReadToken call
 * builds a new AuthToken from the same stored values, with no expiry or refresh.
 */
namespace syntax.Security.Authorization
    {
    /// <summary>
    /// Promote the exiting token and fill it in
    /// Expected that the token is valide fof the protected apis 
    /// </summary>
    public class StaticTokenService : IStaticTokenService
    {
        private readonly string Scheme = "Bearer";
        private string Token;

        public StaticTokenService(string token)
        {
            Token = token;
        }

        public AuthToken ReadToken()
        {
            return new AuthToken
            {
                Scheme = this.Scheme,
                Token = this.Token,
            };
        }

    }
}
