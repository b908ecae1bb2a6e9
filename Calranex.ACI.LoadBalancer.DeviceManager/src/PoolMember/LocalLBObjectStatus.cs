/*
 * SOAP data carrier for the iControl type LocalLB.ObjectStatus: two enum-typed status fields and a
 * free-text description, read and written by the SOAP serializer.
 */
using System.Xml.Serialization;
using System.Web.Services.Protocols;

#pragma warning disable 1591
namespace PoolMember
{
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.ObjectStatus" , "urn:iControl")]
    public class LocalLBObjectStatus {
        
        public LocalLBAvailabilityStatus availability_status;
        
        public LocalLBEnabledStatus enabled_status;
        
        public string status_description;
    }
}
#pragma warning restore 1591
