namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// A reply that carries a list of attributes (GetApicVersion of ACIClient.cs reads the code of the first).
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ACIObjectAttributes
    {
        /// <summary>
        /// The lower-case names are the wire names, so renaming a property changes the contract
        /// unless DataMember gets a Name.
        /// </summary>
        [DataMember]
        public List<ACIObjectAttribute> attributes { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ACIObjectAttribute
    {
        /// <summary>
        /// A missing or empty list has no first entry. Check it before reading code.
        /// </summary>
        [DataMember]
        public string code { get; set; }
    }
}
