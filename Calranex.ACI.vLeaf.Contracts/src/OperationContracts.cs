/*
 * WCF contract for an agent health endpoint: one GET operation at the relative path GetStatus that
 * returns a VLeafAgentStatus.
 */
using System;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;

namespace Calranex.ACI.vLeaf.Contracts
{
    [ServiceContract]
    public interface IVleafAgentHealthService
    {
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "GetStatus")]
        VLeafAgentStatus GetStatus();
    }
}
