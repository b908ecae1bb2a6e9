namespace PoolMember {
    
    
    /// <summary>
    ///This enumerated type is used to indicate the enabled/disabled state of an object.
    ///
    ///
    ///Namespace: Common
    ///</summary>
    [System.Xml.Serialization.SoapTypeAttribute("Common.EnabledState", "urn:iControl")]
    public enum CommonEnabledState {
        
        /// <summary>
        /// Disabled is value zero, so an unassigned state means disabled.
        /// </summary>
        STATE_DISABLED,
        
        STATE_ENABLED,
    }
}
