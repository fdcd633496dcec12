/*
 * Declares the asynchronous check of a name and password against a caller-supplied login table.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace syntax.Security.Authorization
{
	public interface IBasicAuthenticationService
	{
		Task<bool> IsValidUserAsync(string user, string password, IDictionary<string, string> loginRepository);
	}
}
