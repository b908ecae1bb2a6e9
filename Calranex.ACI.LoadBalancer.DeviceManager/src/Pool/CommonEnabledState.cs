using System.Xml.Serialization;

namespace Pool
{
    /// <summary>
    /// State of a logical entity.
    /// </summary>
    [SoapType("Common.EnabledState", "urn:iControl")]
    public enum CommonEnabledState
    {
        /// <summary>
        /// Zero default is DISABLED, so an unassigned state field means disabled.
        /// </summary>
        STATE_DISABLED,
        STATE_ENABLED
    }
}
