/*
 * Holds one value as two long fields, high and low, which XmlSerializer writes under the SOAP type
 * name set on the class.
 */
using System.Xml.Serialization;
using System.Web.Services.Protocols;

#pragma warning disable 1591
namespace PoolMember
{
    [System.Xml.Serialization.SoapTypeAttribute("Common.ULong64" , "urn:iControl")]
    public class CommonULong64 {
        
        public long high;
        
        public long low;
    }
}
#pragma warning restore 1591
