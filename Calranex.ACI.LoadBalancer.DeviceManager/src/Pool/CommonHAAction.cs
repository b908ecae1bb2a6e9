using System.Xml.Serialization;

namespace Pool
{
    /// <summary>
    /// HA action taken by the system when a condition is detected.
    /// </summary>
    [SoapType("Common.HAAction", "urn:iControl")]
    public enum CommonHAAction
    {
        /// <summary>
        /// Zero default; an unset action field means NONE rather than any recovery step.
        /// </summary>
        HA_ACTION_NONE,
        HA_ACTION_REBOOT,
        HA_ACTION_RESTART,
        HA_ACTION_FAILOVER,
        HA_ACTION_FAILOVER_RESTART,
        HA_ACTION_GO_ACTIVE
    }
}
