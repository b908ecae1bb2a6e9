using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.vLeaf.Contracts;

namespace Calranex.ACI.vLeaf.RestClient
{
    /// <summary>
    /// The agent's health endpoint: IVleafAgentHealthService (REST, XML) serving the status of the last poll at
    /// the setting CALRANEX_AGENT_HEALTH_URL (default http://localhost:17000/Vleaf/Health, read by the resource provider
    /// at http://&lt;host&gt;:17000/Vleaf/Health/GetStatus). Opened on the first status update.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class VleafRestServer : IVleafAgentHealthService
    {
        public static VleafRestServer RestServerImp = new VleafRestServer();

        VLeafAgentStatus status = new VLeafAgentStatus();
        string localIP = string.Empty;
        ServiceHost host;

        public VLeafAgentStatus GetStatus()
        {
            return status;
        }

        public void UpdateHealthStatus(VLeafAgentStatus latest)
        {
            status = latest;
            if (host == null)
            {
                string url = RestClient.Setting("CALRANEX_AGENT_HEALTH_URL", "http://localhost:17000/Vleaf/Health");
                var opened = new ServiceHost(this, new Uri(url));
                opened.AddServiceEndpoint(typeof(IVleafAgentHealthService), new WebHttpBinding(), "").Behaviors.Add(new WebHttpBehavior());
                opened.Open();
                host = opened;
                Logger.Writeline("Health status served at {0}/GetStatus", url);
            }
        }

        public string GetHostName()
        {
            return VleafClientManager.GetFQDN();
        }

        public void SetLocalIP(string ip)
        {
            localIP = ip;
        }
    }
}
