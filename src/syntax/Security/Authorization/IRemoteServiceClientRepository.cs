/*
 * Exposes the two lookups keyed by interface, service and scope: one of client objects, one of
 * client ids.
 */
using System.Collections.Generic;

namespace syntax.Security.Authorization
    {
    public interface IRemoteServiceClientRepository
    {
        Dictionary<string, Dictionary<string, Dictionary<string, List<RemoteServiceClient>>>> ConfigurationRepository { get; }
        Dictionary<string, Dictionary<string, Dictionary<string, List<string>>>> Repository { get; }
    }
}
