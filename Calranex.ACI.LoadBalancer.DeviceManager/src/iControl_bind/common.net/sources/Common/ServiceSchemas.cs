using System.Xml.Serialization;

namespace NodeAddress
{
    /// <summary>
    /// SOAP encoding sends members by name as urn:iControl Common.EnabledState, so renaming a
    /// member changes the value sent.
    /// </summary>
    [System.Xml.Serialization.SoapTypeAttribute(TypeName = "Common.EnabledState", Namespace = "urn:iControl")]
public enum CommonEnabledState
    {
        /// <summary>
        /// Attribute: Indicates the object is in the 'disabled' state.
        ///                 </summary>
        STATE_DISABLED,
        /// <summary>
        /// Attribute: Indicates the object is in the 'enabled' state.
        ///                 </summary>
        STATE_ENABLED,
    } // end enum CommonEnabledState
} // end namespace NodeAddress
