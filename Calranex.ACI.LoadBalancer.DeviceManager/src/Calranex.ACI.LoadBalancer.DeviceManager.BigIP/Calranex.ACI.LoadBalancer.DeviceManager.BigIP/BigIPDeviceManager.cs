/*
 * Declares a status enum whose zero default is UNKNOWN, followed by pending update, pending delete
 * and completed.
 */
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;

namespace Calranex.ACI.LoadBalancer.DeviceManager.BigIP
{
    public enum BigIPProgrammingStatus {
        UNKNOWN = 0,
        PENDING_UPDATE = 1,
        PENDING_DELETE = 2,
        COMPLETED = 3
    }
}
