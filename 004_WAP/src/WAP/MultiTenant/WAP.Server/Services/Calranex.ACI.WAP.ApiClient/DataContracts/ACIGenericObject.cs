namespace Calranex.ACI.WAP.ApiClient.DataContracts {
    using System.Runtime.Serialization;
    using System.ServiceModel;


    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public enum ACIGenericObjectType
    {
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
        LBDEVICEMGMT
    }
}
