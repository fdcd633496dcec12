/*
 * Builds a lookup of HttpTokenService instances from bound configuration, one per configured Id,
 * so callers can fetch a token service by Id and reuse the tokens it caches.
 * HttpTokenServiceRepositoryConfiguration is the shape bound from the HttpTokenServiceRepository
 * section. Its Services list feeds the constructor, and after construction the map is only read
 * through TryGet.
 */
using System.Linq;
using System.Collections.Generic;

namespace syntax.Security.Authorization {
    /// <summary>
    /// A repository of configurations for acquiring a token via http from a token service.
    /// </summary>
    public class HttpTokenServiceRepositoryConfiguration {
        /// <summary>
        /// Key under which this configuration type should be registered in the configuration
        /// system.
        /// </summary>
        public static readonly string ConfigurationSection = "HttpTokenServiceRepository";

        /// <summary>
        /// List of configurations of token services.
        /// </summary>
        public List<HttpTokenServiceConfiguration> Services { get; set; }
    }

    /// <summary>
    /// A repository of IHttpTokenService instances.
    /// </summary>
    public class HttpTokenServiceRepository : IHttpTokenServiceRepository {
        /// <summary>
        /// Maps a unique Id (service name) to an entry in a local repository.
        /// </summary>
        private Dictionary<string, HttpTokenService> Repository {
            // Get-only, so the dictionary instance is fixed once the parameterless constructor
            // creates it; entries are added only during construction.
            get;
        }

        /// <summary>
        /// Initialises a <see cref="HttpTokenServiceRepository"/> instance with default values.
        /// </summary>
        public HttpTokenServiceRepository() {
            Repository = new Dictionary<string, HttpTokenService>();
        }

        /// <summary>
        /// Initialises a <see cref="HttpTokenServiceRepository"/> instance with the specified list
        /// of token service configurations as new <see cref="HttpTokenService"/> instances.
        /// </summary>
        public HttpTokenServiceRepository(HttpTokenServiceRepositoryConfiguration config) : this() {
            // A null configuration, a null Services list or an empty one all leave the repository
            // empty rather than failing.
            if (config != null && (config.Services != null) && config.Services.Any()) {
                foreach (var c in config.Services) {
                    // TryAdd keeps the first service for a repeated Id and skips later ones
                    // without error; a null Id makes the dictionary throw ArgumentNullException.
                    Repository.TryAdd(c.Id, new HttpTokenService(c));
                }
            }
        }

        /// <summary>
        /// Attempts to locate an entry in
        /// the repository using the specified Id.
        /// </summary>
        public HttpTokenService TryGet(string id) {
            // An unknown Id yields null instead of throwing, while a null Id throws
            // ArgumentNullException; keys are matched with the dictionary's default case-sensitive
            // string comparison.
            Repository.TryGetValue(id, out var client);
            return client;
        }
    }
}
