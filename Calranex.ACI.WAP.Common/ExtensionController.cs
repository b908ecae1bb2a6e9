using System;
using System.Web.Mvc;

namespace Calranex.ACI.WAP.Common
{
    /// <summary>
    /// Base class of the portal extension controllers: answers data as the data sets the WAP portal polls.
    /// </summary>
    public abstract class ExtensionController : AsyncController
    {
        /// <summary>Wraps data in a portal data set and returns it as JSON.</summary>
        /// <param name="data">The data of the set</param>
        /// <param name="namePropertyName">The property that names an item, used by the portal to merge data sets</param>
        /// <param name="pollingInterval">How long the data stays valid when polling at normal speed</param>
        /// <param name="fastPollingInterval">How long the data stays valid when polling fast</param>
        /// <param name="isComplete">Whether the data set is complete or partial</param>
        protected JsonResult JsonDataSet(object data, string namePropertyName = null, TimeSpan? pollingInterval = null, TimeSpan? fastPollingInterval = null, bool isComplete = true)
        {
            return this.Json(new PortalDataSet(data, namePropertyName, pollingInterval, fastPollingInterval, isComplete));
        }
    }

    /// <summary>
    /// A data set as the WAP portal expects it from an extension controller.
    /// </summary>
    public class PortalDataSet
    {
        public PortalDataSet(object data, string namePropertyName, TimeSpan? pollingInterval, TimeSpan? fastPollingInterval, bool isComplete)
        {
            this.data = data ?? new object[] { };
            this.namePropertyName = namePropertyName ?? "id";
            this.pollingInterval = (int)(pollingInterval ?? TimeSpan.FromSeconds(60)).TotalMilliseconds;
            this.fastPollingInterval = (int)(fastPollingInterval ?? TimeSpan.FromSeconds(10)).TotalMilliseconds;
            this.isComplete = isComplete;
        }

        public object data { get; private set; }

        public string namePropertyName { get; private set; }

        public int pollingInterval { get; private set; }

        public int fastPollingInterval { get; private set; }

        public bool isComplete { get; private set; }
    }
}
