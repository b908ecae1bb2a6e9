/*
 * Plain data classes for virtual server calls. SoapTypeAttribute maps each class to a type name in
 * the "urn:iControl" namespace, so SOAP serialization reads and writes their public fields under
 * those names. The classes nest: a statistics result holds entries, each entry pairs a
 * CommonVirtualServerDefinition with an array of CommonStatistic, and each statistic wraps a
 * CommonULong64 value. VirtualServerInterface uses CommonVirtualServerDefinition,
 * VirtualServerResource and VirtualServerProfile to create servers.
 */
using System.Xml.Serialization;
using System.Web.Services;
using System.Web.Services.Protocols;
namespace VirtualServer {
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.VirtualServer.VirtualServerAuthentication", "urn:iControl")]
    public class LocalLBVirtualServerVirtualServerAuthentication {
        public string profile_name;

        public long priority;
    }

    /// <summary>
    /// The enabled state applies to the whole list of VLAN names, not to single entries.
    /// </summary>
    [System.Xml.Serialization.SoapTypeAttribute("Common.VLANFilterList", "urn:iControl")]
    public class CommonVLANFilterList {
        public string[] vlans;

        public CommonEnabledState state;
    }

    /// <summary>
    /// Unlike VirtualServerProfile below, it also carries profile_type, and it is sent under its
    /// own SOAP type name.
    /// </summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.VirtualServer.VirtualServerProfileAttribute", "urn:iControl")]
    public class LocalLBVirtualServerVirtualServerProfileAttribute {
        public string profile_name;

        public LocalLBProfileContextType profile_context;

        public LocalLBProfileType profile_type;
    }

    /// <summary>
    /// Links a persistence value to its pool, virtual server and chosen node server. create_time
    /// and age are plain long fields, and no unit is given here.
    /// </summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.PersistenceRecord", "urn:iControl")]
    public class LocalLBPersistenceRecord {

        public string pool_name;

        public string persistence_value;

        public long create_time;

        public long age;

        public CommonVirtualServerDefinition virtual_server;

        public LocalLBPersistenceMode mode;

        public CommonIPPortDefinition node_server;
    }

    /// <summary>
    /// VirtualServerInterface looks servers up by name and uses protocol to pick the "udp" or "tcp"
    /// profile. It passes the whole object to create.
    /// </summary>
    [System.Xml.Serialization.SoapTypeAttribute("Common.VirtualServerDefinition", "urn:iControl")]
    public class CommonVirtualServerDefinition {
        public string name;

        public string address;

        public long port;

        public CommonProtocolType protocol;
    }

    /// <summary>
    /// Address and port pair, for example as returned by get_destination. The port is a long, not
    /// an int.
    /// </summary>
    [System.Xml.Serialization.SoapTypeAttribute("Common.IPPortDefinition", "urn:iControl")]
    public class CommonIPPortDefinition {
        public string address;

        public long port;
    }

    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.ObjectStatus", "urn:iControl")]
    public class LocalLBObjectStatus {
        public string status_description;

        public LocalLBEnabledStatus enabled_status;

        public LocalLBAvailabilityStatus availability_status;
    }

    /// <summary>
    /// Carries a value as two long fields, high and low, and nothing here combines them.
    /// </summary>
    [System.Xml.Serialization.SoapTypeAttribute("Common.ULong64", "urn:iControl")]
    public class CommonULong64 {
        public long high;

        public long low;
    }

    /// <summary>
    /// A single sample: the value, its statistic type and a long time stamp.
    /// </summary>
    [System.Xml.Serialization.SoapTypeAttribute("Common.Statistic", "urn:iControl")]
    public class CommonStatistic {
        public long time_stamp;

        public CommonULong64 value;

        public CommonStatisticType type;
    }

    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.VirtualServer.VirtualServerStatisticEntry", "urn:iControl")]
    public class LocalLBVirtualServerVirtualServerStatisticEntry {
        public CommonStatistic[] statistics;

        public CommonVirtualServerDefinition virtual_server;
    }

    /// <summary>
    /// Each date and time part is a separate long field rather than a DateTime.
    /// </summary>
    [System.Xml.Serialization.SoapTypeAttribute("Common.TimeStamp", "urn:iControl")]
    public class CommonTimeStamp {
        public long year;

        public long month;

        public long day;

        public long hour;

        public long minute;

        public long second;
    }

    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.VirtualServer.VirtualServerStatistics", "urn:iControl")]
    public class LocalLBVirtualServerVirtualServerStatistics {
        public CommonTimeStamp time_stamp;

        public LocalLBVirtualServerVirtualServerStatisticEntry[] statistics;
    }

    /// <summary>
    /// default_pool_name names the pool that a newly created virtual server sends traffic to, and
    /// type is the kind of virtual server.
    /// </summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.VirtualServer.VirtualServerResource", "urn:iControl")]
    public class LocalLBVirtualServerVirtualServerResource {
        public string default_pool_name;
        public LocalLBVirtualServerVirtualServerType type;
    }

    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.VirtualServer.VirtualServerRule", "urn:iControl")]
    public class LocalLBVirtualServerVirtualServerRule {
        public string rule_name;

        public long priority;
    }

    /// <summary>
    /// Holds only a name and a context. VirtualServerInterface sets the context to ALL and the name
    /// to "udp" or "tcp".
    /// </summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.VirtualServer.VirtualServerProfile", "urn:iControl")]
    public class LocalLBVirtualServerVirtualServerProfile {

        public string profile_name;

        public LocalLBProfileContextType profile_context;
    }

    /// <summary>
    /// default_profile marks whether this persistence profile is the server's default.
    /// </summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.VirtualServer.VirtualServerPersistence", "urn:iControl")]
    public class LocalLBVirtualServerVirtualServerPersistence {

        public string profile_name;

        public bool default_profile;
    }

    /// <summary>
    /// Names a pool together with its clone pool type.
    /// </summary>
    [System.Xml.Serialization.SoapTypeAttribute("LocalLB.VirtualServer.VirtualServerClonePool", "urn:iControl")]
    public class LocalLBVirtualServerVirtualServerClonePool {
        public string pool_name;
        public LocalLBClonePoolType type;
    }
}
