/*
 * Monitor evaluation status enum, mapped by SoapType to LocalLB.MonitorStatus in urn:iControl.
 */
using System.Xml.Serialization;

namespace NodeAddress
{
    /// <summary>
    /// Monitor evaluation status. 
    /// </summary>
    [SoapType("LocalLB.MonitorStatus", "urn:iControl")]
    public enum LocalLBMonitorStatus
    {
        /// <summary>
        /// Value 0 and the default; the others count up in declaration order.
        /// </summary>
        MONITOR_STATUS_UNCHECKED,
        MONITOR_STATUS_CHECKING,
        MONITOR_STATUS_UP,
        MONITOR_STATUS_DOWN,
        MONITOR_STATUS_FORCED_DOWN,
        MONITOR_STATUS_MAINT,
        MONITOR_STATUS_ADDRESS_DOWN
    }
}
