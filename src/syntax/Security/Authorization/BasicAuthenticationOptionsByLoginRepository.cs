/*
 * Extends basic authentication settings with a string-to-string login dictionary and a sync flag.
 */
namespace syntax.Security.Authorization
{
    using System;
    using System.Collections.Generic;

    public class BasicAuthenticationOptionsByLoginRepository : BasicAuthenticationOptions
    {
        /// <summary>
        /// Stays null until a caller assigns a dictionary.
        /// </summary>
        public IDictionary<string,string> LoginRepository { get; set; }
        public Boolean SyncLoginRepositoryToAuthenticationUsers { get; set; }
    }
}
