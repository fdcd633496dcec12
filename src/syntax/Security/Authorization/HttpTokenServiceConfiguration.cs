namespace syntax.Security.Authorization {
    /// <summary>
    /// Configuration of a service that can provide a token. 
    /// </summary>
    public class HttpTokenServiceConfiguration {
        /// <summary>
        /// Identifier reference to an existing entity.
        /// </summary>
        public string IdRef { get; set; }

        /// <summary>
        /// Identifier for this instance.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Name of token service.
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Type of token service.
        /// </summary>
        public TokenServiceAuthenticationType ServiceType { get; set; }

        /// <summary>
        /// Version of token service.
        /// </summary>
        public string ServiceVersion { get; set; }

        /// <summary>
        /// Url for endpoint of this token service.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// User name to use for authentication with this token service.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Password to use for authentication with this token service.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// HTTP query (GET) or body (POST) for authentication with this token service.
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Token locator. A sequence of property traversals that describes the location of the 
        /// token in the Json serialization of the http response. For example: "$.authenticate.token". 
        /// </summary>
        public string TokenLocator { get; set; }

        /// <summary>
        /// Type of client that can be used to acquire a token from the token service.
        /// </summary>
        public TokenServiceClientType ClientType { get; set; }

        /// <summary>
        /// Default: Url for endpoint of this token service.
        /// </summary>
        public string DefaultUrl { get; set; }

        /// <summary>
        /// Default: user name to use for authentication with this token service.
        /// </summary>
        public string DefaultUserName { get; set; }

        /// <summary>
        /// Default: Password to use for authentication with this token service.
        /// </summary>
        public string DefaultPassword { get; set; }

        /// <summary>
        /// Default: HTTP query (GET) or body (POST) for authentication with this token service.
        /// </summary>
        public string DefaultQuery { get; set; }

        /// <summary>
        /// Default: token locator. A sequence of property traversals that describes the location of the 
        /// token in the Json serialization of the http response. For example: "$.authenticate.token".
        /// </summary>
        public string DefaultTokenLocator { get; set; }
    }
}
