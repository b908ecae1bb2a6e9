/*
 * Serves generated usage records. GetUsageData first checks lastId and batchSize, then picks a
 * subscription id. It returns zero to nine records whose event ids come from a static counter
 * shared across requests.
 */
namespace Calranex.ACI.WAP.Api.Controllers
{
    using Calranex.ACI.WAP.Contracts.DataContracts;
    using System;
    using System.Collections.Generic;
    using System.Web.Http;
    using System.Web.Script.Serialization;

    public class UsageController : ApiController
    {
        /// <summary>
        /// Static, so numbering continues across requests and controller instances for the life of
        /// the app domain.
        /// </summary>
        private static int EventId;

        [HttpGet]
        public IEnumerable<UsageRecord> GetUsageData(string lastId = null, int batchSize = 0)
        {
            List<UsageRecord> records = new List<UsageRecord>();

            int lastRecordId;
            if (string.IsNullOrWhiteSpace(lastId))
            {
                lastRecordId = 0;
            }
            else if (!int.TryParse(lastId, out lastRecordId))
            {
                throw new System.Net.WebException(string.Format("Invalid record id provided, please try again later."));
            }

            if (batchSize < 0)
            {
                throw new System.Net.WebException(string.Format("Invalid usage query, please try again later."));
            }
            else if (batchSize == 0)
            {
                // A batch size of zero, the default, returns an empty list before any subscription
                // lookup or record creation.
                return records;
            }

            string subcriptionId = string.Empty;
            // The first subscription held by SubscriptionsController is used when any exist.
            // Otherwise a new GUID is made on each call, so records from separate calls carry
            // different ids.
            if (SubscriptionsController.subscriptions != null && SubscriptionsController.subscriptions.Count > 0)
            {
                subcriptionId = SubscriptionsController.subscriptions[0].SubscriptionId;
            }
            else
            {
                subcriptionId = Guid.NewGuid().ToString();
            }

            Random r = new Random();
            // Next(10) yields 0 through 9, so a positive batchSize can still give an empty result.
            // For example, batchSize 50 may return 3 records.
            int count = r.Next(10);
            for (int i = 0; i < count; i++)
            {
                // Each record covers the minute from ten to nine minutes before the current local
                // time, and all records share the same three resource entries.
                records.Add(new UsageRecord
                {
                    EventId = EventId++,
                    StartTime = DateTime.Now.Subtract(TimeSpan.FromMinutes(10)),
                    EndTime = DateTime.Now.Subtract(TimeSpan.FromMinutes(9)),
                    SubscriptionId = subcriptionId,
                    ServiceType = "ACI Tenant Data Set",
                    Properties = null,
                    Resources = new Dictionary<string, string>() { { "QuotaPropertyName1", "QuotaPropertyValue1" }, { "QuotaPropertyName2", "QuotaPropertyValue2" }, { "QuotaPropertyName3", "QuotaPropertyValue3" } },
                });
            }

            return records;
        }
    }
}
