/*
 * Runs System Center Virtual Machine Manager PowerShell commands against one VMM stamp per
 * instance and turns the pipeline output into typed VMM objects such as clouds, logical networks,
 * switches, VM networks and port profiles. Init builds a runspace with the VMM module, imports it
 * and caches the server connection. Each later command first passes ValidateRunspace, which
 * reopens a dropped runspace or reconnects the server, and a failed command closes the runspace so
 * that the next call rebuilds it. Every command, from any instance or from the static SPF
 * runspace, goes through ThreadExecutePScommand, which holds one static lock and runs the pipeline
 * on a worker thread bounded by a timeout read from the registry. Static counters record opened
 * runspaces, successes, failures, aborted threads and the time between failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Calranex.ACI.Utils.Logger;
using Microsoft.SystemCenter.VirtualMachineManager;
using Microsoft.SystemCenter.VirtualMachineManager.Remoting;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using Calranex.ACI.WAP.Api.Controllers;
using ENV=Calranex.ACI.Apic.RestClient;
using System.Security.Cryptography;
using Calranex.ACI.Apic.RestClient;
using Microsoft.Win32;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using Calranex.ACI.vLeaf.Contracts;

namespace Calranex.ACI.WAP.Api
{
    public class PsHelper
    {
        /// <summary>
        /// Prefix for the not-found log line and the exception text built in GetHostGroupsInCloud.
        /// </summary>
        public static string cloudNotFound = "Cannot find the cloud";
        public static string cloudNotFound2 = "Cannot validate argument on parameter 'Cloud'";
        public static string hostGroupNoFound = "Could not find any hostgroups";
        /// <summary>
        /// Count of cloud lookups that found nothing, shared by all instances; it sets how often a
        /// miss is logged as a warning.
        /// </summary>
        private static int Counter_CloudNotFound = 0;
        /// <summary>
        /// One lock for every PowerShell command in the process, so only one pipeline runs at a
        /// time across all instances and the SPF runspace.
        /// </summary>
        private static object _ps_lock = new object();


        /// <summary>
        /// Adds a -VMMServer switch naming this stamp only when VMM is not standalone-only and more
        /// than one SCVMM is counted. Otherwise it returns an empty string and the cmdlet uses the
        /// runspace's default server. The returned text has a space on each side so it can be
        /// pasted between other arguments.
        /// </summary>
        private string GetSCVMMArg()
        {
            if (!PoliciesController.StandaloneVMMOnly && PoliciesController.GetSCVMMCount() > 1)
            {
                return " -VMMServer " + vmmStampId + " ";
            }
            else
                return "";

        }
        /// <summary>
        /// The stopwatch is only created here; Init starts it, so it measures the time since the
        /// runspace last opened.
        /// </summary>
        public PsHelper()
        {
            _stopWatch = new Stopwatch();
        }

        /// <summary>
        /// Static runspace for the SPF admin cmdlets, shared by all instances; it stays null until
        /// InitSpfRunspace runs.
        /// </summary>
        private static Runspace spfAdminRunspace = null;
        /// <summary>
        /// Must be called before GetSpfStampIds, because that method runs on this runspace without
        /// opening it. Each call replaces the stored runspace with a newly opened one.
        /// </summary>
        public static void InitSpfRunspace()
        {
            InitialSessionState iss = InitialSessionState.CreateDefault();
            iss.ImportPSModule(new string[] { "C:\\Program Files\\Common Files\\Microsoft System Center 2012 R2\\Service Provider Foundation\\spfadmin\\spfadmin.psd1" });
            // The shell id given to the AuthorizationManager is a fixed string here, unlike the
            // per-stamp id used in Init.
            iss.AuthorizationManager = new AuthorizationManager("ACISPF");

            spfAdminRunspace = RunspaceFactory.CreateRunspace(iss);
            spfAdminRunspace.Open();


        }

        /// <summary>
        /// Per-instance state: the runspace, the stamp it targets, the cached VMM server connection
        /// and the stopwatch that times the current runspace.
        /// </summary>
        private Runspace vmmStampRunspace = null;
        private string vmmStampId = null;
        public PSObject VmmServerConnection = null;
        private Stopwatch _stopWatch = null;
        /// <summary>
        /// Opens a fresh runspace for a stamp. The order matters: the timeout is refreshed from the
        /// registry first, the runspace is opened, the module is imported, and only then is the
        /// server connection fetched. Both PowerShell calls inside bypass runspace validation,
        /// because ValidateRunspace would refuse while VmmServerConnection is still null. A
        /// connection object fetched on an earlier Init is kept and not fetched again. Init is also
        /// reached through OpenNewRunspace.
        /// </summary>
        public void Init(string stampId)
        {
                
            Logger.Writeline("Initilazing new runspace for vmmStamp {0}", stampId);
            QueryRegistryMaxPSWaitTimeoutInSec();
            vmmStampId = stampId;

            InitialSessionState iss = InitialSessionState.CreateDefault();
            iss.ImportPSModule(new string[] { "C:\\Program Files\\Microsoft System Center 2012 R2\\Virtual Machine Manager\\bin\\psModules\\virtualmachinemanager\\virtualmachinemanager.psd1" });

            // The AuthorizationManager shell id is the stamp id, so each stamp's runspace gets its
            // own shell id.
            iss.AuthorizationManager = new AuthorizationManager(stampId);

            vmmStampRunspace = RunspaceFactory.CreateRunspace(iss);
               
                vmmStampRunspace.Open();


            LoadVMMModule(vmmStampId);

            if (VmmServerConnection == null)
            {
                // If Get-SCVMMServer returns anything but a single ServerConnection, this stays
                // null and every later validated command is refused until Init runs again.
                VmmServerConnection = GetVMMServerPSObject();
            }
                
            _newRunspaceCount++;
            // Starts timing this runspace; ExecutePScommand reads the elapsed time when a failure
            // closes it.
            _stopWatch.Start();
        }


        /// <summary>
        /// Process-wide statistics: runspaces opened, commands that finished or failed, worker
        /// threads aborted on timeout, and the milliseconds a runspace lived before a failure (the
        /// last value and the running total).
        /// </summary>
        public static long _newRunspaceCount = 0;
        public static long _successfullCommandCount = 0;
        public static long _failedCommandCount = 0;
        public static long _abortedThreadCount = 0;
        public static long _totalElapasedMsBetweenFailure = 0;
        public static long _elapasedMsBetweenFailure = 0;

        /// <summary>
        /// Reopens using the stamp id already stored, so Init must have run once before this is
        /// called.
        /// </summary>
        private void OpenNewRunspace()
        {
            Logger.Writeline("Openning new runspace");

            Init(vmmStampId);
        }
        //dispose of the runspace if it is in an invalid state and cannot be reused later
        private bool ValidateRunspace()
        {
            if (vmmStampRunspace == null)
            {
                Logger.Writeline("No runspace is currently openned, openning a new one");
                try
                {
                    OpenNewRunspace();
                }
                catch (Exception ex)
                {
                    Logger.Writeline("Failed to open a new runspace, exception: {0}", ex.Message);

                    if (vmmStampRunspace != null)
                    {
                        vmmStampRunspace.Close();
                        vmmStampRunspace.Dispose();
                        vmmStampRunspace = null;
                    }
                    return false;
                }
            }
            if (vmmStampRunspace != null && VmmServerConnection != null)
            {
                ServerConnection srvConn = (VmmServerConnection.BaseObject as ServerConnection);

                // A dropped connection gets a single Connect attempt. A failure is only logged,
                // and the IsConnected check below decides the result.
                if (!srvConn.IsConnected)
                {
                    Logger.Writeline("A runspace is openned, but the connection to the VMM Server {0} is down.", srvConn.Name);
                    Logger.Writeline("Before, IsConnected={0}", srvConn.IsConnected);
                    try
                    {
                        Logger.Writeline("Connection to VMM Server lost, trying to re-connect to VMM Server {0}", srvConn.Name);
                        srvConn.Connect();
                        
                    }
                    catch (Exception ex)
                    {
                        Logger.Writeline("Failed to re-connect VMM Server {0}, error: {1}", srvConn.Name, ex.Message);
                    }

                    Logger.Writeline("After, IsConnected={0}", srvConn.IsConnected);

                }

                if (srvConn.IsConnected)
                {
                    return true;
                }
            }
            
            Logger.Writeline("The runspace is in an invalid state, command execution will be denied");

            return false;
        }

        /// <summary>
        /// Fetches the VMM server object through this instance's runspace, targeting the stamp id,
        /// or localhost when only standalone VMM is allowed. It returns the object only when
        /// exactly one result comes back and it wraps a ServerConnection; otherwise it returns
        /// null. Validation is bypassed because Init calls this before the connection exists.
        /// </summary>
        public PSObject GetVMMServerPSObject()
        {
            Logger.Writeline("Getting VMM Server Info for the first time.");
            string cmd;
            if (!PoliciesController.StandaloneVMMOnly)
                cmd = "Get-SCVMMServer -ComputerName " + vmmStampId;
            else
                cmd = "Get-SCVMMServer -ComputerName localhost";

            var results = ExecutePScommand(cmd, true);
            if (results.Count == 1)
            {
                foreach (PSObject pso in results)
                {
                    if (pso.BaseObject is ServerConnection)
                    {
                        Logger.Writeline("Storing VmmConnection Object");
                        return pso;
                    }
                }
                


            }
            return null;
        }

        /// <summary>
        /// Imports the VMM module into the already opened runspace. The stamp id is stored again
        /// here. Any failure is logged and rethrown, which makes Init fail.
        /// </summary>
        private void LoadVMMModule(string stampId)
        {
            vmmStampId = stampId;
            string cmd = "Import-Module VirtualMachineManager";

            try
            {
                ExecutePScommand(cmd, true);
            }
            catch (Exception e)
            {
                Logger.Writeline("Reset PowerShell Policies on SCVMM Failed {0}", vmmStampId);
                throw e;
            }
        }

        /// <summary>
        /// Timeout for one PowerShell command in seconds, shared by all instances. The default is
        /// 300, which gives a 300000 ms join in ThreadExecutePScommand.
        /// </summary>
        public static int DefaultMaxPSWaitTimeoutInSec = 300;
        public static int MaxPSWaitTimeoutInSec = DefaultMaxPSWaitTimeoutInSec;
        /// <summary>
        /// Reads the timeout from the registry value under ApicClient's key. If the value is
        /// missing or empty, the timeout goes back to 300 and 300 is written back to the registry.
        /// If it parses as a positive integer, that number is adopted. A value of zero, a negative
        /// number or non-numeric text leaves the current timeout unchanged and the registry
        /// untouched. All exceptions are logged and swallowed.
        /// </summary>
        private static void QueryRegistryMaxPSWaitTimeoutInSec()
        {
            try
            {
                string value = (string)Registry.GetValue(ApicClient.ApicRegConnKey, ApicClient.ApicMaxPSWaitTimeoutInSec, null);
                if (string.IsNullOrEmpty(value))
                {
                    if (DefaultMaxPSWaitTimeoutInSec != MaxPSWaitTimeoutInSec)
                    {
                        Logger.Writeline("MaxPSWaitTimeoutInSec : No Registry found, value Changed from {0} to {1}", MaxPSWaitTimeoutInSec, DefaultMaxPSWaitTimeoutInSec);
                        MaxPSWaitTimeoutInSec = DefaultMaxPSWaitTimeoutInSec;
                    }
                    Logger.Writeline("Setting Registry {0}\\{1} value to default {2}", ApicClient.ApicRegConnKey, ApicClient.ApicMaxPSWaitTimeoutInSec, DefaultMaxPSWaitTimeoutInSec.ToString());
                    Registry.SetValue(ApicClient.ApicRegConnKey, ApicClient.ApicMaxPSWaitTimeoutInSec, Convert.ToString(DefaultMaxPSWaitTimeoutInSec), RegistryValueKind.String);
                }
                else
                {
                    int intValue = 0;
                    if (int.TryParse(value, out intValue) && intValue > 0)
                    {
                        if (intValue != PsHelper.MaxPSWaitTimeoutInSec)
                        {
                            Logger.Writeline("MaxPSWaitTimeoutInSec : value Changed from {0} to {1}", MaxPSWaitTimeoutInSec, intValue);
                            MaxPSWaitTimeoutInSec = intValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Writeline("Error Getting {0}-{1} : Exception: {2} {3}", ApicClient.ApicRegConnKey, ApicClient.ApicMaxPSWaitTimeoutInSec, ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Syncs Logger.ApicNonEnglishSupport with the registry. Only 0 or 1 are accepted and
        /// copied into the logger. A missing value, another number (for example 2), or non-numeric
        /// text makes the code write the logger's current value back to the registry instead.
        /// Exceptions are logged and swallowed.
        /// </summary>
        public static void QueryRegistryApicNonEnglishSupport()
        {
            try
            {
                string value = (string)Registry.GetValue(ApicClient.ApicRegConnKey, ApicClient.ApicNonEnglishSupport, null);
                if (string.IsNullOrEmpty(value))
                {
                    Logger.Writeline("Setting Registry {0}\\{1} value to default {2}", ApicClient.ApicRegConnKey, ApicClient.ApicNonEnglishSupport, Logger.ApicNonEnglishSupport.ToString());
                    Registry.SetValue(ApicClient.ApicRegConnKey, ApicClient.ApicNonEnglishSupport, Convert.ToString(Logger.ApicNonEnglishSupport.ToString()), RegistryValueKind.String);
                }
                else
                {
                    int intValue = 0;
                    if (int.TryParse(value, out intValue))
                    {
                        if (intValue != 0 && intValue != 1)
                        {
                            Logger.Writeline("InvalidValue found at Registry : {0}\\{1} value {2} Changing it to default value {3}", ApicClient.ApicRegConnKey, ApicClient.ApicNonEnglishSupport, value, Logger.ApicNonEnglishSupport.ToString());
                            Registry.SetValue(ApicClient.ApicRegConnKey, ApicClient.ApicNonEnglishSupport, Convert.ToString(Logger.ApicNonEnglishSupport.ToString()), RegistryValueKind.String);
                        }
                        else
                        {
                            Logger.Writeline("Valid Registry value Found: {0}\\{1} value {2}", ApicClient.ApicRegConnKey, ApicClient.ApicNonEnglishSupport, intValue);
                            Logger.ApicNonEnglishSupport = intValue;
                            Logger.Writeline("ApicNonEnglishSupport is set to {0}", Logger.ApicNonEnglishSupport);
                        }

                    }
                    else
                    {
                        Logger.Writeline("NonNumber InvalidValue found at Registry : {0}\\{1} value {2} Changing it to default value {3}", ApicClient.ApicRegConnKey, ApicClient.ApicNonEnglishSupport, value, Logger.ApicNonEnglishSupport.ToString());
                        Registry.SetValue(ApicClient.ApicRegConnKey, ApicClient.ApicNonEnglishSupport, Convert.ToString(Logger.ApicNonEnglishSupport.ToString()), RegistryValueKind.String);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Writeline("Error Getting {0}-{1} : Exception: {2} {3}", ApicClient.ApicRegConnKey, ApicClient.ApicMaxPSWaitTimeoutInSec, ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Each command is logged together with the timeout in force at that moment.
        /// </summary>
        public static void LogPsCommand(string cmd)
        {
            Logger.Writeline("PSSecTime {0} Cmd: {1}", PsHelper.MaxPSWaitTimeoutInSec, cmd);
        }
        
        /// <summary>
        /// Runs a script on this instance's runspace through the shared worker-thread path. If the
        /// call throws with a non-empty message, the runspace is closed asynchronously and set to
        /// null so that the next validated call reopens it. The lifetime of that runspace is added
        /// to the failure statistics, and a new stopped stopwatch waits for the next Init. The
        /// exception is then rethrown. An exception with an empty message leaves the runspace in
        /// place.
        /// </summary>
        public Collection<PSObject> ExecutePScommand(string cmd, bool bypassRunspaceValidation = false)
        {
            //Validate the runspace, it might have been disposed of by the previous PScommand.
            if (!bypassRunspaceValidation && !ValidateRunspace())
                throw new RuntimeException("The Runspace for vmmStamp " + vmmStampId + " is not in a valid state and is not able to execute command '" + cmd + "'");

            try
            {
                return ThreadExecutePScommand(vmmStampRunspace , cmd);
            }
            catch (Exception ex)
            {
                //Probably ServerConnectionException, kill the current runspace
                if (!string.IsNullOrEmpty(ex.Message))
                {
                    
                       
                        Logger.Writeline("An exeception occured while executing PScommand, disposing of the current runspace for vmmStamp {0}", vmmStampId);
                        vmmStampRunspace.CloseAsync();
                        vmmStampRunspace = null;

                        _elapasedMsBetweenFailure = _stopWatch.ElapsedMilliseconds;
                        _totalElapasedMsBetweenFailure += _stopWatch.ElapsedMilliseconds;
                        _stopWatch.Stop();
                        _stopWatch = new Stopwatch();

                }
                throw ex;
            }
        }

        /// <summary>
        /// Runs either a script (sCmd) or a prepared Command (when cmd is not null) on a worker
        /// thread while holding the static lock. It waits up to MaxPSWaitTimeoutInSec seconds. The
        /// static ExecutePScommand overloads report their errors through exThread rather than by
        /// throwing, because an exception raised on the worker thread would not reach this caller.
        /// On timeout the thread is aborted and a TimeoutException is thrown; a captured error is
        /// rethrown; otherwise the results collected by the closure are returned. Each outcome
        /// updates its counter.
        /// </summary>
        public static Collection<PSObject> ThreadExecutePScommand(Runspace runspace , string sCmd , Command cmd = null)
        {
            Collection<PSObject> results = new Collection<PSObject>();


            Exception exThread = null;
            var exceptionMessage = "";
            lock (_ps_lock)
            {
                ThreadStart threadDel;
                if (cmd == null)
                    threadDel = delegate { results = ExecutePScommand(sCmd, runspace , ref exThread); };
                else
                    threadDel = delegate { results = ExecutePScommand(cmd, runspace , ref exThread); };

                var th1 = new Thread(threadDel);
                th1.Start();

                // Join returns false when the thread is still running after the wait. For example,
                // a 300-second timeout waits 300000 ms.
                bool stopped = th1.Join(PsHelper.MaxPSWaitTimeoutInSec * 1000);
                if (!stopped)
                {
                    exceptionMessage = string.Format("**** PS command thread TimeOut {0} Detected, Aborting, returning exception", PsHelper.MaxPSWaitTimeoutInSec);
                    Logger.Writeline(exceptionMessage);
                    th1.Abort();
                    _abortedThreadCount++;
                }
                th1 = null;
            }
            // The timeout check comes before the captured exception, so a timed-out command always
            // surfaces as a TimeoutException.
            if (!string.IsNullOrEmpty(exceptionMessage))
            {
                _failedCommandCount++;
                throw new TimeoutException(exceptionMessage);
            }
            else
            if (exThread != null)
            {
                _failedCommandCount++;
                Logger.Writeline("PSThread threw exception: {0}.", exThread.Message);
                throw exThread;
            }
            else
            {
                _successfullCommandCount++;
                return results;
            }
        }

        /// <summary>
        /// Same pattern as the script overload, but for a prepared Command. Validation is always
        /// done, and any exception, whatever its message, closes the runspace and records the
        /// failure time before it is rethrown.
        /// </summary>
        public Collection<PSObject> ExecutePScommand(Command cmd)
        {
            if (!ValidateRunspace())
                throw new RuntimeException("The Runspace for vmmStamp " + vmmStampId + " is not in a valid state and is not able to execute command '" + cmd + "'");

            try
            {
                return ThreadExecutePScommand(vmmStampRunspace , "" , cmd);
            }
            catch (Exception ex)
            {

                Logger.Writeline("An exeception occured while executing command '{0}', disposing of the current runspace for vmmStamp {1}", cmd, vmmStampId);
                vmmStampRunspace.CloseAsync();
                vmmStampRunspace = null;

                _elapasedMsBetweenFailure = _stopWatch.ElapsedMilliseconds;
                _totalElapasedMsBetweenFailure += _stopWatch.ElapsedMilliseconds;
                _stopWatch.Stop();
                _stopWatch = new Stopwatch();
                throw ex;
            }

        }
        /// <summary>
        /// Reports a Broken, Closed, Disconnected or Disconnecting runspace through exReturned as
        /// an InvalidOperationException instead of throwing. Any other state, such as Opened or
        /// BeforeOpen, passes.
        /// </summary>
        private static void ValidateRunspaceState(Runspace runspace , ref Exception exReturned)
        {
            exReturned = null;
            var state = runspace.RunspaceStateInfo.State;

            if (state == RunspaceState.Broken ||
                state == RunspaceState.Closed ||
                state == RunspaceState.Disconnected ||
                state == RunspaceState.Disconnecting)
            {
                Logger.Writeline("Runspace not in Acceptable State: {0}", runspace.RunspaceStateInfo.State);
                exReturned = new InvalidOperationException("Runspace not in Acceptable State");
            }
        }
        /// <summary>
        /// Invokes a single Command in a new pipeline and returns its output. A runspace in a
        /// rejected state yields an empty collection plus the error in exReturned. Non-terminating
        /// errors do not set exReturned: when there is no output and the error stream has entries,
        /// the entries are only logged. An exception from Invoke is stored in exReturned and
        /// whatever results exist so far are returned.
        /// </summary>
        public static Collection<PSObject> ExecutePScommand(Command cmd , Runspace runspace , ref Exception exReturned)
        {
            exReturned = null;
            ValidateRunspaceState(runspace , ref exReturned);
            Collection<PSObject> results = new Collection<PSObject>();
            if (exReturned != null)
                return results;
            try
            {
                // Builds the log text from the command name followed by each parameter's name and
                // value, because a Command object has no single script line to log.
                string str = cmd.ToString() + " ";

                foreach (var param in cmd.Parameters)
                {
                    str += "Parameter:" + param.Name + " Value:" + param.Value + " ";
                }

                LogPsCommand(str);

                using (Pipeline p = runspace.CreatePipeline())
                {
                    p.Commands.Add(cmd);
                    results = p.Invoke();
                    // A failure while reading the error stream is caught here, so it cannot
                    // discard results that Invoke already produced.
                    try
                    {

                        if (results.Count == 0 && p.Error.Count > 0)
                        {

                            Logger.Writeline(String.Format("PS Result: {0}, Error {1} Output {2}", results.Count, p.Error.Count, p.Output.Count));
                            StringBuilder errorString = new StringBuilder();
                            // Drains the error reader until the pipeline ends. The trimmed
                            // messages are joined with no separator, and empty ones are skipped.
                            while (!p.Error.EndOfPipeline)
                            {
                                var error = p.Error.Read().ToString().Trim();
                                if (error.Length > 0)
                                    errorString.Append(error);
                            }

                            if (errorString.Length > 0)
                            {
                                Logger.Writeline(String.Format("{0}", errorString.ToString()));
                            }
                        }
                    }
                    catch (Exception wrx)
                    {
                        Logger.Writeline(String.Format("Internal Error {0}", wrx.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Writeline(String.Format("Error PS command exception {0}", ex.Message));
                exReturned = ex;
            }
            return results;
        }


        /// <summary>
        /// Script overload of the runner. AddScript accepts full PowerShell text, so one call can
        /// run several statements with variables, as GetLogicalNetworkDefinitionsByLogicalNetwork
        /// does. Error handling matches the Command overload: non-terminating errors are only
        /// logged, and exceptions go into exReturned.
        /// </summary>
        public static Collection<PSObject> ExecutePScommand(string cmd, Runspace runspace, ref Exception exReturned)
        {
            exReturned = null;
            ValidateRunspaceState(runspace, ref exReturned);
            Collection<PSObject> results = new Collection<PSObject>();
            if (exReturned != null)
                return results;
            try
            {
                LogPsCommand(cmd);

                using (Pipeline p = runspace.CreatePipeline())
                {
                    p.Commands.AddScript(cmd);
                    results = p.Invoke();
                    try
                    {
                        
                    if (results.Count == 0 && p.Error.Count > 0)
                    {

                        Logger.Writeline(String.Format("PS Result: {0}, Error {1} Output {2}", results.Count, p.Error.Count, p.Output.Count));
                        StringBuilder errorString = new StringBuilder();
                        while (!p.Error.EndOfPipeline)
                        {
                            var error = p.Error.Read().ToString().Trim();
                            if (error.Length > 0)
                                errorString.Append(error);
                        }

                        if (errorString.Length > 0)
                        {
                            Logger.Writeline(String.Format("{0}", errorString.ToString()));
                        }
                    }
                    }
                    catch (Exception wrx)
                    {
                        Logger.Writeline(String.Format("Internal Error {0}", wrx.Message));
                    }
                }
            }
            catch (Exception ex)
            {

                Logger.Writeline(String.Format("Error executing PS command exception {0}", ex.Message));
                exReturned = ex;
            }
            return results;

        }
        #region Get Methods example of VMM Stamp
        /// <summary>
        /// Prefers the SCVMM addresses stored in the registry. When that lookup reports failure, it
        /// replaces the list with the stamp names from SPF, which needs InitSpfRunspace to have
        /// run.
        /// </summary>
        public static List<String> GetVmmStampIds()
        {
            List<string> stampIds = new List<string>();
            bool success = ApicClient.GetSCVMMAddressesInRegistry(stampIds);
            if (success)
            {
                Logger.Writeline("SCVMM addresses found in registry");
            }
            else
            {
                Logger.Writeline("SCVMM addresses NOT found in registry, try spf");
                stampIds = GetSpfStampIds();
            }
            return stampIds;
        }


        /// <summary>
        /// Runs Get-SCSPFStamp on the static SPF runspace through the shared locked runner and
        /// returns each stamp's Name lower-cased, for example a stamp named VMM01 becomes vmm01.
        /// </summary>
        public static List<String> GetSpfStampIds()
        {
            List<string> stampIds = new List<string>();

            var results = ThreadExecutePScommand(spfAdminRunspace, "Get-SCSPFStamp");
            foreach (PSObject results1 in results)
            {
                stampIds.Add(results1.Properties["Name"].Value.ToString().ToLower());
            }

            return stampIds;
        }

        #endregion

        #region Health Methods 

        /// <summary>
        /// Returns the first Cloud that Get-SCCloud yields for the id, or null if there is none.
        /// This goes through the validated instance runner, so a failure closes the runspace.
        /// </summary>
        public Cloud FindCloudById(Guid id)
        {
            var cmd = "Get-SCCloud " + GetSCVMMArg() + " -ID " + id.ToString();

            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as Cloud;
                if (obj != null)
                {
                    return obj;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans every user role quota and returns the CloudID of the first quota whose RoleID
        /// matches the given id. It returns Guid.Empty when none matches. A subscription string
        /// that is not a GUID makes the Guid constructor throw before any command runs.
        /// </summary>
        public Guid FindCloudIdForSubscription(string subscription)
        {
            //The subscription param is a roleId from SPF
            Guid roleIdGuid = new Guid(subscription);

            //Get a list of all clouds and check the UserRole quota to see if one if the clouds has been mapped to the provided subscription/roleId
            var cmd = "Get-SCUserRoleQuota " + GetSCVMMArg();
            var results = ExecutePScommand(cmd);
            
            foreach (PSObject pso in results)
            {
                var userRoleQuota = pso.BaseObject as UserRoleQuota;
                if (userRoleQuota != null)
                {
                    if (userRoleQuota.RoleID == roleIdGuid)
                    {
                        return userRoleQuota.CloudID;                        
                    }
                }
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Runs the caller's full command text, returns the first LogicalNetwork it yields, and
        /// logs and returns null when there is none.
        /// </summary>
        public LogicalNetwork GetLogicalNetworkByName(string cmd)
        {
            List<LogicalNetwork> entity = GetLogicalNetworks(cmd);
            if (entity.Any())
            {
                return entity.FirstOrDefault();
            }
            Logger.Writeline("Cannot find entity for cmd {0}", cmd);

            return null;

        }
        /// <summary>
        /// Sends a two-line script. The definitions query runs only if the named logical network
        /// was found, so a missing network yields an empty list and no PowerShell error. The name
        /// is escaped for single-quoted PowerShell strings in both places it appears.
        /// </summary>
        public List<LogicalNetworkDefinition> GetLogicalNetworkDefinitionsByLogicalNetwork(string logicalNetworkName)
        {
            List<LogicalNetworkDefinition> entity = new List<LogicalNetworkDefinition>();
            string cmd = "$logicalNetwork = Get-SCLogicalNetwork -Name '" + EscapeSingleQuotes(logicalNetworkName) + "'" + GetSCVMMArg() + "\n";
            cmd += "if ($logicalNetwork) { Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -LogicalNetwork '" + EscapeSingleQuotes(logicalNetworkName) + "'} \n";
            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as LogicalNetworkDefinition;
                if (obj != null)
                {
                    entity.Add(obj);
                }
            }

            return entity;
        }
        /// <summary>
        /// Maps each returned cloud's name to its id text. Two clouds with the same name make
        /// Dictionary.Add throw an ArgumentException.
        /// </summary>
        public Dictionary<string, string> GetClouds(string cmd)
        {
            Dictionary<string, string> entities = new Dictionary<string, string>();
            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as Cloud;
                if (obj != null)
                {
                    entities.Add(obj.Name, obj.ID.ToString());
                }
            }

            return entities;
        }


        /// <summary>
        /// Runs the caller's command and returns the name of the first Cloud it yields, or null.
        /// </summary>
        public string GetCloudbyLogicalNetworkName(string cmd)
        {

            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as Cloud;
                if (obj != null)
                {
                    return obj.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// Doubles every apostrophe and each of the four typographic single-quote characters.
        /// PowerShell treats all of these as quote marks inside single-quoted strings, so doubling
        /// keeps a name like O'Brien literal ('O''Brien'). Null passes through as null.
        /// </summary>
        private static string EscapeSingleQuotes(string value)
        {
            return value == null ? null : value.Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A")
                .Replace("\u201B", "\u201B\u201B");
        }

        /// <summary>
        /// Looks a cloud up by id when the text is a valid GUID, otherwise by name, and collects
        /// the names of its host groups. The not-found check looks at the cast of the final result
        /// object. On a miss, the first failure and then every 10000th (while the counter is 0,
        /// 10000, 20000 and so on) is logged as a warning, and the others as plain lines. The count
        /// is then incremented, so the thrown message shows one more than the log line: the first
        /// miss logs 0 and throws with 1.
        /// </summary>
        public List<string> GetHostGroupsInCloud(string cloud)
        {
            List<string> hostGroupInCloud = new List<string>();
            string cmd = "Get-SCCloud " + GetSCVMMArg();
            if (Logger.IsValidGuid(cloud))
            {
                cmd += " -ID '" + EscapeSingleQuotes(cloud) + "'";
            }
            else
            {
                cmd += " -Name '" + EscapeSingleQuotes(cloud) + "'";
            }
            var results = ExecutePScommand(cmd);
            Cloud entity = null;
            foreach (PSObject pso in results)
            {
                entity = pso.BaseObject as Cloud;
                if (entity != null)
                {
                    Logger.Writeline("Found cloud {0}, HGcount {1}", cloud, entity.HostGroup.Count);

                    foreach (HostGroup hostGroup in entity.HostGroup)
                    {
                        hostGroupInCloud.Add(hostGroup.Name);
                    }
                }
            }
            if (null == entity)
            {
                if ((Counter_CloudNotFound % 10000) == 0)
                {
                    Logger.Writeline(System.Diagnostics.EventLogEntryType.Warning, cloudNotFound + " {0}, FailureCount: {1}.", cloud, Counter_CloudNotFound);
                }
                else
                {
                    Logger.Writeline(cloudNotFound + " {0}, FailureCount: {1}.", cloud, Counter_CloudNotFound);
                }
                Counter_CloudNotFound++;
                throw new InvalidOperationException(string.Format(cloudNotFound + " {0}, FailureCount: {1}.", cloud, Counter_CloudNotFound));
            }
            return hostGroupInCloud;
        }

        /// <summary>
        /// Uses the same id-or-name query as GetHostGroupsInCloud. It returns true when the last
        /// result object is a Cloud and false otherwise, and it does not touch the failure counter.
        /// </summary>
        public bool IsCloudExists(string cloud)
        {
            string cmd = "Get-SCCloud " + GetSCVMMArg();
            if (Logger.IsValidGuid(cloud))
            {
                cmd += " -ID '" + EscapeSingleQuotes(cloud) + "'";
            }
            else
            {
                cmd += " -Name '" + EscapeSingleQuotes(cloud) + "'";
            }
            var results = ExecutePScommand(cmd);
            Cloud entity = null;
            foreach (PSObject pso in results)
            {
                entity = pso.BaseObject as Cloud;
            }
            if (null == entity)
            {

                return false;
            }
            return true;

        }



        #endregion

        #region SCVMM health check and remediate

        /// <summary>
        /// Generic pattern shared by the list getters below: run the caller's full command text,
        /// keep only the results whose BaseObject is of the wanted VMM type, and return them in
        /// pipeline order. Results of any other type are skipped.
        /// </summary>
        public List<LogicalNetwork> GetLogicalNetworks(string cmd)
        {
            List<LogicalNetwork> entities = new List<LogicalNetwork>();
            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as LogicalNetwork;
                if (obj != null)
                {
                    entities.Add(obj);
                }
            }

            return entities;
        }


        public List<LogicalSwitch> GetLogicalSwitches(string cmd)
        {
            List<LogicalSwitch> entities = new List<LogicalSwitch>();
            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as LogicalSwitch;
                if (obj != null)
                {
                    entities.Add(obj);
                }
            }

            return entities;
        }

        public List<VMNetwork> GetVMNetworks(string cmd)
        {
            List<VMNetwork> entities = new List<VMNetwork>();
            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as VMNetwork;
                if (obj != null)
                {
                    entities.Add(obj);
                }
            }

            return entities;
        }

        public List<VMSubnet> GetVMSubnets(string cmd)
        {
            List<VMSubnet> entities = new List<VMSubnet>();
            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as VMSubnet;
                if (obj != null)
                {
                    entities.Add(obj);
                }
            }

            return entities;
        }


        public List<StaticIPAddressPool> GetStaticIPPools(string cmd)
        {
            List<StaticIPAddressPool> entities = new List<StaticIPAddressPool>();
            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as StaticIPAddressPool;
                if (obj != null)
                {
                    entities.Add(obj);
                }
            }

            return entities;
        }

        /// <summary>
        /// Keys each pool by the ID of its VMSubnet. Pools without a VMSubnet are skipped, and when
        /// two pools share a subnet, TryAdd keeps the first one.
        /// </summary>
        public ConcurrentDictionary<Guid, StaticIPAddressPool> GetStaticIPPoolsKeyedByVMSubnetId(string cmd)
        {
            ConcurrentDictionary<Guid, StaticIPAddressPool> entities = new ConcurrentDictionary<Guid, StaticIPAddressPool>();

            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as StaticIPAddressPool;
                if (obj != null && obj.VMSubnet != null)
                {
                    entities.TryAdd(obj.VMSubnet.ID, obj);
                }
            }

            return entities;
        }


        public List<LogicalNetworkDefinition> GetLogicalNetworkDefinitions(string cmd)
        {
            List<LogicalNetworkDefinition> entities = new List<LogicalNetworkDefinition>();

            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as LogicalNetworkDefinition;
                if (obj != null)
                {
                    entities.Add(obj);
                }
            }

            return entities;
        }

        /// <summary>
        /// Looks the uplink port profile up by its escaped name and checks its logical network
        /// definitions for an exact, case-sensitive name match. A profile that is not found gives
        /// false.
        /// </summary>
        public bool DoesPortProfileHaveLND(string uplinkPortprofile, string lnDefName)
        {
            string cmd = "Get-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -Name '" + EscapeSingleQuotes(uplinkPortprofile) + "'";
            NativeUplinkPortProfile entity = GetNativeUplinkPortProfileByName(cmd);
            if (entity != null)
            {
                foreach (var pm in entity.LogicalNetworkDefinitions)
                {
                    if (pm.Name == lnDefName)
                        return true;
                }
            }
            return false;
        }
        public List<NativeUplinkPortProfile> GetNativeUplinkPortProfiles(string cmd)
        {
            List<NativeUplinkPortProfile> entities = new List<NativeUplinkPortProfile>();

            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as NativeUplinkPortProfile;
                if (obj != null)
                {
                    entities.Add(obj);
                }
            }

            return entities;
        }

        public List<VirtualNetwork> GetVirtualNetworks(string cmd)
        {
            List<VirtualNetwork> entities = new List<VirtualNetwork>();

            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as VirtualNetwork;
                if (obj != null)
                {
                    entities.Add(obj);
                }
            }

            return entities;
        }

        public List<VM> GetVMs(string cmd)
        {
            List<VM> entities = new List<VM>();
            var results = ExecutePScommand(cmd);

            foreach (PSObject pso in results)
            {
                var obj = pso.BaseObject as VM;
                if (obj != null)
                {
                    entities.Add(obj);
                }
            }

            return entities;
        }

        #endregion

        #region SCVMM Query Entity by Name names are stored in the portlevelhealth.EntitysInfo.Key
        /// <summary>
        /// The ByName helpers take the full command text from the caller rather than a bare name.
        /// Each returns the first match, or logs the command and returns null.
        /// </summary>
        public LogicalSwitch GetLogicalSwitchByName(string cmd)
        {
            List<LogicalSwitch> entity = GetLogicalSwitches(cmd);
            if (entity.Any())
            {
                return entity.FirstOrDefault();
            }
            Logger.Writeline("Cannot find entity for cmd {0}", cmd);

            return null;

        }

        public VMNetwork GetVMNetworkByName(string cmd)
        {
            List<VMNetwork> entity = GetVMNetworks(cmd);
            if (entity.Any())
            {
                return entity.FirstOrDefault();
            }
            Logger.Writeline("Cannot find entity for cmd {0}", cmd);

            return null;

        }

        public LogicalNetworkDefinition GetLogicalNetworkDefinitionByName(string cmd)
        {
            List<LogicalNetworkDefinition> entity = GetLogicalNetworkDefinitions(cmd);
            if (entity.Any())
            {
                return entity.FirstOrDefault();
            }
            Logger.Writeline("Cannot find entity for cmd {0}", cmd);

            return null;

        }

        /// <summary>
        /// Used by DoesPortProfileHaveLND. When the profile is missing, the log line shows the
        /// whole command that found nothing.
        /// </summary>
        public NativeUplinkPortProfile GetNativeUplinkPortProfileByName(string cmd)
        {
            List<NativeUplinkPortProfile> entity = GetNativeUplinkPortProfiles(cmd);
            if (entity.Any())
            {
                return entity.FirstOrDefault();
            }
            Logger.Writeline("Cannot find entity for cmd {0}", cmd);

            return null;
        }


        #endregion
    }
}
