// Stand-in for the Windows Azure Pack portal framework's AuthenticationHelper (Microsoft.WindowsAzure.Management):
// the bearer token of the signed-in portal user, which the extensions hand on to the WAP APIs. The portal's sign-in is
// not rebuilt: the token the WAP sign-in site issued comes with each request to the portal site, in its Authorization
// header ("Bearer <token>").
using System;
using System.Web;

namespace Microsoft.WindowsAzure.Management
{
    public static class AuthenticationHelper
    {
        private const string BearerScheme = "Bearer ";

        /// <summary>The bearer token of the user of the current portal request, or null when there is none.</summary>
        public static string GetPrincipalBearerToken()
        {
            HttpContext context = HttpContext.Current;
            string header = context == null ? null : context.Request.Headers["Authorization"];
            if (header == null || !header.StartsWith(BearerScheme, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return header.Substring(BearerScheme.Length).Trim();
        }
    }
}
