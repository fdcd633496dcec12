/*
 * Picks the client used to call the token service; TokenAcquisitionHandler maps a service's None
 * to HttpClient.
 */
namespace syntax.Security.Authorization {
    /// <summary>
    /// Determine how will the TokenAcquisitionHandler will authenticate with the token service
    /// </summary>
    public enum TokenServiceClientType {
        None,
        HttpClient,
        GraphQlClient
    }
}
