/*
 * Lists profile types for SOAP messages with an explicit int base; values count up from zero in
 * declaration order, so inserting a member shifts every later number.
 */
using System.Xml.Serialization;
using System.Xml.Schema;
namespace VirtualServer {
    /// <summary>
    /// The Profiles  
    /// </summary>
    [SoapType("LocalLB.ProfileType", "urn:iControl")]
    public enum LocalLBProfileType : int
    {
        PROFILE_TYPE_TCP,
        PROFILE_TYPE_UDP,
        PROFILE_TYPE_FTP,
        PROFILE_TYPE_FAST_L4,
        PROFILE_TYPE_HTTP,
        PROFILE_TYPE_SERVER_SSL,
        PROFILE_TYPE_CLIENT_SSL,
        PROFILE_TYPE_AUTH,
        PROFILE_TYPE_PERSISTENCE,
        PROFILE_TYPE_CONNECTION_POOL,
        PROFILE_TYPE_STREAM,
    }

}
