/*
 * Keeps background work and app domain shutdown from overlapping. The constructor registers the
 * instance with the ASP.NET hosting environment, which calls Stop when the domain shuts down.
 * DoWork and Stop share one lock and a shutdown flag. A Stop that arrives mid-work therefore waits
 * until ProcessPendingState returns, and any later DoWork call exits without working.
 */
using Calranex.ACI.Utils.Logger;
using System.Web.Hosting;

namespace Calranex.ACI.WAP.Api.Controllers
{

    using System;
    using System.Threading;
    using System.Web;

    public class GracefulWorker : IRegisteredObject
    {
        private bool _shuttingDown;

        private readonly object _lock = new object();

        public GracefulWorker()
        {
            Logger.Writeline("Registering the graceful worker to the App Domain");
            HostingEnvironment.RegisterObject(this);
        }

        public void Stop(bool immediate)
        {
            Logger.Writeline("AppDomain initiated Stop request with immediate=" + immediate);
            // Locking here will wait for the lock in DoWork
            // to be released before marking for shutdown.
            lock (_lock)
            {
                Logger.Writeline("Lock obtain for Stop request, marking the graceful worker for shutdown");
                _shuttingDown = true;
            }

            // Unregistering only after the flag is set inside the lock reports to the host that
            // this object has finished stopping.
            HostingEnvironment.UnregisterObject(this);
        }

        public void DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // This lock will prevent shut down from happening
            // until we're finished our work
            lock (_lock)
            {
                Logger.Writeline("Gracefulworker obtained the lock to perform action");
                // Checked under the lock, so a Stop that has already completed is always seen
                // here.
                if (_shuttingDown)
                {
                    Logger.Writeline("Marked for shutdown, shutting down graceful worker");
                    return;
                }

                PoliciesController.ProcessPendingState(sender, e);
            }
        }
    }
}
