/*
 * Holds one subscription's view of a plan, with its flags, limits and three shared-service lists,
 * as a data contract.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// The services of a plan as a tenant (subscription) has them: available, consumed and provided shared services.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ACITenantPlan
    {
        /// <summary>
        /// Starts all three lists empty for objects built in code. DataContractSerializer does not
        /// run constructors when it reads, so a list whose element is absent from the XML comes
        /// back null, and readers must allow for that.
        /// </summary>
        public ACITenantPlan()
        {
            this.AvailableServices = new List<SharedService>();
            this.ConsumedServices = new List<TenantSharedService>();
            this.ProvidedServices = new List<TenantSharedService>();
        }

        [DataMember]
        public string SubscriptionId { get; set; }

        [DataMember]
        public string PlanId { get; set; }

        [DataMember]
        public bool IsVpcEnabled { get; set; }

        [DataMember]
        public bool IsLBEnabled { get; set; }

        [DataMember]
        public bool AllowSharedServiceCreation { get; set; }

        [DataMember]
        public string L4L7ServicesPool { get; set; }

        /// <summary>
        /// The limits are ints, so an absent element leaves 0.
        /// </summary>
        [DataMember]
        public int maxEPGAllowed { get; set; }

        [DataMember]
        public int maxBDAllowed { get; set; }

        [DataMember]
        public int maxCtxAllowed { get; set; }

        /// <summary>
        /// Available services use the plan-level SharedService type, while the consumed and
        /// provided lists use TenantSharedService.
        /// </summary>
        [DataMember]
        public List<SharedService> AvailableServices { get; set; }

        [DataMember]
        public List<TenantSharedService> ConsumedServices { get; set; }

        [DataMember]
        public List<TenantSharedService> ProvidedServices { get; set; }
    }
}
