// Stand-in for the Windows Azure Pack portal framework's AuthenticationHelper (Microsoft.WindowsAzure.Management):
// the bearer token of the signed-in portal user, which the extensions hand on to the WAP APIs. As in the portal, it is
// the bootstrap token of the user's claims identity, which the portal's sign-in puts on the request's principal.
using System.Linq;
using System.Security.Claims;
using System.Threading;

namespace Microsoft.WindowsAzure.Management
{
    public static class AuthenticationHelper
    {
        /// <summary>The bearer token of the signed-in user of the current portal request, or null when there is none.</summary>
        public static string GetPrincipalBearerToken()
        {
            var principal = Thread.CurrentPrincipal as ClaimsPrincipal;
            ClaimsIdentity identity = principal == null ? null : principal.Identities.FirstOrDefault();
            return identity == null ? null : identity.BootstrapContext as string;
        }
    }
}
