/*
 * Lists clone pool types for SOAP serialization, which writes each member's name as its wire
 * value.
 */
using System.Xml.Serialization;
using System.Xml.Schema;
namespace VirtualServer { 
    /// <summary>
    /// The Clone Pool Types 
    /// </summary>
    [SoapType("LocalLB.ClonePoolType", "urn:iControl")]
    public enum LocalLBClonePoolType
    {
        CLONE_POOL_TYPE_UNDEFINED,
        CLONE_POOL_TYPE_CLIENTSIDE,
        CLONE_POOL_TYPE_SERVERSIDE,
    }

}
