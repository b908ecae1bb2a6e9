namespace Pool {
    
    
    /// <summary>
    ///This enumerated type is used to specify the type of the address.
    ///
    ///
    ///Namespace: LocalLB
    ///</summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.AddressType", "urn:iControl")]
    public enum LocalLBAddressType {
        
        /// <summary>
        /// Unset is value zero and so the default; member names are the SOAP values, so keep them
        /// as spelled.
        /// </summary>
        ATYPE_UNSET,
        
        ATYPE_STAR_ADDRESS_STAR_PORT,
        
        ATYPE_STAR_ADDRESS_EXPLICIT_PORT,
        
        ATYPE_EXPLICIT_ADDRESS_EXPLICIT_PORT,
        
        ATYPE_STAR_ADDRESS,
        
        ATYPE_EXPLICIT_ADDRESS,
    }
}
