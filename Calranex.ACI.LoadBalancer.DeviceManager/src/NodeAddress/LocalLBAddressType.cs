/*
 * Address-rule enum for SOAP calls, mapped by SoapType to LocalLB.AddressType in the urn:iControl
 * namespace.
 */
using System.Xml.Serialization;

namespace NodeAddress
{
    /// <summary>
    /// Address rule.
    /// </summary>
    [SoapType("LocalLB.AddressType", "urn:iControl")]
    public enum LocalLBAddressType
    {
        /// <summary>
        /// Value 0, so it is the default when unset.
        /// </summary>
        ATYPE_UNSET,
        ATYPE_STAR_ADDRESS_STAR_PORT,
        ATYPE_STAR_ADDRESS_EXPLICIT_PORT,
        ATYPE_EXPLICIT_ADDRESS_EXPLICIT_PORT,
        ATYPE_STAR_ADDRESS,
        ATYPE_EXPLICIT_ADDRESS
    }
}
