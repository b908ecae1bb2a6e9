/*
 * Carries one plan's APIC settings, service-device addresses, per-tenant object limits and shared
 * services as a data contract. No member sets an Order, so DataContractSerializer writes and reads
 * the members in ordinal name order: AllowSharedServiceCreation first, then FwDeviceID, FwMgmtIp
 * and ID, with the lowercase max… limits last, after VmmDomain.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// An ACI plan (the APIC orchestration provisioning plan behind a WAP plan).
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ACIPlan
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string VmmDomain { get; set; }

        [DataMember]
        public bool IsVpcEnabled { get; set; }

        [DataMember]
        public bool AllowSharedServiceCreation { get; set; }

        [DataMember]
        public bool MapApicTenant { get; set; }

        [DataMember]
        public string L4L7ServicesPool { get; set; }

        /// <summary>
        /// The limits and UsedVips are plain ints, so one missing from the incoming XML stays 0,
        /// just as an absent flag stays false.
        /// </summary>
        [DataMember]
        public int maxEPGAllowed { get; set; }

        [DataMember]
        public int maxBDAllowed { get; set; }

        [DataMember]
        public int maxCtxAllowed { get; set; }

        [DataMember]
        public int maxPublicIPAllowed { get; set; }

        [DataMember]
        public int UsedVips { get; set; }

        [DataMember]
        public string LbVipRange { get; set; }

        [DataMember]
        public string LbMgmtIp { get; set; }

        [DataMember]
        public string LbDipEpg { get; set; }

        [DataMember]
        public string LbDeviceID { get; set; }

        [DataMember]
        public string FwDeviceID { get; set; }

        [DataMember]
        public string FwMgmtIp { get; set; }

        [DataMember]
        public List<SharedService> SharedServices { get; set; }

        [DataMember]
        public IEnumerable<string> TenantIds { get; set; }
    }
}
