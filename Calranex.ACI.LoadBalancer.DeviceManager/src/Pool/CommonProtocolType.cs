/*
 * IP protocol enum for SOAP calls, mapped by SoapType to Common.ProtocolType in urn:iControl.
 */
using System.Xml.Serialization;

namespace Pool
{
    /// <summary>
    /// IP protocols described in IANA database.
    /// </summary>
    [SoapType("Common.ProtocolType", "urn:iControl")]
    public enum CommonProtocolType
    {
        /// <summary>
        /// Value 0 and the default; the numbering runs up to PROTOCOL_ICMPV6 at 9.
        /// </summary>
        PROTOCOL_ANY,
        PROTOCOL_IPV6,
        PROTOCOL_ROUTING,
        PROTOCOL_NONE,
        PROTOCOL_FRAGMENT,
        PROTOCOL_DSTOPTS,
        PROTOCOL_TCP,
        PROTOCOL_UDP,
        PROTOCOL_ICMP,
        PROTOCOL_ICMPV6
    }
}
