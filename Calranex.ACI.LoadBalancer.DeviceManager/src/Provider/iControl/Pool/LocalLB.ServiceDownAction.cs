namespace Pool {
    
    
    /// <summary>
    ///Specifies the action to take when a node is marked 
    ///down.
    ///
    ///
    ///Namespace: LocalLB
    ///</summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.ServiceDownAction", "urn:iControl")]
    public enum LocalLBServiceDownAction {
        
        /// <summary>
        /// Zero-valued default: an action never assigned means nothing is done when a node is
        /// marked down.
        /// </summary>
        SERVICE_DOWN_ACTION_NONE,
        
        SERVICE_DOWN_ACTION_RESET,
        
        SERVICE_DOWN_ACTION_DROP,
        
        SERVICE_DOWN_ACTION_RESELECT,
    }
}
