/*
 * Declares the token contract that adds lazy acquisition and explicit renewal, returning the
 * refresh time, to IStaticTokenService.
 */
using System;
using System.Threading.Tasks;

namespace syntax.Security.Authorization
{
		public interface IRefreshingTokenService : IStaticTokenService
		{
			Task<AuthToken> ReadOrAcquireTokenAsync(string userName = null, string password = null);
			Task<DateTime> RefreshTokenAsync(string userName = null, string password = null);
		}
}
