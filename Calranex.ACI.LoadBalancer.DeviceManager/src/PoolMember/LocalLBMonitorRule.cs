/*
 * Describes a monitor rule for SOAP-encoded serialization: a quorum count, an array of monitor
 * template names, and the rule's type.
 */
using System.Xml.Serialization;
using System.Web.Services.Protocols;

#pragma warning disable 1591
namespace PoolMember
{
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.MonitorRule" , "urn:iControl")]
    public class LocalLBMonitorRule {
        
        public long quorum;
        
        public string[] monitor_templates;
        
        public LocalLBMonitorRuleType type;
    }
}
#pragma warning restore 1591
