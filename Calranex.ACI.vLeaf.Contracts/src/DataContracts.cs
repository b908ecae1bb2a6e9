/*
 * Data contracts for a vLeaf agent's health report: the host, its VTEP address, the state of each
 * iLeaf connection and the last recorded error. Every class uses an empty contract namespace.
 * Times are held as plain strings, so their format is set by whoever fills them in.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calranex.ACI.vLeaf.Contracts
{
    [Serializable]
    [DataContract(Namespace = "")]
    public class VLeafAgentStatus
    {
        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string VtepAddress { get; set; }

        [DataMember]
        public List<ILeafConnectionState> Connections { get; set; }

        [DataMember]
        public VLeafError LastRecordedError { get; set; }

        public VLeafAgentStatus()
        {
            // This only fills a newly constructed status. DataContractSerializer does not run
            // constructors on deserialization, so a received status may still hold null here.
            Connections = new List<ILeafConnectionState>();
        }
    }

    [Serializable]
    [DataContract(Namespace = "")]
    public class ILeafConnectionState
    {
        [DataMember]
        public string ILeafAddress { get; set; }

        [DataMember]
        public string ILeafName { get; set; }

        [DataMember]
        public ConnectionState State { get; set; }

        [DataMember]
        public string LastSuccessfulHB { get; set; }
    }

    [Serializable]
    [DataContract(Namespace = "")]
    public class VLeafError
    {
        [DataMember]
        public string ErrorMsg { get; set; }

        [DataMember]
        public string ErrorTime { get; set; }
    }

    [DataContract(Namespace = "")]
    public enum ConnectionState
    {
        [EnumMember]
        UNKNOWN,
        [EnumMember]
        CONNECTED,
        [EnumMember]
        DISCONNECTED,

        // Names the resource provider reads the same states by.
        OPENED = CONNECTED,
        /// <summary>
        /// The aliases share values: OPENED equals CONNECTED (1) and TERMINATED equals DISCONNECTED
        /// (2), so they compare equal.
        /// </summary>
        TERMINATED = DISCONNECTED
    }
}
