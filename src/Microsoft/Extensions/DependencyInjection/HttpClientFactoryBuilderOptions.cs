/*
 * Mutable settings holder with one nullable string property, which stays null until assigned.
 */
namespace Microsoft.Extensions.DependencyInjection
{
    public class HttpClientFactoryBuilderOptions
    {
        /// <summary>
        /// The named HttpClient to be used by GraphQLClient for Auth service calls.
        /// </summary>
        public string? HttpClientName { get; set; }
    }
}
