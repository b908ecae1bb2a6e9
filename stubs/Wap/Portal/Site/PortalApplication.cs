// Stand-in for the Windows Azure Pack admin and tenant portal sites: the HttpApplication that loads the portal
// extensions' controllers (the ACIAdmin and ACITenant controllers in bin/) under the portal's URL pattern
// /<extension controller>/<action>, to which the portal's scripts POST their JSON. The portal's sign-in is not rebuilt:
// the token that the WAP sign-in site issued comes with each request ("Authorization: Bearer <token>") and becomes the
// bootstrap token of the request's user, where the portal framework's AuthenticationHelper finds it.
using System.Security.Claims;
using System.Threading;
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

        protected void Application_AuthenticateRequest()
        {
            string header = this.Request.Headers["Authorization"];
            // The token is taken as it comes, with no check of signature or expiry. The portal's
            // sign-in validates the token that the sign-in site issued.
            if (header != null && header.StartsWith("Bearer "))
            {
                var identity = new ClaimsIdentity("Bearer") { BootstrapContext = header.Substring(7).Trim() };
                this.Context.User = Thread.CurrentPrincipal = new ClaimsPrincipal(identity);
            }
        }

        protected void Application_PreRequestHandlerExecute()
        {
            // The portal runs its async actions as ASP.NET does under IIS: each continuation with the request's HttpContext.
            SynchronizationContext.SetSynchronizationContext(new RequestSynchronizationContext(this.Context));
        }

        protected void Application_EndRequest()
        {
            SynchronizationContext.SetSynchronizationContext(null);
        }
    }

    /// <summary>
    /// What ASP.NET's own synchronization context does and Mono's System.Web lacks: continuations of a request's
    /// async work run one at a time with HttpContext.Current set to that request.
    /// </summary>
    public class RequestSynchronizationContext : SynchronizationContext
    {
        private readonly HttpContext context;
        private readonly object gate = new object();

        public RequestSynchronizationContext(HttpContext context)
        {
            this.context = context;
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        public override void Post(SendOrPostCallback callback, object state)
        {
            ThreadPool.QueueUserWorkItem(_ => this.Send(callback, state));
        }

        public override void Send(SendOrPostCallback callback, object state)
        {
            lock (this.gate)
            {
                HttpContext previousContext = HttpContext.Current;
                SynchronizationContext previous = SynchronizationContext.Current;
                HttpContext.Current = this.context;
                SynchronizationContext.SetSynchronizationContext(this);
                try
                {
                    callback(state);
                }
                finally
                {
                    HttpContext.Current = previousContext;
                    SynchronizationContext.SetSynchronizationContext(previous);
                }
            }
        }
    }
}
