/*
 * Pairs a member, given as a CommonIPPortDefinition, with its dynamic ratio, as one record that
 * XmlSerializer encodes under the SOAP type name below.
 */
using System.Xml.Serialization;
using System.Web.Services.Protocols;

#pragma warning disable 1591
namespace PoolMember
{
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.PoolMember.MemberDynamicRatio" , "urn:iControl")]
    public class LocalLBPoolMemberMemberDynamicRatio {
        
        public long dynamic_ratio;
        
        public CommonIPPortDefinition member;
    }
}
#pragma warning restore 1591
