/*
 * Lists hardware acceleration modes for SOAP messages; serialization writes member names, so
 * renaming one changes the wire value.
 */
using System.Xml.Serialization;
using System.Xml.Schema;
namespace VirtualServer {
    /// <summary>
    /// The Hardware Acceleration Mode 
    /// </summary>
    [SoapType("LocalLB.HardwareAccelerationMode", "urn:iControl")]
    public enum LocalLBHardwareAccelerationMode
    {
        HW_ACCELERATION_MODE_NONE,
        HW_ACCELERATION_MODE_ASSIST,
        HW_ACCELERATION_MODE_FULL,
    }

}
