/*
 * Lists the contexts a profile applies to for SOAP messages; ALL is first, so it is the zero
 * default.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
namespace VirtualServer {
    /// <summary>
    /// The Profile Context Type  
    /// </summary>
    [SoapType("LocalLB.ProfileContextType", "urn:iControl")]
    public enum LocalLBProfileContextType
    {
        PROFILE_CONTEXT_TYPE_ALL,
        PROFILE_CONTEXT_TYPE_CLIENT,
        PROFILE_CONTEXT_TYPE_SERVER,
    }

}
