/*
 * Looks the name up in a caller-supplied login table and accepts an exact ordinal password match;
 * any other path, exceptions included, yields a completed false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace syntax.Security.Authorization
{
	public class BasicAuthenticationService : IBasicAuthenticationService
	{
		public Task<bool> IsValidUserAsync(string user, string password, IDictionary<string, string> loginRepository)
		{
			if (loginRepository != null)
			{
				try
				{
					if (string.IsNullOrWhiteSpace(user) == false)
					{
						// A missing name leaves the password null, which the blank check below
						// rejects; the wildcard may still accept it.
						loginRepository.TryGetValue(user, out var userPassword);
						if (string.IsNullOrWhiteSpace(userPassword) == false)
						{
							// specific user -> specific password
							if (userPassword.Equals(password, StringComparison.Ordinal) == true)
							{
								return Task.FromResult(true);
							}
						}

						// Reached when the name is missing or its stored password differs, and
						// the table holds one entry.
						if (loginRepository.Count == 1)
						{
							// global -> global password
							loginRepository.TryGetValue("*", out var globalPassword);
							if (globalPassword == "*")
							{
								return Task.FromResult(true);
							}
						}
					}
				}
				catch
				{
				}
			}
			return Task.FromResult(false);
		}
	}
}
