/*
 * Starts the plugin process. It records the assembly version and file write time for the log,
 * initializes the logger and sets standalone-VMM mode. It then runs the singleton Service in one
 * of two ways: as a console process when any argument is given, or under the Windows service
 * control manager otherwise. In console mode, a Ctrl+C handler signals the shared shutdown event,
 * and the main thread polls that event to decide when to exit.
 */
using Calranex.ACI.WAP.Api.Controllers;
using Calranex.ACI.WAP.ApiClient;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Threading;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Api
{
    class Program
    {
        static void Main(string[] args)
        {
            Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            Version version = assembly.GetName().Version;
            string timestamp = new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime.ToString();

            Logger.Init(Calranex.ACI.Utils.Logger.Logger.eLogSource.ACI_APIC_PLUGIN, assembly);

            PsHelper.QueryRegistryApicNonEnglishSupport();
            Calranex.ACI.Utils.Logger.Logger.Writeline("Intializing Apic Plugin, Version: {0} BuildDate {1}", version.ToString(), timestamp);

            // This must be set before Service.Start, which reads it to decide whether to create
            // the heartbeat thread.
            PoliciesController.StandaloneVMMOnly = true;

            var service = Service.GetInstance();

            // If we have any arguments, just start the service directly
            if (args.Length > 0)
            {
                service.Start();

                Console.CancelKeyPress += new ConsoleCancelEventHandler((sender, e) =>
                {
                    // Cancelling the default termination keeps the process alive, so the poller
                    // can be joined and the wait loop below can return normally.
                    e.Cancel = true;
                    Service.ShutdownEvent.Set();
                    // The poller is given 10 seconds to leave its loop before it is aborted.
                    if (!Service.ThreadPoller.Join(10000))
                    {
                        Service.ThreadPoller.Abort();
                    }
                });

                // Because the event is checked every 5 seconds, the process exits up to 5 seconds
                // after the handler sets it.
                while (!Service.ShutdownEvent.WaitOne(0))
                {
                    System.Threading.Thread.Sleep(5000);
                }

            }
            else
            {
                // Run as Windows service
                ServiceBase.Run(service);
            }
        }
    }
}
