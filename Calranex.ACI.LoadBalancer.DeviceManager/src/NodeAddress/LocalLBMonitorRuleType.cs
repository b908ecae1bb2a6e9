/*
 * Monitor rule type enum, mapped by SoapType to LocalLB.MonitorRuleType in urn:iControl.
 */
using System.Xml.Serialization;

namespace NodeAddress
{
    /// <summary>
    /// Monitor association rule type. 
    /// </summary>
    [SoapType("LocalLB.MonitorRuleType", "urn:iControl")]
    public enum LocalLBMonitorRuleType
    {
        /// <summary>
        /// Value 0 and the default, while NONE is 1.
        /// </summary>
        MONITOR_RULE_TYPE_UNDEFINED,
        MONITOR_RULE_TYPE_NONE,
        MONITOR_RULE_TYPE_SINGLE,
        MONITOR_RULE_TYPE_AND_LIST,
        MONITOR_RULE_TYPE_M_OF_N
    }
}
