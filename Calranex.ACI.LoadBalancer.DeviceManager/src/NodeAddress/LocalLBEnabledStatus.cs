using System.Xml.Serialization;

namespace NodeAddress
{
    /// <summary>
    /// Enabled status.
    /// Explains whether an object is enabled or disabled.
    /// For those objects which can be disabled by their parent objects, specifies whether the object is disabled by itself or by its parent.
    /// </summary>
    [SoapType("LocalLB.EnabledStatus", "urn:iControl")]
    public enum LocalLBEnabledStatus
    {
        /// <summary>
        /// Default zero value. Code testing for "disabled" has to consider DISABLED_BY_PARENT as
        /// well as DISABLED.
        /// </summary>
        ENABLED_STATUS_NONE,
        ENABLED_STATUS_ENABLED,
        ENABLED_STATUS_DISABLED,
        ENABLED_STATUS_DISABLED_BY_PARENT
    }
}
