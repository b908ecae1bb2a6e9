/*
 * Starts the web application. It registers Web API routes and global filters, starts logging,
 * opens the SPF runspace, collects VMM stamp ids, and loads tenant plan configs when the APIC is
 * shared. It then initializes PoliciesController with the stamp ids and launches a background
 * worker that WorkerCompleted keeps restarting. Every request must also carry Basic credentials
 * matching the Username and Password app settings.
 */
using Calranex.ACI.Utils.Logger;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Http.Dispatcher;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net;
using System.Threading;
using Calranex.ACI.WAP.Api.Controllers;

namespace Calranex.ACI.WAP.Api
{
    public class ACIApi : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Version version = assembly.GetName().Version;
            // The assembly file's last write time on disk is what gets logged as the build date.
            DateTime lastWriteTime = new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime;

            // Register the Web Api Routes and Filters
            WebApiConfig.Register(GlobalConfiguration.Configuration);
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);

            Logger.Init(Logger.eLogSource.Device, assembly);
            Logger.Writeline("Intializing Apic Plugin, Version: {0} BuildDate {1}", version.ToString(), lastWriteTime.ToString());

            // Done first because of possible dependency
            Logger.Writeline("Intializing Spf Runspace");
            PsHelper.InitSpfRunspace();
            List<string> stampIds = new List<string>();

            // Retrieve the stamp ids available in this cluster
            foreach (String stampId in PsHelper.GetVmmStampIds())
            {
                Logger.Writeline("VMM Stamp {0}", stampId);
                stampIds.Add(stampId);
            }

            // Cache the Plans in APIC, if Access Profile says its a shared APIC
            if (!PoliciesController.StandaloneVMMOnly)
            {
                // Read the cache config file which contains the plans
                Utils.LoadCitrixTenantConfig();
                Utils.LoadCitrixAsaTenantConfig();
                Utils.LoadF5TenantConfig();
            }

            Logger.Writeline("Intializing VMM Runspace");
            // InitControllers runs after the SPF runspace exists and the stamp ids are collected,
            // because it receives those ids as its argument.
            PoliciesController.InitControllers(stampIds);

            {
                // Monitor APIC Policies, if so configured
                var worker = new GracefulWorker();
                var APICAPIWorker = new BackgroundWorker();
                APICAPIWorker.DoWork += new DoWorkEventHandler(worker.DoWork);
                APICAPIWorker.WorkerReportsProgress = false;
                // Cancellation support is what lets a pending cancel end the restart loop in
                // WorkerCompleted.
                APICAPIWorker.WorkerSupportsCancellation = true;
                APICAPIWorker.RunWorkerCompleted += WorkerCompleted;
                // The worker is stored in PoliciesController's static field before it starts, so
                // that class holds the running instance.
                PoliciesController.worker = APICAPIWorker;
                APICAPIWorker.RunWorkerAsync();
            }
        }
        /// <summary>
        /// Loops the background work. After each run it checks CancellationPending and stops if
        /// set. Otherwise it sleeps 3000 to 4999 ms on the completing thread (Next excludes 5000)
        /// and starts the same worker again. A sender that is not a BackgroundWorker is ignored.
        /// </summary>
        private static void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            if (worker != null)
            {
                if (worker.CancellationPending)
                {
                    return;
                }
                Random random = new Random();
                int randomNumber = random.Next(3000, 5000);
                Logger.Writeline("Sleeping for {0} ms", randomNumber);
                System.Threading.Thread.Sleep(randomNumber);
                worker.RunWorkerAsync();
            }
        }

        private void Application_End(object sender, EventArgs e)
        {
            Logger.Writeline("Exited the Worker thread");
        }

        /// <summary>
        /// Runs for every request and throws UnauthorizedAccessException unless the header holds
        /// Basic credentials matching the configured pair. The user name is compared
        /// case-insensitively and the password exactly.
        /// </summary>
        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            string username = System.Configuration.ConfigurationManager.AppSettings["Username"];
            string password = System.Configuration.ConfigurationManager.AppSettings["Password"];

            string authHeader = Request.Headers["Authorization"];
            if (string.IsNullOrEmpty(authHeader))
            {
                throw new UnauthorizedAccessException("Access Denied :: Auth header empty");
            }
            // Splitting into at most two parts separates the scheme from the rest, e.g. "Basic
            // abc" gives ["Basic", "abc"].
            var split = authHeader.Split(new[] { ' ' }, 2);
            if (split.Length != 2 ||
                 !string.Equals(split[0], "Basic", StringComparison.InvariantCultureIgnoreCase))
            {
                  throw new UnauthorizedAccessException("Access Denied :: Invalid Header");
            }
            authHeader = authHeader.Split(' ')[1];

            // A payload that is not valid Base64 makes FromBase64String throw FormatException, not
            // UnauthorizedAccessException.
            byte[] userPass = Convert.FromBase64String(authHeader);
            string reqUserPass = System.Text.Encoding.ASCII.GetString(userPass);
            string[] reqUserPassArray = reqUserPass.Split(':');

            if (reqUserPassArray == null || reqUserPassArray.Length < 2)
            {
                throw new UnauthorizedAccessException("Access Denied :: No credentials found");
            }

            // Only the text before the first colon and the text between the first and second colon
            // are compared.
            string reqUserName = reqUserPassArray[0];
            string reqPassword = reqUserPassArray[1];

            if (!string.Equals(username, reqUserName, StringComparison.OrdinalIgnoreCase) ||
                 !string.Equals(password, reqPassword, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("Access Denied - Username password didn't match");
            }
            
        } 
    }

    public class VMMDomainData
    {
        public string VMMDomainName;
        public bool LeagacyWAPMode;
        public string LegacyWAPSwitchSuffix;
    }
}
