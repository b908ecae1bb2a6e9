using System;
using System.Net;

namespace Calranex.ACI.WAP.Common
{
    /// <summary>
    /// An error of a portal extension action whose message the portal shows, answered with the given HTTP status.
    /// </summary>
    [Serializable]
    public class PortalException : Exception
    {
        public PortalException(string message, HttpStatusCode httpStatusCode)
            : base(message)
        {
            this.httpStatusCode = httpStatusCode;
        }

        public HttpStatusCode httpStatusCode { get; private set; }
    }
}
