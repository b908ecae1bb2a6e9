namespace Pool {
    
    
    /// <summary>
    ///This enumerated type is used to identify the availability check state of Monitor
    ///Instances.
    ///
    ///
    ///Namespace: LocalLB
    ///</summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.MonitorInstanceStateType", "urn:iControl")]
    public enum LocalLBMonitorInstanceStateType {
        
        /// <summary>
        /// This is the type's default, so a state never assigned reads as unchecked, not as up or
        /// down.
        /// </summary>
        INSTANCE_STATE_UNCHECKED,
        
        INSTANCE_STATE_CHECKING,
        
        INSTANCE_STATE_UP,
        
        INSTANCE_STATE_DOWN,
        
        INSTANCE_STATE_FORCED_DOWN,
        
        INSTANCE_STATE_DISABLED,
    }
}
