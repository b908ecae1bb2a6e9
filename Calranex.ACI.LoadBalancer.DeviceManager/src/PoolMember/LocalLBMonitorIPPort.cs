/*
 * SOAP data carrier for the iControl type LocalLB.MonitorIPPort, pairing an address-type value
 * with a nested address-and-port record.
 */
using System.Xml.Serialization;
using System.Web.Services.Protocols;

#pragma warning disable 1591
namespace PoolMember
{
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.MonitorIPPort" , "urn:iControl")]
    public class LocalLBMonitorIPPort {
        
        public LocalLBAddressType address_type;
        
        public CommonIPPortDefinition ipport;
    }
}
#pragma warning restore 1591
