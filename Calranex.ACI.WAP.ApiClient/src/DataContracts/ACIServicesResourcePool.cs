namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// An L4-L7 services resource pool of the APIC.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ACIServicesResourcePool
    {
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// The wire name is "DN", not "Dn" as in ACIGenericObject, because names match the property
        /// exactly.
        /// </summary>
        [DataMember]
        public string DN { get; set; }
    }
}
