/*
 * Pairs a member, given as a CommonIPPortDefinition, with its connection limit, as one record that
 * XmlSerializer encodes under the SOAP type name below.
 */
using System.Xml.Serialization;
using System.Web.Services.Protocols;

#pragma warning disable 1591
namespace PoolMember
{
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.PoolMember.MemberConnectionLimit" , "urn:iControl")]
    public class LocalLBPoolMemberMemberConnectionLimit {
        
        public long connection_limit;
        
        public CommonIPPortDefinition member;
    }
}
#pragma warning restore 1591
