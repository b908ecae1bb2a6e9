namespace Pool {
    
    
    /// <summary>
    ///This enumeration represents the different logical combinations of
    ///monitor instances
    ///that can be configured to determine the availability status of a resource.
    ///
    ///
    ///Namespace: LocalLB
    ///</summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.MonitorRuleType", "urn:iControl")]
    public enum LocalLBMonitorRuleType {
        
        /// <summary>
        /// Value zero, so a rule never assigned reads as undefined, which differs from the explicit
        /// NONE that follows.
        /// </summary>
        MONITOR_RULE_TYPE_UNDEFINED,
        
        MONITOR_RULE_TYPE_NONE,
        
        MONITOR_RULE_TYPE_SINGLE,
        
        MONITOR_RULE_TYPE_AND_LIST,
        
        MONITOR_RULE_TYPE_M_OF_N,
    }
}
