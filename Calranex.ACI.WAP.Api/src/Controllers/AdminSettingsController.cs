/*
 * Reads and updates the APIC connection settings kept in the Windows registry. It also keeps a
 * list of excluded cloud names under a current-user registry key. UpdateCredentials logs in to
 * every listed APIC address with a password or a certificate name before it writes anything. Only
 * after all logins succeed does it store the protected credentials and addresses and reset the
 * client cookies. GetApicCredentialSettings reads the stored values back, tests every address and
 * reports the result in ConnectionStatus. The static settings object is shared by every request,
 * and GET refreshes it from the registry.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Microsoft.Win32;
using System.Text;
using System.Collections.Generic;

namespace Calranex.ACI.WAP.Api.Controllers
{

    public class AdminSettingsController : ApiController
    {
        /// <summary>
        /// This is static, so all controller instances and concurrent requests read and change the
        /// same object.
        /// </summary>
        public static AdminSettings settings;
        public static string ApicRegExcludedCloudsKeyPath = "Software\\Calranex\\Apic\\VMMOnly\\ExcludedClouds";
        public static string ApicRegExcludedCloudsKeyFullPath = @"HKEY_CURRENT_USER\Software\Calranex\Apic\VMMOnly\ExcludedClouds";

        /// <summary>
        /// The static constructor runs once per AppDomain, before the first use of the class.
        /// </summary>
        static AdminSettingsController()
        {
            Console.WriteLine("==> AdminSettingsController: AdminSettingsController ");

            settings = new AdminSettings
            {
                EndpointAddress = "http://dummyservice",
                Username = "testUser",
                Password = "Password",
            };
        }


        [HttpGet]
        public HttpResponseMessage GetAdminSettings()
        {
            Console.WriteLine("==> AdminSettingsController: GetAdminSettings ");

            // These values are re-read on every GET, so the response shows the current registry
            // rather than an earlier update.
            settings.ApicAddresses = ApicClient.GetApicAddressesInRegistry();
            settings.certificateSubjectName = ApicClient.GetApicCertificateSubjectNameInRegistry();
            if (!string.IsNullOrEmpty(settings.ApicAddresses))
            {
                Logger.Writeline("The IP address is {0} : Cert: {1}", settings.ApicAddresses, settings.certificateSubjectName);
            }
            else
            {
                Logger.Writeline("No apic addresses");
            }
            return Request.CreateResponse(HttpStatusCode.OK, settings);
        }

        [HttpPut, HttpPost]
        public void UpdateAdminSettings(AdminSettings newSettings)
        {
            // This only delegates. Any WebException thrown by UpdateCredentials reaches the Web
            // API pipeline unhandled.
            UpdateCredentials(newSettings);
        }


        /// <summary>
        /// Checks the new settings before storing them. Every address is logged in first, the first
        /// failure aborts the whole update, and the registry credentials are written only after all
        /// addresses succeed. Certificate mode is chosen when a certificate subject name is
        /// present, and then the username and password are not used for login.
        /// </summary>
        public static void UpdateCredentials(AdminSettings newSettings)
        {
            bool certMode = false;
            Logger.Writeline("AdminSettingsController: UpdateCredentials.");

            // Checked before any use of newSettings, since every later step dereferences it.
            if (newSettings == null)
            {
                string eMsg = string.Format("UpdateCredentials: AdminSettings is NULL, returning exception InvalidOperation.");
                Logger.Writeline(eMsg);
                throw new WebException(eMsg);
            }
            Logger.Writeline("new: EndpointAddress: {0}, Username {1} ApicAddresses {2} CertName: {3}", newSettings.EndpointAddress, newSettings.Username, newSettings.ApicAddresses, newSettings.certificateSubjectName);

            if (!string.IsNullOrEmpty(newSettings.certificateSubjectName)) {
                certMode = true;
            }
            Logger.Writeline("######## ");

            string[] splitWords = new string[] { ";", "," };
            // ";" and "," both separate addresses and empty entries are dropped, so "a;b,,c" gives
            // a, b and c. Entries keep their spaces and are trimmed where they are used.
            // ApicAddresses must not be null here.
            string[] ApicAddresses = newSettings.ApicAddresses.Split(splitWords, StringSplitOptions.RemoveEmptyEntries);


            // Cache the registry in case we want to restore it if connection failed
            string oldreg_apicAddresses = "";
            try
            {
                // Cached so that the agent UI path below can restore the old address list if a
                // login fails. Any read error leaves it as an empty string.
                oldreg_apicAddresses = (string)Registry.GetValue(ApicClient.ApicRegConnKey, ApicClient.ApicRegAddresses, null);
            }
            catch (Exception) { }
            Logger.Writeline("oldreg_apicAddresses is {0}", oldreg_apicAddresses);

            // Try to login with the new credentials first:
            foreach (var ApicAddress in ApicAddresses)
            {
                // This marker value, compared without case, selects the PowerShell path. That path
                // logs in without touching the registry. Each exception type becomes a
                // WebException with status NameResolutionFailure.
                if (String.Compare(newSettings.EndpointAddress, "Called_from_SCVMMM_PS", true) == 0)
                {
                    // Called from powershell
                    try
                    {
                        Logger.Writeline("Verifying APIC address {0}", ApicAddress);
                        if (!certMode)
                        {
                            ApicClient.Login(ApicAddress.Trim(), newSettings.Username.Trim(), newSettings.Password);
                        } else
                        {
                            ApicClient.TestCertLogin(ApicAddress.Trim(), newSettings.certificateSubjectName);
                        }
                    }
                    catch (WebException webEx)
                    {
                        Logger.Writeline(
                            string.Format(
                                "WebException: ApicClient.Login(addr {0}) Failed. Exception Message {1}, HRESULT :{2} Details:\n {3}",
                                ApicAddress,
                                webEx.Message,
                                webEx.HResult.ToString(),
                                webEx.ToString()));
                        // Only this branch passes the underlying message to the caller. The other
                        // two branches give a generic hint, and the full details go only to the
                        // log.
                        throw new WebException(
                            string.Format("SCVMM agent failed to connect to APIC {0}. Error: {1}", ApicAddress.Trim(), webEx.Message),
                            WebExceptionStatus.NameResolutionFailure);
                    }
                    catch (HttpRequestException httpEx)
                    {
                        Logger.Writeline(
                            string.Format(
                                "HttpRequestException: ApicClient.Login(addr {0}) Failed. Exception Message {1}, HRESULT :{2} Details:\n {3}",
                                ApicAddress,
                                httpEx.Message,
                                httpEx.HResult.ToString(),
                                httpEx.ToString()));
                        throw new WebException(
                            string.Format("SCVMM agent failed to connect to APIC {0}. Check APIC settings and try again.", ApicAddress.Trim()),
                            WebExceptionStatus.NameResolutionFailure);
                    }
                    catch (Exception e)
                    {
                        Logger.Writeline(
                            string.Format(
                                "Exception : ApicClient.Login(addr {0}) Failed. Exception Message {1}, HRESULT :{2} Details:\n {3}",
                                ApicAddress,
                                e.Message,
                                e.HResult.ToString(),
                                e.ToString()));
                        throw new WebException(
                            string.Format("SCVMM agent failed to connect APIC {0}. Check APIC settings and try again.", ApicAddress.Trim()),
                            WebExceptionStatus.NameResolutionFailure);

                    }

                }
                else
                {
                    // Called from agent UI
                    try
                    {
                        // The agent UI path writes the whole new address string before each login
                        // attempt. The catch below puts the cached value back when an attempt
                        // fails.
                        Registry.SetValue(ApicClient.ApicRegConnKey, ApicClient.ApicRegAddresses, newSettings.ApicAddresses.Trim(), RegistryValueKind.String);
                        Logger.Writeline("Verifying APIC address {0}", ApicAddress);
                        if (!certMode)
                        {
                            ApicClient.Login(ApicAddress.Trim(), newSettings.Username.Trim(), newSettings.Password);
                        }
                        else
                        {
                            ApicClient.TestCertLogin(ApicAddress.Trim(), newSettings.certificateSubjectName);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Writeline("Verifying addr {0} failed with Exception Message: {1}. \n {2}", ApicAddress, e.Message, e.ToString());
                        //revert to original string
                        if (string.IsNullOrEmpty(oldreg_apicAddresses))
                        {
                            // A null old value becomes an empty string, because Registry.SetValue
                            // throws on a null value.
                            oldreg_apicAddresses = "";
                        }
                        Registry.SetValue(ApicClient.ApicRegConnKey, ApicClient.ApicRegAddresses, oldreg_apicAddresses, RegistryValueKind.String);
                        // The caller gets a generic message here, and the original exception is
                        // only logged.
                        throw new WebException(
                            string.Format("Provider could not connect to APIC. Check APIC settings and try again."));
                    }
                }
                Logger.Writeline("ApicClient.Login(addr {0}) Success.", ApicAddress);
            }
            Logger.Writeline("ApicClient.Login() All Addr {0} Success. Now setting Registry values.", newSettings.ApicAddresses);


            // Write registry data only if we could successfully authenticate with the new credentials.
            try
            {
                // In password mode, the password is encrypted with DPAPI under CurrentUser scope.
                // A fresh 20-byte random entropy is stored next to the encrypted password.
                // Decrypting it needs the same Windows user and that entropy.
                if (!certMode)
                {
                    // write the apic credentials
                    byte[] plaintextPassword = Encoding.UTF8.GetBytes(newSettings.Password);
                    var entropyBytes = new byte[20];
                    using (var entropyCreator = new System.Security.Cryptography.RNGCryptoServiceProvider())
                    {
                        entropyCreator.GetBytes(entropyBytes);
                    }
                    var cryptPassword = System.Security.Cryptography.ProtectedData.Protect(plaintextPassword, entropyBytes,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser);

                    // Entropy, encrypted password and username are written as a set under the
                    // credentials key, to be read back together by ApicClient.GetApicCredentials.
                    Registry.SetValue(ApicClient.ApicRegCredsKey, ApicClient.ApicRegEntropy, entropyBytes, RegistryValueKind.Binary);
                    Registry.SetValue(ApicClient.ApicRegCredsKey, ApicClient.ApicRegPassword, cryptPassword, RegistryValueKind.Binary);
                    Registry.SetValue(ApicClient.ApicRegCredsKey, ApicClient.ApicRegUsername, newSettings.Username.Trim(), RegistryValueKind.String);
                }
                else
                {
                    // clear the password and username if they exist in the registry (other than the bogus scvmm agent values)
                    var blankBytes = new byte[20];
                    Registry.SetValue(ApicClient.ApicRegCredsKey_v1_1, ApicClient.ApicRegEntropy, blankBytes, RegistryValueKind.Binary);
                    Registry.SetValue(ApicClient.ApicRegCredsKey_v1_1, ApicClient.ApicRegPassword, blankBytes, RegistryValueKind.Binary);
                    Registry.SetValue(ApicClient.ApicRegCredsKey_v1_1, ApicClient.ApicRegUsername, "", RegistryValueKind.String);
                    Logger.Writeline("Version 1.1 HCLU Registry Settings Cleared");
                    Registry.SetValue(ApicClient.ApicRegCredsKey, ApicClient.ApicRegEntropy, blankBytes, RegistryValueKind.Binary);
                    Registry.SetValue(ApicClient.ApicRegCredsKey, ApicClient.ApicRegPassword, blankBytes, RegistryValueKind.Binary);
                    Registry.SetValue(ApicClient.ApicRegCredsKey, ApicClient.ApicRegUsername, "", RegistryValueKind.String);
                    Logger.Writeline("Version 1.1 Registry Credentials Cleared");
                    Registry.SetValue(ApicClient.ApicRegCredsKey, ApicClient.ApicRegCertname, newSettings.certificateSubjectName.Trim(), RegistryValueKind.String);
                    ApicClient.ResetCert();
                }
                // The address list is written last in both modes, only after the credential values
                // above succeed.
                Registry.SetValue(ApicClient.ApicRegConnKey, ApicClient.ApicRegAddresses, newSettings.ApicAddresses.Trim(), RegistryValueKind.String);
            }
            catch (Exception e)
            {
                Logger.Writeline(string.Format("Exception : setting registry Failed. Exception Message {0}, HRESULT :{1} Details:\n {2}", e.Message, e.HResult.ToString(), e.ToString()));
                // Any registry write failure in this block is reported with a generic message, and
                // the details are logged.
                throw new WebException(
                    string.Format("SCVMM agent failed to update Registry settings. Check APIC settings and try again."));
            }

            // Now clean up cookies so that next request with new settings will create new cookies
            try
            {
                // A failure here is only logged and not rethrown, so the update still counts as
                // successful.
                ApicClient.ResetCookies(true); // Kill cookies and create a new ApicClient
            }
            catch (Exception e)
            {
                Logger.Writeline(
                    string.Format(
                        "Exception : ResetCookies Failed. Exception Message {0}, HRESULT :{1} Details:\n {2}",
                        e.Message,
                        e.HResult.ToString(),
                        e.ToString()));
            }

        }



        /// <summary>
        /// Reads the stored addresses, certificate name and credentials, each in its own try so
        /// that one missing value does not stop the others. ConnectionStatus ends as "NotFound",
        /// "Connected", or one error line per failed address. Unlike UpdateCredentials, a failed
        /// address does not stop the checks of the remaining ones.
        /// </summary>
        public static AdminSettings GetApicCredentialSettings()
        {
            bool certMode = false;
            Logger.Writeline("==> AdminSettingsController: GetApicCredentialSettings ");

            AdminSettings res = new AdminSettings();
            // This initial status is returned only if nothing below replaces it.
            res.ConnectionStatus = "NotConnected";

            try
            {
                res.ApicAddresses = ApicClient.GetApicAddressesInRegistry();
            }
            catch (Exception) { }

            try {
                res.certificateSubjectName = ApicClient.GetApicCertificateSubjectNameInRegistry();
                if (!string.IsNullOrEmpty(res.certificateSubjectName))
                {
                    Logger.Writeline("Setting certMode true.");
                    certMode = true;
                }
            } catch (Exception e)
            {
                Logger.Writeline("GetApicCertificateSubjectNameInRegistry: Failed with Exception MSG: {0} \n Details : {1}", e.Message, e.ToString());
            }
                
            
            string username;
            string passwrod;
            try {
                ApicClient.GetApicCredentials(out username, out passwrod);
                res.Username = username;
                res.Password = passwrod;
                // This is reported as not found only when there is neither a username nor a
                // certificate name. Certificate mode needs no stored password.
                if (string.IsNullOrEmpty(username) && !certMode) { 
                    Logger.Writeline("Registry APIc UserName and certMode both not found.");
                    res.ConnectionStatus = "NotFound";
                }

            } catch (Exception e)
            {
                Logger.Writeline("GetApicCredentials: Failed with Exception MSG: {0} \n Details : {1}", e.Message, e.ToString());
                // A failed credential read is tolerated in certificate mode, because the login
                // uses the certificate instead.
                if (!certMode)
                {
                    res.ConnectionStatus = "NotFound";
                }


            }

            if (res.ConnectionStatus == "NotFound") {
                Logger.Writeline("Neither Certificate nor Registry credential Found, returning connectionStatus set to {0}.", res.ConnectionStatus);
                // The password is cleared before return so that the response never carries it.
                res.Password = string.Empty; // in case it was there
                return res;
            }

            Logger.Writeline("Verifying APIC Credentials: ApicAddress {0} Username {1}", res.ApicAddresses, res.Username);

            // Reset to empty so that each failed address can append one line. It stays empty only
            // if every login succeeds.
            res.ConnectionStatus = string.Empty;
            var errStr = string.Empty;

            string[] splitWords = new string[] { ";", "," };
            string[] ApicAddresses = res.ApicAddresses.Split(splitWords, StringSplitOptions.RemoveEmptyEntries);

            // Try to login with the new credentials first:
            foreach (var ApicAddress in ApicAddresses)
            {
                try
                {
                    Logger.Writeline("Verifying APIC address {0}", ApicAddress);
                    if (!certMode)
                    {
                        ApicClient.Login(ApicAddress.Trim(), res.Username, res.Password);
                    }
                    else
                    {
                        ApicClient.TestCertLogin(ApicAddress.Trim(), res.certificateSubjectName);
                    }
                }
                catch (WebException webEx)
                {
                    Logger.Writeline(
                        string.Format(
                            "WebException: ApicClient.Login(addr {0}) Failed. Exception Message {1}, HRESULT :{2} Details:\n {3}",
                            ApicAddress,
                            webEx.Message,
                            webEx.HResult.ToString(),
                            webEx.ToString()));
                    errStr = string.Format("SCVMM agent failed to connect to APIC {0} with Error: {1}", 
                        ApicAddress.Trim(),
                        webEx.Message);
                    // With addresses a and b where only b fails, the status ends as "SCVMM agent
                    // failed to connect to APIC b with Error: ..." followed by a newline.
                    res.ConnectionStatus += errStr + "\n";
                    continue;
                }
                catch (HttpRequestException httpEx)
                {
                    Logger.Writeline(
                        string.Format(
                            "ApicClient.Login() Failed. HttpRequestException HRESULT :{0} Details:\n {1}",
                            httpEx.HResult.ToString(), httpEx.ToString()));
                    errStr = string.Format("SCVMM agent failed to connect to APIC {0} with Error: {1}", 
                        ApicAddress.Trim(),
                        httpEx.Message);
                    res.ConnectionStatus += errStr + "\n";
                    continue;
                }
                catch (Exception e)
                {
                    Logger.Writeline(
                        string.Format(
                            "ApicClient.Login() Failed. Exception HRESULT :{0} Details:\n {1}",
                            e.HResult.ToString(), e.ToString()));
                    errStr = string.Format("SCVMM agent failed to connect to APIC {0} with Error: {1}", 
                        ApicAddress.Trim(),
                        e.Message);
                    res.ConnectionStatus += errStr + "\n";
                    continue;
                }
            }

            // "Connected" is set only when no address added an error line.
            if (string.IsNullOrEmpty(res.ConnectionStatus)) {
                res.ConnectionStatus = "Connected";
            }

            Logger.Writeline("ApicClient.Login() Success.");
            // The password is cleared here as well, whatever the connection result.
            res.Password = string.Empty;
            return res;
        }

        /// <summary>
        /// Adds every value name under the excluded-clouds key to the caller's set, and returns
        /// that same set object. If the key is missing, the set comes back unchanged. Names already
        /// in the set are not added again.
        /// </summary>
        public static HashSet<string> GetExcludedClouds(HashSet<string> excludedClouds)
        {
            using (var excludedCloudsRegKey =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        ApicRegExcludedCloudsKeyPath, true))
            {
                // Throwing exception if Reg Key didnt find it might break other flows,
                // hence avoiding it for now.
                if (excludedCloudsRegKey != null)
                {
                    var valueNames = excludedCloudsRegKey.GetValueNames();
                    foreach (var cloudName in valueNames)
                    {
                        if (!excludedClouds.Contains(cloudName))
                        {
                            excludedClouds.Add(cloudName);
                        }
                    }
                }
            }
            return excludedClouds;
        }

        /// <summary>
        /// Value names and values both hold the cloud name. Adding calls Registry.SetValue with the
        /// full HKCU path, which creates the key if it is missing. Deleting removes the value only
        /// when it is already present.
        /// </summary>
        public static void UpdateVMMOnlyExcludedClouds(string cloudName, bool isDelete)
        {
            if (!isDelete)
            {
                Logger.Writeline("Adding to VMM Only excluded clouds {0}", cloudName);
            }
            else
            {
                Logger.Writeline("Deleting from VMM Only excluded clouds {0}", cloudName);
            }

            if (isDelete)
            {
                // Registry.GetValue returns null when the key or the value is missing, and the
                // empty check below then skips the delete.
                var cloudNameVal = ((string)Microsoft.Win32.Registry.GetValue(
                                                ApicRegExcludedCloudsKeyFullPath, cloudName, null));
                if (string.IsNullOrEmpty(cloudNameVal))
                {
                    //Deleting from reg an key that doesnt exist in the first place.
                    return;
                }

                using (var excludedCloudsRegKey =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        ApicRegExcludedCloudsKeyPath, true))
                {
                    // The earlier check means the value exists here, so DeleteValue does not fail
                    // on a missing name.
                    excludedCloudsRegKey.DeleteValue(cloudName);
                }
            }
            else
            {
                Microsoft.Win32.Registry.SetValue(
                    ApicRegExcludedCloudsKeyFullPath,
                    cloudName,
                    cloudName, // Using Cloud name again for value for debugability
                    RegistryValueKind.String);
            }
        }
    }
}
