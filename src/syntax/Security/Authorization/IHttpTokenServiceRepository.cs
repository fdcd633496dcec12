namespace syntax.Security.Authorization
    {
    /// <summary>
    /// A repository of token service clients indexed by token service id (which is a guid but take a name)
    /// <see cref="HttpTokenServiceRepository"/>
    /// </summary>
    public interface IHttpTokenServiceRepository
    {
        /// <summary>
        /// Get the token service registered for the id
        /// </summary>
        HttpTokenService TryGet(string id);
    }
}
