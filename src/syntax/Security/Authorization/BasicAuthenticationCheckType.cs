/*
 * Lists the ways basic-authentication credentials can be checked: against a login repository or
 * through a token service. None comes first, so it is the zero value and the default.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Security.Principal;
using System.Security.Claims;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using System.Net.Http.Json;
using Newtonsoft.Json.Serialization;
using System.Text.Json;
using syntax.Security.Helpers;

namespace syntax.Security.Authorization
{
    public enum BasicAuthenticationCheckType
    {
        None,
        ByLoginRepository,
        ByTokenService
    }
}
