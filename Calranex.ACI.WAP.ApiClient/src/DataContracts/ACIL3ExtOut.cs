namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// An external routed network (L3Out) of a tenant.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ACIL3ExtOut
    {
        /// <summary>
        /// This is the sole member. A null Name is written as a nil element, not left out.
        /// </summary>
        [DataMember]
        public string Name { get; set; }
    }
}
