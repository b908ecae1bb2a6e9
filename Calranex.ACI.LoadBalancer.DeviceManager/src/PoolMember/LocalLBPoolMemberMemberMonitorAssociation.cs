/*
 * Links a member to its monitor rule; unlike the neighbouring member records, the member here is a
 * LocalLBMonitorIPPort, not a CommonIPPortDefinition.
 */
using System.Xml.Serialization;
using System.Web.Services.Protocols;

#pragma warning disable 1591
namespace PoolMember
{
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.PoolMember.MemberMonitorAssociation" , "urn:iControl")]
    public class LocalLBPoolMemberMemberMonitorAssociation {
        
        public LocalLBMonitorRule monitor_rule;
        
        public LocalLBMonitorIPPort member;
    }
}
#pragma warning restore 1591
