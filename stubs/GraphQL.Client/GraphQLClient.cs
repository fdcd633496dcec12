/*
 * Stand-in for GraphQL.Client and GraphQL.Client.Serializer.Newtonsoft, which NuGet here does not
 * serve; only the members that the library calls. A request is POSTed as {"query", "variables"}
 * JSON to the endpoint, and the body's "data" is read with Newtonsoft, so callers can walk it
 * through dynamic member access.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GraphQL
{
    public class GraphQLRequest
    {
        public string Query { get; set; }
        public object Variables { get; set; }
    }

    public class GraphQLResponse<T>
    {
        public T Data { get; set; }
    }
}

namespace GraphQL.Client.Serializer.Newtonsoft
{
    public class NewtonsoftJsonSerializer
    {
        public string SerializeRequest(GraphQLRequest request) =>
            JsonConvert.SerializeObject(new { query = request.Query, variables = request.Variables });

        public GraphQLResponse<T> DeserializeResponse<T>(string body) =>
            new GraphQLResponse<T> { Data = JObject.Parse(body)["data"] is JToken data ? data.ToObject<T>() : default };
    }
}

namespace GraphQL.Client.Http
{
    using GraphQL.Client.Serializer.Newtonsoft;

    public class GraphQLHttpClient : IDisposable
    {
        private readonly Uri Endpoint;
        private readonly NewtonsoftJsonSerializer Serializer;
        private readonly HttpClient HttpClient = new HttpClient();

        public GraphQLHttpClient(string endPoint, NewtonsoftJsonSerializer serializer) : this(new Uri(endPoint), serializer) { }

        public GraphQLHttpClient(Uri endPoint, NewtonsoftJsonSerializer serializer)
        {
            Endpoint = endPoint;
            Serializer = serializer;
        }

        public async Task<GraphQLResponse<T>> SendMutationAsync<T>(GraphQLRequest request)
        {
            var content = new StringContent(Serializer.SerializeRequest(request), Encoding.UTF8, "application/json");
            var response = await HttpClient.PostAsync(Endpoint, content);
            response.EnsureSuccessStatusCode();
            return Serializer.DeserializeResponse<T>(await response.Content.ReadAsStringAsync());
        }

        public void Dispose() => HttpClient.Dispose();
    }
}
