/*
 * Carries one listed APIC object across the service contract, tagged with a kind from
 * ACIGenericObjectType. The enum's later names reuse the values of the marked members, so EPG and
 * ADMIN_EPG compare equal and code can use either spelling.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts {
    using System.Runtime.Serialization;
    using System.ServiceModel;


    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public enum ACIGenericObjectType
    {
        /// <summary>
        /// Zero is the default of an unset ACIType, and the unvalued members count up from it, so
        /// ADMIN_EPG is 1 and LBDEVICEMGMT is 9.
        /// </summary>
        [EnumMember]
        UNKNOWN = 0,
        [EnumMember]
        ADMIN_EPG,
        [EnumMember]
        ADMIN_BD,
        [EnumMember]
        LEAF,
        [EnumMember]
        PORT,
        [EnumMember]
        DOMAIN,
        [EnumMember]
        CONTRACT,
        [EnumMember]
        ORCHS_PROV_PLAN,
        [EnumMember]
        LBDEVICE,
        [EnumMember]
        LBDEVICEMGMT,

        // The names the resource provider gives the same kinds of object.
        EPG = ADMIN_EPG,
        BridgeDomain = ADMIN_BD,
        nodePEp = LEAF,
        TenantService = CONTRACT,
        ServicePlan = ORCHS_PROV_PLAN,
        /// <summary>
        /// LBDEVICEMGMT is the only marked kind besides UNKNOWN that has no second name.
        /// </summary>
        logicalDevice = LBDEVICE
    }

    /// <summary>
    /// An APIC object listed for the admin (EPG, BD, leaf, contract, plan, device).
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ACIGenericObject
    {
        [DataMember]
        public ACIGenericObjectType ACIType { get; set; }

        [DataMember]
        public string Dn { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string BdName { get; set; }

        [DataMember]
        public System.Collections.Generic.IEnumerable<string> Settings { get; set; }
    }
}
