/*
 * Names the pool load-balancing methods that SOAP serialization maps to iControl's
 * LocalLB.LBMethod type; members travel by name, so renaming one breaks the match with the device.
 */
namespace Pool {
    
    
    /// <summary>
    ///This enumerated type defines load balancing methods supported for pools
    ///
    ///
    ///Namespace: LocalLB
    ///</summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.LBMethod", "urn:iControl")]
    public enum LocalLBLBMethod {
        
        /// <summary>
        /// Declared first, so it holds zero and is the value of an unassigned field.
        /// </summary>
        LB_METHOD_ROUND_ROBIN,
        
        LB_METHOD_RATIO_MEMBER,
        
        LB_METHOD_LEAST_CONNECTION_MEMBER,
        
        LB_METHOD_OBSERVED_MEMBER,
        
        LB_METHOD_PREDICTIVE_MEMBER,
        
        LB_METHOD_RATIO_NODE_ADDRESS,
        
        LB_METHOD_LEAST_CONNECTION_NODE_ADDRESS,
        
        LB_METHOD_FASTEST_NODE_ADDRESS,
        
        LB_METHOD_OBSERVED_NODE_ADDRESS,
        
        LB_METHOD_PREDICTIVE_NODE_ADDRESS,
        
        LB_METHOD_DYNAMIC_RATIO,
        
        LB_METHOD_FASTEST_APP_RESPONSE,
    }
}
