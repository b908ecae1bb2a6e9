/*
 * Availability status enum for SOAP calls, mapped by SoapType to LocalLB.AvailabilityStatus in
 * urn:iControl.
 */
using System.Xml.Serialization;

namespace NodeAddress
{
    /// <summary>
    /// Availability status.
    /// </summary>
    [SoapType("LocalLB.AvailabilityStatus", "urn:iControl")]
    public enum LocalLBAvailabilityStatus
    {
        /// <summary>
        /// Values count up from 0 in declaration order.
        /// </summary>
        AVAILABILITY_STATUS_NONE,
        AVAILABILITY_STATUS_GREEN,
        AVAILABILITY_STATUS_YELLOW,
        AVAILABILITY_STATUS_RED,
        AVAILABILITY_STATUS_BLUE
    }
}
