using System.Xml.Serialization;
using System.Xml.Schema;
namespace VirtualServer {
    /// <summary>
    /// Possible Enabled Status types 
    /// </summary>
    [SoapType("LocalLB.EnabledStatus", "urn:iControl")]
    public enum LocalLBEnabledStatus
    {        
        // Unknown
        ENABLED_STATUS_NONE,

        // enabled
        ENABLED_STATUS_ENABLED,  
    
        // forced offline (existing connections allowed to complete)
        ENABLED_STATUS_DISABLED,

        /// <summary>
        /// Inserting a member above this one would renumber every member after it, which breaks any
        /// stored numeric values.
        /// </summary>
        ENABLED_STATUS_DISABLED_BY_PARENT,
    }
}
