/*
 * Runs as a Windows service that hosts an HTTPS REST endpoint for credential, Opflex and
 * excluded-cloud requests, and runs background threads that talk to the APIC through
 * PoliciesController. Start opens the WCF host first, then creates the shared ShutdownEvent and
 * starts the poller thread, plus a heartbeat thread when the VMM is standalone. The poller
 * initialises the controllers and resolves the anycast address, retrying each step until it
 * succeeds or shutdown is signalled. It then refreshes status and processes pending state in a
 * jittered loop. OnStop sets ShutdownEvent, which every loop checks, and then joins both threads,
 * aborting any thread that does not finish in time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Threading;

using Calranex.ACI.WAP.Api.Controllers;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;

using System.Reflection;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.SCVMM.Contracts;

namespace Calranex.ACI.WAP.Api
{
    /// <summary>
    /// REST contract served by Service; each operation is reached by the HTTP method and route in
    /// its WebInvoke attribute.
    /// </summary>
    [ServiceContract]
    public interface IApicVMMService
    {
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "SetApicCredentials")]
        void SetApicCredentials(AdminSettings credentials);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "GetApicCredentials")]
        AdminSettings GetApicCredentialSettings();

        /// <summary>
        /// The {hostName} segment of the route is bound by name to the hostName parameter.
        /// </summary>
        [OperationContract]        
        [WebInvoke(Method = "GET", UriTemplate = "GetAciScvmmOpflexInfo/{hostName}")]
        HostOpflexInfo GetOpflexInfo(string hostName);

        /// <summary>
        /// The {cloudName} route segment supplies the cloudName argument; the remove route below
        /// uses the same binding.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "AddToExcludedClouds/{cloudName}")]
        void AddToExcludedClouds(string cloudName);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "RemoveFromExcludedClouds/{cloudName}")]
        void RemoveFromExcludedClouds(string cloudName);
    }

    /// <summary>
    /// Acts both as the ServiceBase that the service control manager starts and stops and as the
    /// class WCF hosts for IApicVMMService.
    /// </summary>
    class Service : ServiceBase, IApicVMMService
    {
        /// <summary>
        /// Base delay in milliseconds between init retries and between poll cycles; the poll loop
        /// adds 0 to 4999 ms of random jitter on top.
        /// </summary>
        public static int APIC_POLL_INTERVAL = 5000; // Every 5 seconds
        /// <summary>
        /// Lower bound in milliseconds for the heartbeat delay; the heartbeat thread draws each
        /// delay from this value up to just under twice it.
        /// </summary>
        public static int SEND_APIC_HB_POLL_INTERVAL = 10000; // Every 10 seconds

        /// <summary>
        /// Created in Start before either thread runs. Being manual-reset, it stays signalled once
        /// set, so every later WaitOne(0) check in the loops sees the shutdown.
        /// </summary>
        public static ManualResetEvent ShutdownEvent = null;

        public static Thread ThreadPoller;
        /// <summary>
        /// Stays null unless Start finds a standalone VMM; OnStop skips the join when it is null.
        /// </summary>
        public static Thread ThreadVmmDomHB = null;

        /// <summary>
        /// Counts failed StandaloneInitControllers attempts; its value decides whether a failure is
        /// logged as a full warning dump or a short line.
        /// </summary>
        public static int Counter_Failedinit = 0;

        private Service()
        {
        }

        private static Service instance;

        // Lock and sync root for implementing singleton
        private static object syncRoot = new Object();

        // Accessor for singleton instance of the service
        public static Service Instance { get { return instance; } }

        // Creates an instance (singleton) of the service
        public static Service GetInstance()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    instance = new Service();
                }
            }

            return instance;
        }

        /// <summary>
        /// Start runs before base.OnStart, so the host is open and the threads are running when the
        /// start call returns.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Start();
            base.OnStart(args);
        }

        /// <summary>
        /// ShutdownEvent is set first so that both loops stop at their next check. The joins then
        /// give each thread a bounded time to finish its current APIC call or sleep. This depends
        /// on Start having created ShutdownEvent and ThreadPoller.
        /// </summary>
        protected override void OnStop()
        {
            Service.ShutdownEvent.Set();

            //
            // Stop Update#1
            // Stop the thread that sends the VMMDomHB.
            // we can wait up to 15 seconds for APIC commands
            //
            if (ThreadVmmDomHB != null)
            {
                // On timeout the heartbeat thread is aborted and the field cleared; a thread that
                // exits in time keeps its reference.
                if (!ThreadVmmDomHB.Join(15000))
                {
                    ThreadVmmDomHB.Abort();
                    ThreadVmmDomHB = null;
                }
            }

            // The poller gets 30 seconds because a cycle can be in RefreshStatus or
            // ProcessPendingState, or in a sleep of up to about 10 seconds that the event does not
            // interrupt.
            if (!Service.ThreadPoller.Join(30000))
            {
                Service.ThreadPoller.Abort();
            }

            base.OnStop();
        }

        public AdminSettings GetApicCredentials()
        {
            return new AdminSettings
            {
                Username = "admin",
                Password = "<APIC_PASSWORD>"
            };
        }

        public void SetApicCredentials(AdminSettings credentials)
        {
            // The controller performs the update; this endpoint only forwards the posted settings.
            AdminSettingsController.UpdateCredentials(credentials);
        }

        public AdminSettings GetApicCredentialSettings()
        {
            return AdminSettingsController.GetApicCredentialSettings();
        }

        public HostOpflexInfo GetOpflexInfo(string hostName)
        {
            // Returns the first Opflex entry found for the host, or null when the lookup yields
            // null or an empty sequence. Lookup exceptions are logged and rethrown to the caller.
            Logger.Writeline("GetOpflexInfo: Executing for Host {0}", hostName);

            try
            {
                var clusters = ACIAdminApiController.FindOpflexInfo(hostName);
                if (clusters != null && clusters.Any())
                {
                    return clusters.FirstOrDefault();
                }
            }
            catch (Exception exc)
            {
                Logger.Writeline("Exception: {0} \n {1} ", exc.Message, exc.ToString());
                throw exc;
            }

            Logger.Writeline("Cannot find Host info {0}", hostName);

            return null;
        }

        public void AddToExcludedClouds(string cloudName)
        {
            // Adding and removing share one controller call and differ only in the flag, false
            // here and true in RemoveFromExcludedClouds.
            AdminSettingsController.UpdateVMMOnlyExcludedClouds(cloudName, false);
        }

        public void RemoveFromExcludedClouds(string cloudName)
        {
            AdminSettingsController.UpdateVMMOnlyExcludedClouds(cloudName, true);
        }

        /// <summary>
        /// The REST host is opened before any thread starts, so requests are served even while
        /// controller initialisation is still retrying.
        /// </summary>
        public void Start()
        {
            // Open service connection
            var host = new ServiceHost(typeof(Service));
            // WebHttpBinding with Transport security means HTTPS. The empty address places the
            // endpoint at the host's configured base address, and WebHttpBehavior enables the
            // UriTemplate routing.
            host.AddServiceEndpoint(typeof(IApicVMMService), new WebHttpBinding(WebHttpSecurityMode.Transport), "").Behaviors.Add(new System.ServiceModel.Description.WebHttpBehavior());
            host.Open();

            Logger.Writeline("Apic VMM Service is up and running...");

            // This must exist before either thread starts, because both loops and OnStop read it.
            ShutdownEvent = new ManualResetEvent(false);
            ThreadPoller = new Thread(StartProcessing);

            //
            // Update#1
            // If it is a standalone VMM, create a Master Thread that sends
            // the VMMDom HB to APIC periodically.
            //
            if (PoliciesController.StandaloneVMMOnly == true)
            {
                // The heartbeat thread is created only when StandaloneVMMOnly is exactly true; in
                // any other case ThreadVmmDomHB stays null.
                ThreadVmmDomHB = new Thread(MasterThreadVmmDomHB);
            }

            ThreadPoller.Start();

            if (ThreadVmmDomHB != null)
            {
                ThreadVmmDomHB.Start();
            }
        }

        /// <summary>
        /// Poller thread body with three phases in order: retry controller init, resolve the
        /// anycast address, then poll until shutdown. A phase is left early when ShutdownEvent is
        /// set, and the logger is closed when the method ends.
        /// </summary>
        private static void StartProcessing()
        {
            List<string> anycastAddress = new List<string>();

            Logger.Writeline("VMM Stamp 127.0.0.1");
            // The loopback address is the only candidate passed to StandaloneInitControllers.
            anycastAddress.Add("127.0.0.1");

            Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            Version version = assembly.GetName().Version;
            // The last-write time of the running assembly file is logged as the build date.
            string timestamp = new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime.ToString();

            Logger.Writeline(EventLogEntryType.Information, "Service Started, Version: {0} BuildDate {1}", version.ToString(), timestamp);


            // WaitOne(0) only tests the event and never blocks. Init retries until one call
            // succeeds, and the break leaves the loop.
            while (!ShutdownEvent.WaitOne(0))
            {
                try
                {
                    PoliciesController.StandaloneInitControllers(anycastAddress);
                    break;
                }
                catch (Exception ex)
                {
                    // Counter_Failedinit starts at 0, so the first failure and every 10000th after
                    // it (10000, 20000, …) are logged as Warning with the full exception. The
                    // failures in between get a one-line message.
                    if ((Counter_Failedinit % 10000) == 0)
                    {
                        Logger.Writeline(EventLogEntryType.Warning,
                            " Failed: StandaloneInitControllers : Exception ex Message {0} Counter_Failedinit {1} \n Dumping Exception :{2}",
                            ex.Message, Counter_Failedinit, ex.ToString());
                    }
                    else
                    {
                        Logger.Writeline(" Failed: StandaloneInitControllers : Exception ex Message {0} Counter_Failedinit {1}",
                            ex.Message, Counter_Failedinit);
                    }
                    Counter_Failedinit++;

                    // The sleep is skipped if shutdown is already signalled; once entered, it runs
                    // for the full interval.
                    if(!ShutdownEvent.WaitOne(0))
                        Thread.Sleep(APIC_POLL_INTERVAL);
                }
            }

            // Skipped entirely if AnycastAddress is already non-empty, and in that case
            // InitApicVMMAbbreviation is not called here.
            while (String.IsNullOrEmpty(PoliciesController.AnycastAddress) && !ShutdownEvent.WaitOne(0))
            {
                try
                {
                    // find an anycast address by comparing local address to those recieved
                    Logger.Writeline("Trying to find the anycast ip");
                    PoliciesController.AnycastAddress = PoliciesController.GetAnycastAddress();
                    // If this throws after a non-empty address was stored, the loop condition is
                    // no longer true and abbreviation init is not retried.
                    Abbreviation.InitApicVMMAbbreviation(PoliciesController.AnycastAddress);
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Writeline("Failed to find anycast ip, trying again, Ex MSG: {0}, Details {1}",
                        ex.Message, ex.ToString());
                }

                // This is a blocking call, so add some sleep time before trying again
                if (String.IsNullOrEmpty(PoliciesController.AnycastAddress))
                {
                    if(!ShutdownEvent.WaitOne(0))
                        Thread.Sleep(5000);
                }
            }


            // Periodically poll apic for updated policies.

            while (!ShutdownEvent.WaitOne(0))
            {
                try
                {
                    // ProcessPendingState runs only after RefreshStatus and only if shutdown was
                    // not signalled in between. An exception from either skips the rest of the
                    // cycle but not the loop.
                    PoliciesController.RefreshStatus();

                    if (!ShutdownEvent.WaitOne(0))
                    {
                        PoliciesController.ProcessPendingState();
                    }
                }
                catch (Exception exc)
                {
                    Logger.Writeline(" Failed: Exception ex {0} ", exc.ToString());
                    // we continue here just incase we have a general exception which we didn't catch before which is not related to PsHelper
                }

                // PsHelper counters are logged every cycle, whether or not the cycle failed.
                Logger.Writeline(
                    "<== PsHelper Stats: newRunspaceC: {0}, abortedThrdC: {1} CmdC F: {2}  S: {3}, elapsedMsBtnFailure: {4} T {5}",
                     PsHelper._newRunspaceCount, PsHelper._abortedThreadCount, PsHelper._failedCommandCount, PsHelper._successfullCommandCount, PsHelper._elapasedMsBetweenFailure, PsHelper._totalElapasedMsBetweenFailure
                );

                // Add a random sleep time again in case all services started at the same time
                var random = new Random();
                // Next's upper bound is exclusive, so with the 5000 ms interval each delay falls
                // between 5000 and 9999 ms.
                int sleepTimer = random.Next(APIC_POLL_INTERVAL, (APIC_POLL_INTERVAL + 5000)); // + Additional 0 to 5 seconds
                if (!ShutdownEvent.WaitOne(0))
                {
                    Thread.Sleep(sleepTimer);
                }
            }

            Logger.Writeline(EventLogEntryType.Information, "Service Stopped.");
            // The logger is closed only when the poller thread ends.
            Logger.CloseLogger();
        }

        //
        // Update#1
        // Master Thread that sends the VMMDom HB to APIC
        // every 10 to 20 seconds for a standalone VMM.
        //
        private static void MasterThreadVmmDomHB()
        {
            // Heartbeat loop: send once, log any failure and keep going, then sleep a random delay
            // until shutdown is signalled.
            Logger.Writeline("Master Thread for VMMDom Heartbeat started.");

            var random = new Random();

            while (!ShutdownEvent.WaitOne(0))
            {
                // Random time between - SEND_APIC_HB_POLL_INTERVAL and (2*SEND_APIC_HB_POLL_INTERVAL)
                int sleepTimer = random.Next(SEND_APIC_HB_POLL_INTERVAL,
                    (SEND_APIC_HB_POLL_INTERVAL + SEND_APIC_HB_POLL_INTERVAL));

                try
                {
                    PoliciesController.ProcessVmmDomHBSend();
                }
                catch (Exception ex)
                {
                    Logger.Writeline(" Failed: Exception ex {0} ", ex.ToString());
                }

                if (!ShutdownEvent.WaitOne(0))
                    Thread.Sleep(sleepTimer);
            }

            Logger.Writeline("VMMDom Heartbeat thread Stopped.");
        }
    }
}
