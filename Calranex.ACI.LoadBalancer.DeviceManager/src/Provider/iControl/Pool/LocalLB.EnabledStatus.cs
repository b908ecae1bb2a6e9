namespace Pool {
    
    
    /// <summary>
    ///This enumerated type is used to represent the enabled status of an object.
    ///
    ///
    ///Namespace: LocalLB
    ///</summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.EnabledStatus", "urn:iControl")]
    public enum LocalLBEnabledStatus {
        
        /// <summary>
        /// Holds value zero, so an enabled status never assigned reads as this.
        /// </summary>
        ENABLED_STATUS_NONE,
        
        ENABLED_STATUS_ENABLED,
        
        ENABLED_STATUS_DISABLED,
        
        ENABLED_STATUS_DISABLED_BY_PARENT,
    }
}
