/*
 * Builds two parallel lookups from configuration, each keyed by an entry's interface, then
 * service, then scope: one holds client ids, the other the client objects. Before a client is
 * stored, a token service reference in its handler configuration is resolved against the shared
 * token service repository configuration. A copy of that shared entry takes the url, query,
 * credentials and locator that the client gives, and the client is pointed at the copy. The
 * configured constructor chains to the parameterless one so both dictionaries exist before any
 * entry is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using syntax.Security.Helpers;

namespace syntax.Security.Authorization
    {
    public class RemoteServiceClientRepository : IRemoteServiceClientRepository
    {
        /// <summary>
        /// Interface, then service, then scope, then the client objects in configuration order.
        /// </summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, List<RemoteServiceClient>>>> ConfigurationRepository { get; private set; }
        public Dictionary<string, Dictionary<string, Dictionary<string, List<string>>>> Repository { get; private set; }

        public RemoteServiceClientRepository()
        {
            Repository = new Dictionary<string, Dictionary<string, Dictionary<string, List<string>>>>();
            ConfigurationRepository = new Dictionary<string, Dictionary<string, Dictionary<string, List<RemoteServiceClient>>>>();
        }

        /// <summary>
        /// A null config or an empty client list leaves both lookups empty; without the token
        /// service repository configuration, clients keep their own token service settings.
        /// </summary>
        public RemoteServiceClientRepository(RemoteServiceClientRepositoryConfiguration config, HttpTokenServiceRepositoryConfiguration httpTokenServiceRepositoryConfiguration = null) : this()
        {
            if (config != null && config.Clients != null && config.Clients.Any())
            {
                foreach (var repoConfig in config.Clients)
                {
                    // Wraps the one client in a list only so the merge can run inside Select;
                    // FirstOrDefault hands back that same client.
                    var client = new List<RemoteServiceClient>(new[] { repoConfig.Client })
                        .Select(client =>
                        {
                            var clientTokenServiceConfiguration = client.MessageHandler?.TokenAcquisitionHandler?.HttpTokenServiceConfiguration;

                            // Merge client repository config with token service repository config
                            if (clientTokenServiceConfiguration != null && !string.IsNullOrEmpty(clientTokenServiceConfiguration.IdRef) && httpTokenServiceRepositoryConfiguration != null)
                            {
                                // Ids match case-insensitively, so an IdRef of "sts" finds an
                                // entry whose Id is "STS".
                                var mergedTokenServiceConfiguration = JsonConvert.DeserializeObject<HttpTokenServiceConfiguration>(JsonConvert.SerializeObject(httpTokenServiceRepositoryConfiguration.Services.FirstOrDefault(x => x.Id.Equals(clientTokenServiceConfiguration.IdRef, StringComparison.OrdinalIgnoreCase))));

                                if (mergedTokenServiceConfiguration != null)
                                {
                                    // The values the client gives overwrite the copy's, the others
                                    // keep the shared entry's; the shared entry and the other
                                    // clients that reference it stay as they were.
                                    mergedTokenServiceConfiguration.Url = clientTokenServiceConfiguration.Url.AsNullIfEmpty() ?? mergedTokenServiceConfiguration.Url;
                                    mergedTokenServiceConfiguration.Query = clientTokenServiceConfiguration.Query.AsNullIfEmpty() ?? mergedTokenServiceConfiguration.Query;
                                    mergedTokenServiceConfiguration.UserName = clientTokenServiceConfiguration.UserName.AsNullIfEmpty() ?? mergedTokenServiceConfiguration.UserName;
                                    mergedTokenServiceConfiguration.Password = clientTokenServiceConfiguration.Password.AsNullIfEmpty() ?? mergedTokenServiceConfiguration.Password;
                                    mergedTokenServiceConfiguration.TokenLocator = clientTokenServiceConfiguration.TokenLocator.AsNullIfEmpty() ?? mergedTokenServiceConfiguration.TokenLocator;
                                    client.MessageHandler.TokenAcquisitionHandler.HttpTokenServiceConfiguration = mergedTokenServiceConfiguration;
                                }
                            }

                            return client;
                        })
                        .FirstOrDefault();

                    // TryAdd keeps an existing inner level, so entries sharing interface, service
                    // and scope collect in one list; a repeated id is appended again.
                    Repository.TryAdd(repoConfig.Fm360Interface, new Dictionary<string, Dictionary<string, List<string>>>());
                    Repository[repoConfig.Fm360Interface].TryAdd(repoConfig.Fm360Service, new Dictionary<string, List<string>>());
                    Repository[repoConfig.Fm360Interface][repoConfig.Fm360Service].TryAdd(repoConfig.Fm360Scope, new List<string>());
                    Repository[repoConfig.Fm360Interface][repoConfig.Fm360Service][repoConfig.Fm360Scope].Add(client.Id);

                    ConfigurationRepository.TryAdd(repoConfig.Fm360Interface, new Dictionary<string, Dictionary<string, List<RemoteServiceClient>>>());
                    ConfigurationRepository[repoConfig.Fm360Interface].TryAdd(repoConfig.Fm360Service, new Dictionary<string, List<RemoteServiceClient>>());
                    ConfigurationRepository[repoConfig.Fm360Interface][repoConfig.Fm360Service].TryAdd(repoConfig.Fm360Scope, new List<RemoteServiceClient>());
                    ConfigurationRepository[repoConfig.Fm360Interface][repoConfig.Fm360Service][repoConfig.Fm360Scope].Add(client);
                }
            }
        }
    }

}
