/*
 * Pairs a member, given as a CommonIPPortDefinition, with its object status, as one record that
 * XmlSerializer encodes under the SOAP type name below.
 */
using System.Xml.Serialization;
using System.Web.Services.Protocols;

#pragma warning disable 1591
namespace PoolMember
{
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.PoolMember.MemberObjectStatus" , "urn:iControl")]
    public class LocalLBPoolMemberMemberObjectStatus {
        
        public LocalLBObjectStatus object_status;
        
        public CommonIPPortDefinition member;
    }
}
#pragma warning restore 1591
