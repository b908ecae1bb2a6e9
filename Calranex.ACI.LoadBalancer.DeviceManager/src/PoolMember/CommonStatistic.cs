/*
 * Holds one statistic record for SOAP-encoded XML serialization: a time stamp, a value kept as a
 * CommonULong64, and its statistic type.
 */
using System.Xml.Serialization;
using System.Web.Services.Protocols;

#pragma warning disable 1591
namespace PoolMember
{
    [System.Xml.Serialization.SoapTypeAttribute("Common.Statistic" , "urn:iControl")]
    public class CommonStatistic {
        
        public long time_stamp;
        
        public CommonULong64 value;
        
        public CommonStatisticType type;
    }
}
#pragma warning restore 1591
