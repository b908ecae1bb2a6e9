/*
 * Groups an array of CommonStatistic records with the member they describe, so a single entry can
 * carry several statistics for one member.
 */
using System.Xml.Serialization;
using System.Web.Services.Protocols;

#pragma warning disable 1591
namespace PoolMember
{
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.PoolMember.MemberStatisticEntry" , "urn:iControl")]
    public class LocalLBPoolMemberMemberStatisticEntry {
        
        public CommonStatistic[] statistics;
        
        public CommonIPPortDefinition member;
    }
}
#pragma warning restore 1591
