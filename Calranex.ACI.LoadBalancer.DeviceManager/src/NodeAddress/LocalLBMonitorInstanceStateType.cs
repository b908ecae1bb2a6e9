/*
 * Monitor instance state enum, mapped by SoapType to LocalLB.MonitorInstanceStateType in
 * urn:iControl.
 */
using System.Xml.Serialization;

namespace NodeAddress
{
    /// <summary>
    /// Monitor instance state.
    /// </summary>
    [SoapType("LocalLB.MonitorInstanceStateType", "urn:iControl")]
    public enum LocalLBMonitorInstanceStateType
    {
        /// <summary>
        /// Value 0, the default for an unassigned field.
        /// </summary>
        INSTANCE_STATE_UNCHECKED,
        INSTANCE_STATE_CHECKING,
        INSTANCE_STATE_UP,
        INSTANCE_STATE_DOWN,
        INSTANCE_STATE_FORCED_DOWN,
        INSTANCE_STATE_DISABLED
    }
}
