/*
 * Lists SNAT types for SOAP messages; SNAT_TYPE_NONE is zero, so an unset field reads as it.
 */
using System.Xml.Serialization;
using System.Xml.Schema;
namespace VirtualServer {
    /// <summary>
    /// The Sec-NAT types 
    /// </summary>
    [SoapType("LocalLB.SnatType", "urn:iControl")]
    public enum LocalLBSnatType
    {
        SNAT_TYPE_NONE,
        SNAT_TYPE_TRANSLATION_ADDRESS,
        SNAT_TYPE_SNATPOOL,
        SNAT_TYPE_AUTOMAP,
    }
}
