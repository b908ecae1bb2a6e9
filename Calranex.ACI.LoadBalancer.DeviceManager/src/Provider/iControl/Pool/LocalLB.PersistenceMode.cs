/*
 * Names the persistence modes that SOAP serialization maps to iControl's LocalLB.PersistenceMode;
 * values cross the wire as member names, not numbers.
 */
namespace Pool {
    
    
    /// <summary>
    ///This enumerated type defines the persistence modes supported .
    ///
    ///
    ///Namespace: LocalLB
    ///</summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.PersistenceMode", "urn:iControl")]
    public enum LocalLBPersistenceMode {
        
        /// <summary>
        /// Declared first, so a field that is never assigned reads as this mode.
        /// </summary>
        PERSISTENCE_MODE_NONE,
        
        PERSISTENCE_MODE_SOURCE_ADDRESS_AFFINITY,
        
        PERSISTENCE_MODE_DESTINATION_ADDRESS_AFFINITY,
        
        PERSISTENCE_MODE_COOKIE,
        
        PERSISTENCE_MODE_MSRDP,
        
        PERSISTENCE_MODE_SSL_SID,
        
        PERSISTENCE_MODE_SIP,
        
        PERSISTENCE_MODE_UIE,
        
        PERSISTENCE_MODE_HASH,
    }
}
