using System;
using System.Net;

namespace Calranex.ACI.WAP.Contracts
{
    /// <summary>
    /// A failed call of the WAP management API: its HTTP status, and the error code and message of its error body.
    /// </summary>
    [Serializable]
    public class ManagementClientException : Exception
    {
        public ManagementClientException(HttpStatusCode statusCode, string errorCode, string message)
            : base(message)
        {
            this.StatusCode = statusCode;
            this.ErrorCode = errorCode;
        }

        public HttpStatusCode StatusCode { get; private set; }

        public string ErrorCode { get; private set; }
    }
}
