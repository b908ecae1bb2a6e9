using System;
using Microsoft.SystemCenter.NetworkService;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    /// <summary>
    /// This is a user defined class to save the information about the connection with Repository Service
    /// The object of this class will be passed in all Server level cmdlets (operations)
    /// </summary>
    public class APICConnection : IConnection
    {
        /// <summary>
        /// Defaults hold when the connection string omits a key. An empty SwitchExtensionID makes
        /// the Get cmdlets report no identity.
        /// </summary>
        public Guid SwitchExtensionID = Guid.Empty;
        public string VMMDomain = string.Empty;
        public string VMMCtrlr = string.Empty;
        public string HostOrIP = string.Empty;
        public string RootContainer = string.Empty;
        public string AnyCastIP = string.Empty;
        public string NonEnglish = string.Empty;
        public long TimeStamp;

        public event EventHandler<ConnectionRetryInfo> ConnectionLost;

        public void OnConnectionLost(ConnectionRetryInfo e)
        {
            // Copying the delegate first stops a concurrent unsubscribe from nulling it between
            // the check and the call.
            var handler = ConnectionLost;
            if (handler != null) handler(this, e);
        }

        // IDisposable Interface method. 
        public void Dispose()
        {
        }
    }
}
