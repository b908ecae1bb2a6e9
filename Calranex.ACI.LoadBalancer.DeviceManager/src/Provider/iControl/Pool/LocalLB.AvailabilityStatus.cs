namespace Pool {
    
    
    /// <summary>
    ///This enumerated type is used to represent the availability of an object.
    ///
    ///
    ///Namespace: LocalLB
    ///</summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.AvailabilityStatus", "urn:iControl")]
    public enum LocalLBAvailabilityStatus {
        
        /// <summary>
        /// Value zero, so a status never assigned reads as NONE rather than any colour.
        /// </summary>
        AVAILABILITY_STATUS_NONE,
        
        AVAILABILITY_STATUS_GREEN,
        
        AVAILABILITY_STATUS_YELLOW,
        
        AVAILABILITY_STATUS_RED,
        
        AVAILABILITY_STATUS_BLUE,
    }
}
