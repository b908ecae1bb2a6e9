/*
 * Plain data carrier that the SOAP serializer maps to the iControl type Common.IPPortDefinition:
 * an address string and a port number.
 */
using System.Xml.Serialization;
using System.Web.Services.Protocols;

#pragma warning disable 1591
namespace PoolMember
{
    [System.Xml.Serialization.SoapTypeAttribute("Common.IPPortDefinition" , "urn:iControl")]
    public class CommonIPPortDefinition {
        
        public string address;
        
        public long port;
    }
}
#pragma warning restore 1591
