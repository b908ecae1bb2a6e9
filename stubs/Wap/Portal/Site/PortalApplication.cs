// Stand-in for the Windows Azure Pack admin and tenant portal sites: the HttpApplication that loads the portal
// extensions' controllers (the ACIAdmin and ACITenant controllers in bin/) under the portal's URL pattern
// /<extension controller>/<action>, to which the portal's scripts POST their JSON.
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace WapPortalSite
{
    public class PortalApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Extensions", "{controller}/{action}");
        }
    }
}
