using System.Xml.Serialization;
using System.Xml.Schema;
namespace VirtualServer {
    /// <summary>
    /// Possible Availability Status types 
    /// </summary>
    [SoapType("LocalLB.AvailabilityStatus", "urn:iControl")]
    public enum LocalLBAvailabilityStatus
    {
        /// <summary>
        /// Members have no explicit values, so they are numbered from 0 in declaration order. This
        /// first member is also the default.
        /// </summary>
        AVAILABILITY_STATUS_NONE,

        // Available in respect to health monitors
        AVAILABILITY_STATUS_GREEN,  
        
        // offline according to  health monitors
        AVAILABILITY_STATUS_YELLOW, 
        
        // nonexistent candidate member for namespace
        AVAILABILITY_STATUS_RED,    

        // state is unknown and requires user intervention
        AVAILABILITY_STATUS_BLUE,   
    }

}
