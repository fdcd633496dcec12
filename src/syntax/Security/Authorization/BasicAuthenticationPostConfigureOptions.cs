/*
 * Rejects incomplete basic-authentication settings when each named options instance is built,
 * after all configure actions have run. It throws InvalidOperationException on the first missing
 * value, so at most one problem is reported per failure.
 */
using Microsoft.Extensions.Options;

namespace syntax.Security.Authorization;

/// <summary>
///     Just making sure that options have been set.
///     <remarks>
///         You need to validate yourself, that values are set accordingly. This is not yet a build-in functionality.
///     </remarks>
/// </summary>
public class BasicAuthenticationPostConfigureOptions : IPostConfigureOptions<BasicAuthenticationOptions>
{
    public void PostConfigure(string name, BasicAuthenticationOptions options)
    {
        // None is rejected before anything else. Realm is then required whatever the check
        // type.
        if (options.CheckType == BasicAuthenticationCheckType.None) throw new InvalidOperationException($"{nameof(options.CheckType)} must be provided in options");

        if (string.IsNullOrEmpty(options.Realm)) throw new InvalidOperationException($"{nameof(options.Realm)} must be provided in options");

        // Any check type other than the two listed passes with no further checks.
        switch (options.CheckType)
        {
            case BasicAuthenticationCheckType.ByLoginRepository:
            {
                if (options.LoginRepository == null) throw new InvalidOperationException($"{nameof(options.LoginRepository)} must be provided in options");
                break;
            }
            case BasicAuthenticationCheckType.ByTokenService:
            {
                // Only the object, AuthServerUrl and ClientId are required here; every other
                // token-service setting may stay null.
                if (options.TokenAuthenticationOptions == null) throw new InvalidOperationException($"{nameof(options.TokenAuthenticationOptions)} must be provided in options");

                if (string.IsNullOrEmpty(options.TokenAuthenticationOptions.AuthServerUrl)) throw new InvalidOperationException($"{nameof(options.TokenAuthenticationOptions.AuthServerUrl)} must be provided in options");

                if (string.IsNullOrEmpty(options.TokenAuthenticationOptions.ClientId)) throw new InvalidOperationException($"{nameof(options.TokenAuthenticationOptions.ClientId)} must be provided in options");

                break;
            }
        }
    }
}
