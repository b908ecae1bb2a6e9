/*
 * Base for device managers: it holds the management address and credentials, and a flag that asks
 * the subclass for a full device sync.
 */
using Calranex.ACI.SCVMM.Contracts;
using System.Collections.Generic;

namespace Calranex.ACI.LoadBalancer.DeviceManager
{
    public abstract class DeviceManager
    {
        protected string ManagementIp;
        protected string username;
        protected string password;
        /// <summary>
        /// Starts true, so the first update run of a subclass does a full sync.
        /// </summary>
        protected bool needFullDeviceSync;

        public DeviceManager(string ip, string usrName, string pass)
        {
            ManagementIp = ip;
            username = usrName;
            password = pass;
            needFullDeviceSync = true;
        }

        public string GetDevName()
        {
            return ManagementIp;
        }

        public abstract void UpdatePendingState(object state);

        public abstract object GetPendingState(Dictionary<string, LoadbalancerConfig> desiredState);
    }
}
