using System.Web.Http;

namespace Calranex.ACI.WAP.Api
{
    /// <summary>
    /// Routes of the resource provider. WAP forwards admin calls services/ACI/{path} to admin/{path},
    /// tenant calls {subscriptionId}/services/ACI/{path} to subscriptions/{subscriptionId}/{path},
    /// and sends its own notifications to admin/... and usage queries to usage.
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// Routes are tried in registration order and the first match wins, so specific templates
        /// must stay above the generic ones they overlap.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            // Admin and notification endpoint (these come before admin/{action})
            config.Routes.MapHttpRoute("AdminSettings", "admin/settings", new { controller = "AdminSettings" });
            config.Routes.MapHttpRoute("Quota", "admin/quota", new { controller = "Quota" });
            config.Routes.MapHttpRoute("DefaultQuota", "admin/defaultquota", new { controller = "Quota" });
            config.Routes.MapHttpRoute("UsageSummary", "admin/subscriptions/{subscriptionId}/usagesummary", new { controller = "UsageSummary" });
            // The action is chosen by the verb: POST adds, PUT updates, DELETE deletes a subscription
            config.Routes.MapHttpRoute("Subscriptions", "admin/subscriptions/{subscriptionId}",
                new { controller = "Subscriptions", subscriptionId = RouteParameter.Optional });
            // Fixing the action lets the third segment bind to objectType.
            config.Routes.MapHttpRoute("AdminObjectsByType", "admin/GetACIObjectsByType/{objectType}",
                new { controller = "ACIAdminApi", action = "GetACIObjectsByType" });
            // Any other two-segment admin URL names an ACIAdminApi method. Because its id is
            // optional, admin/subscriptions is also two segments, so the Subscriptions route must
            // stay above this one.
            config.Routes.MapHttpRoute("AdminActions", "admin/{action}", new { controller = "ACIAdminApi" });

            // Usage endpoint
            config.Routes.MapHttpRoute("Usage", "usage", new { controller = "Usage" });

            // Tenant endpoint
            config.Routes.MapHttpRoute("TenantEpg", "subscriptions/{subscriptionId}/{action}/{tenant}/{app}/{epg}/{planId}/{servicesMode}",
                new { controller = "ACITenantApi", planId = RouteParameter.Optional, servicesMode = RouteParameter.Optional });
            // Constraints are regular expressions matched against the whole action name, ignoring
            // case. These three-segment routes differ only in the parameter name the last segment
            // binds to, and the constraint decides which route applies.
            config.Routes.MapHttpRoute("TenantSharedService", "subscriptions/{subscriptionId}/{action}/{srvcName}",
                new { controller = "ACITenantApi" }, new { action = "GetConsumersForSharedServices|GetAclsForSharedServices" });
            // a VRF DN travels with its '/' replaced (Utils.DecodeDn)
            config.Routes.MapHttpRoute("TenantVrf", "subscriptions/{subscriptionId}/{action}/{vrfDn}",
                new { controller = "ACITenantApi" }, new { action = "GrantPublicIPAddress|RevokePublicIPAddress|ListPublicIPAddresses" });
            config.Routes.MapHttpRoute("TenantTarget", "subscriptions/{subscriptionId}/{action}/{target}",
                new { controller = "ACITenantApi" }, new { action = "ListBDSubnets" });
            // This route has no constraint, so any other three-segment tenant action binds its
            // last segment as planId. It must stay below the constrained routes.
            config.Routes.MapHttpRoute("TenantPlan", "subscriptions/{subscriptionId}/{action}/{planId}", new { controller = "ACITenantApi" });
            config.Routes.MapHttpRoute("TenantActions", "subscriptions/{subscriptionId}/{action}", new { controller = "ACITenantApi" });
        }
    }
}
