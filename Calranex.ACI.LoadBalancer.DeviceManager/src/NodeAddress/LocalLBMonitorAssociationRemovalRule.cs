/*
 * Monitor association removal rule for SOAP calls, mapped to LocalLB.MonitorAssociationRemovalRule
 * in urn:iControl, with values 0 and 1.
 */
using System.Xml.Serialization;

namespace NodeAddress
{
    /// <summary>
    /// Monitor association removal rule.
    /// </summary>
    [SoapType("LocalLB.MonitorAssociationRemovalRule", "urn:iControl")]
    public enum LocalLBMonitorAssociationRemovalRule
    {
        REMOVE_EXPLICIT_MONITOR_ASSOCIATION,
        REMOVE_ALL_MONITOR_ASSOCIATION
    }
}
