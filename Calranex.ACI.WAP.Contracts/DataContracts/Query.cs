using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calranex.ACI.WAP.Contracts.DataContracts
{
    /// <summary>
    /// A query of the WAP admin management API (no paging or filter: callers ask for all items).
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class Query
    {
    }

    /// <summary>
    /// The items a WAP admin management API query returns.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class QueryResult<T>
    {
        [DataMember]
        public IList<T> items { get; set; }
    }
}
