/*
 * Session status enum, mapped by SoapType to LocalLB.SessionStatus in urn:iControl.
 */
using System.Xml.Serialization;

namespace NodeAddress
{
    /// <summary>
    /// Session evaluation status. 
    /// </summary>
    [SoapType("LocalLB.SessionStatus", "urn:iControl")]
    public enum LocalLBSessionStatus
    {
        /// <summary>
        /// Value 0, so an unset field reads as SESSION_STATUS_ENABLED.
        /// </summary>
        SESSION_STATUS_ENABLED,
        SESSION_STATUS_DISABLED,
        SESSION_STATUS_FORCED_DISABLED,
        SESSION_STATUS_ADDRESS_DISABLED
    }
}
