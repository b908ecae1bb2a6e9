/*
 * Builds a usage summary for one subscription. GetUsageSummaryBySubscriptionId rejects ids that do
 * not parse as a GUID. GetUsage then gathers four counts in a fixed order: endpoint groups,
 * endpoints, bridge domains and VRFs. Each count is fetched when the summary is built, either from
 * PoliciesController or from a new ACITenantApiController. All four entries carry Limit -1, and
 * the summary is marked as retrieved successfully whenever the counts return without throwing.
 */
using Calranex.ACI.WAP.Contracts.DataContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;

namespace Calranex.ACI.WAP.Api.Controllers
{
    public class UsageSummaryController : ApiController
    {
        [HttpGet]
        public ServiceUsageSummary GetUsageSummaryBySubscriptionId(string subscriptionId)
        {
            Guid subId;

            // Parsing only gates the request. The string as given, not the parsed Guid, is passed
            // to the count queries.
            bool parsed = Guid.TryParse(subscriptionId, out subId);

            if (!parsed)
            {
                throw new System.Net.WebException(string.Format("Invalid subscription format, please try again later."));
            }
            
            return new ServiceUsageSummary()
            {
                ServiceName = "ACI",
                ServiceDisplayName = "ACI",
                RetrievedSuccessfully = true,
                Usages = GetUsage(subscriptionId),
            };
        }

        private long CountEndPointGroups(string subscriptionId)
        {
            // Convert.ToInt64 widens the list's int Count to the long that Usage.CurrentValue
            // takes.
            return Convert.ToInt64(PoliciesController.ListEndPointGroups(subscriptionId).Count);
        }

        private long CountBridgeDomains(string subscriptionId)
        {
            // Each count builds its own ACITenantApiController, so the three tenant queries share
            // no instance.
            ACITenantApiController API = new ACITenantApiController();
            return Convert.ToInt64(API.ListAllBDs(subscriptionId, null).Count);
        }

        private long CountVRFs(string subscriptionId)
        {
            ACITenantApiController API = new ACITenantApiController();
            return Convert.ToInt64(API.ListTenantCtxes(subscriptionId, null).Count);
        }

        private long CountEndPoints(string subscriptionId)
        {
            ACITenantApiController API = new ACITenantApiController();
            return Convert.ToInt64(API.ListEndpoints(subscriptionId).Count);
        }

        private List<Usage> GetUsage(string subscriptionId)
        {
            List<Usage> usages = new List<Usage>();

            Usage usage = new Usage();
            usage.DisplayName = "Number of VM Networks";
            usage.UnitDisplayName = "VM Network";
            usage.GroupDisplayName = "VM Network Count";
            // Every entry built in this method uses the same Limit value of -1.
            usage.Limit = -1;
            // The count runs while the entry is built, so each GetUsage call queries its sources
            // again rather than using cached values.
            usage.CurrentValue = CountEndPointGroups(subscriptionId);
            usages.Add(usage);

            usage = new Usage();
            usage.DisplayName = "Number of Endpoints";
            usage.UnitDisplayName = "Endpoint";
            usage.GroupDisplayName = "Endpoint Count";
            usage.Limit = -1;
            usage.CurrentValue = CountEndPoints(subscriptionId);
            usages.Add(usage);

            usage = new Usage();
            usage.DisplayName = "Number of Bridge Domains";
            usage.UnitDisplayName = "Bridge Domain";
            usage.GroupDisplayName = "Bridge Domain Count";
            usage.Limit = -1;
            usage.CurrentValue = CountBridgeDomains(subscriptionId);
            usages.Add(usage);

            usage = new Usage();
            usage.DisplayName = "Number of VRFs";
            usage.UnitDisplayName = "VRF";
            usage.GroupDisplayName = "VRF Count";
            usage.Limit = -1;
            usage.CurrentValue = CountVRFs(subscriptionId);
            usages.Add(usage);

            // Entries are returned in the order they were added: VM networks, endpoints, bridge
            // domains, then VRFs.
            return usages;
        }
    }
}
