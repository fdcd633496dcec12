/*
 * Keeps a bearer access token fetched by a sign-in mutation sent to a query endpoint.
 * ReadOrAcquireTokenAsync calls RefreshTokenAsync only while the token is empty. RefreshTokenAsync
 * picks the transport from ClientType, stores the result in the shared Token field and stamps
 * LastRefreshed. Credentials passed to a call are used when non-empty; otherwise the constructor
 * ones are sent.
 */
using System;
using System.Threading.Tasks;

namespace syntax.Security.Authorization
{
		public class RefreshingTokenService : IRefreshingTokenService
		{
			protected readonly string Scheme = "Bearer";
			protected string Token;
			/// <summary>
			/// Starts at construction time, so RefreshTokenAsync returns that value until a fetch
			/// succeeds.
			/// </summary>
			protected DateTime LastRefreshed = DateTime.UtcNow;
			protected readonly TokenServiceClientType ClientType;
			protected readonly string Url;
			protected readonly string Query;
			protected readonly string UserName;
			protected readonly string Password;

			/// <summary>
			/// Leaves the stored credentials null, so fetches send only what each call passes, or
			/// null if nothing is passed.
			/// </summary>
			public RefreshingTokenService(
				TokenServiceClientType clientType, 
				string url, string query) : this(clientType, url, query, null, null)
			{}

			public RefreshingTokenService(
				TokenServiceClientType clientType, 
				string url, string query, string userName, string password)
			{
				ClientType = clientType;
				Url = url;
				Query = query;
				UserName = userName;
				Password = password;
			}

			public AuthToken ReadToken()
			{
				// Never fetches; Token stays null until a refresh has succeeded.
				return new AuthToken { Scheme = this.Scheme, Token = this.Token};
			}

			public async Task<AuthToken> ReadOrAcquireTokenAsync(string userName = null, string password = null)
			{
				// Tests for an empty token rather than for an earlier refresh, because a failed
				// fetch leaves Token null and the next call tries again.
				if (string.IsNullOrEmpty(this.Token))
				{
						await this.RefreshTokenAsync(
							string.IsNullOrEmpty(userName) ? this.UserName : userName,
							string.IsNullOrEmpty(password) ? this.Password : password);
				}

				return new AuthToken { Scheme = this.Scheme, Token = this.Token};
			}

			public async Task<DateTime> RefreshTokenAsync(string userName = null, string password = null)
			{
				switch (ClientType)
				{
					case TokenServiceClientType.HttpClient: 
					// HttpClient and any unlisted value throw before Token or LastRefreshed
					// change.
					default:
						throw new NotImplementedException("RefreshingTokenService: Token acquisition via tokenService client type HttpClient not implemented.");
					case TokenServiceClientType.GraphQlClient:
						// Overwrites any earlier token, even with null when the fetch fails.
						Token = await AcquireTokenViaGraphQlQueryAsync(userName, password);
						break;
				}

				if (!string.IsNullOrEmpty(this.Token))
				{
						this.LastRefreshed = DateTime.UtcNow;
				}

				return this.LastRefreshed;
			}

			private async Task<string> AcquireTokenViaGraphQlQueryAsync(string userName = null, string password = null)
			{
				string token = null;
				try
				{
					using var graphQLClient = new GraphQL.Client.Http.GraphQLHttpClient(Url,new GraphQL.Client.Serializer.Newtonsoft.NewtonsoftJsonSerializer());
					var request = new GraphQL.GraphQLRequest
					{
						Query = Query,
						Variables = new
						{
							userName = string.IsNullOrEmpty(userName) ? this.UserName : userName,
							password = string.IsNullOrEmpty(password) ? this.Password: password
						}
					};

					var graphQLResponse = await graphQLClient.SendMutationAsync<dynamic>(request);
					// Reads data.getToken.tokenResult.payload.token through dynamic binding; a
					// missing member throws, and the empty catch turns that into a null token.
					token = Convert.ToString(graphQLResponse.Data.getToken.tokenResult.payload.token);
				}
				catch (Exception)
				{
				}

				return token;
			}
		}

}
