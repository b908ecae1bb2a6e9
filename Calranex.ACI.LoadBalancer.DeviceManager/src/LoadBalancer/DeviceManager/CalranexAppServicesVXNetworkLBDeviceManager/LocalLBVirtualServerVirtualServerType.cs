/*
 * Lists virtual server types for SOAP messages under a nested iControl type name;
 * RESOURCE_TYPE_POOL is zero, so an unset field defaults to it.
 */
using System.Xml.Serialization;
using System.Xml.Schema;
namespace VirtualServer {
    /// <summary>
    /// Possible Virtual Server Types 
    /// </summary>
    [SoapType("LocalLB.VirtualServer.VirtualServerType", "urn:iControl")]
    public enum LocalLBVirtualServerVirtualServerType
    {
        RESOURCE_TYPE_POOL,
        RESOURCE_TYPE_IP_FORWARDING,
        RESOURCE_TYPE_L2_FORWARDING,
        RESOURCE_TYPE_REJECT,
    }

}
