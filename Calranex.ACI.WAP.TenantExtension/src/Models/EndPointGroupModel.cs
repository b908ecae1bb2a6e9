/*
 * Wraps the API's EndPointGroup in a view model and converts it in both directions. The
 * constructor copies the API fields in, with some of them renamed. ToApiObject builds a new
 * EndPointGroup from a subset of the model's properties and maps the renamed fields back to their
 * API names.
 */
namespace Calranex.ACI.WAP.TenantExtension.Models
{
    using System.Web;
    using Calranex.ACI.WAP.ApiClient.DataContracts;

    public class EndPointGroupModel
    {
        public EndPointGroupModel()
        {
        }

        /// <summary>
        /// Three fields change name on the way in: Vlan goes into Size, BDName goes into Subnet,
        /// and the API's Subnet goes into EpgSubnet. Any code that reads Subnet here gets the
        /// bridge-domain name, not an address range.
        /// </summary>
        public EndPointGroupModel(EndPointGroup endPointGroupFromApi)
        {
            this.Name = endPointGroupFromApi.Name;
            this.SubscriptionId = endPointGroupFromApi.SubscriptionId;
            this.TenantName = endPointGroupFromApi.TenantName;
            this.AccountName = endPointGroupFromApi.AccountName;
            this.Configuration = endPointGroupFromApi.Configuration;
            this.Size = endPointGroupFromApi.Vlan;
            this.Subnet = endPointGroupFromApi.BDName;
            this.ApName = endPointGroupFromApi.ApName;
            this.OperState = endPointGroupFromApi.OperState;
            this.EpgSubnet = endPointGroupFromApi.Subnet;
            this.DnsSearchSuffix = endPointGroupFromApi.DnsSearchSuffix;
            this.DnsSuffix = endPointGroupFromApi.DnsSuffix;
            this.DnsServers = endPointGroupFromApi.DnsServers;
            this.StartIP = endPointGroupFromApi.StartIP;
            this.EndIP = endPointGroupFromApi.EndIP;
            this.WinsServers = endPointGroupFromApi.WinsServers;
            this.IsolationEnforced = endPointGroupFromApi.IsolationEnforced;
            this.FeaturesSupported = endPointGroupFromApi.FeaturesSupported;
        }

        /// <summary>
        /// This reverses the constructor's renames, so Subnet returns to BDName and EpgSubnet
        /// returns to Subnet. Size, OperState and FeaturesSupported are not set on the result, so
        /// those API fields keep the values that EndPointGroup's initializer gives them.
        /// </summary>
        public EndPointGroup ToApiObject()
        {
            EndPointGroup EPGFromApi = new EndPointGroup
            {
                Name = this.Name,
                TenantName = this.TenantName,
                SubscriptionId = this.SubscriptionId,
                AccountName = this.AccountName,
                Configuration = this.Configuration,
                ApName = this.ApName,
                BDName = this.Subnet,
                Subnet = this.EpgSubnet,
                DnsSearchSuffix = this.DnsSearchSuffix,
                DnsSuffix = this.DnsSuffix,
                DnsServers = this.DnsServers,
                StartIP = this.StartIP,
                EndIP = this.EndIP,
                WinsServers = this.WinsServers,
                IsolationEnforced = this.IsolationEnforced,
            };

            return EPGFromApi;
        }

        public string Name { get; set; }

        public string TenantName { get; set; }

        public string SubscriptionId { get; set; }

        /// <summary>
        /// Size is filled from the API's Vlan value.
        /// </summary>
        public int Size { get; set; }

        public string AccountName { get; set; }

        public string Configuration { get; set; }

        /// <summary>
        /// Subnet holds the bridge-domain name and maps to BDName. The EPG's own subnet is held in
        /// EpgSubnet.
        /// </summary>
        public string Subnet { get; set; }

        public string EpgSubnet { get; set; }

        public string ApName { get; set; }

        public string DnsSearchSuffix { get; set; }

        public string DnsSuffix { get; set; }

        public string StartIP { get; set; }

        public string EndIP { get; set; }

        public string WinsServers { get; set; }

        public string DnsServers { get; set; }

        public string IsolationEnforced { get; set; }

        public uint FeaturesSupported { get; set; }

        public string OperState { get; set; }

        public const string RegisteredStatus = "Registered";
    }
}
