/*
 * Holds the admin-side connection helpers. A static server name set by Set-ACIWAPAdminLogin
 * determines the authentication and API endpoints. Connect uses those endpoints to build an
 * ACIClient. GetSessionAciClient retrieves the stored client for every other admin cmdlet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Calranex.ACI.WAP.ApiClient;

namespace Calranex.ACI.WAP.Powershell
{
    class AdminUtils
    {
        public static string ACI_ADMIN_CLIENT_OBJ_NAME = "AciAdminConnection";

        /// <summary>
        /// Static, so the value is shared by every cmdlet in the process until UpdateWapServer
        /// replaces it. Null means localhost.
        /// </summary>
        static string wapServer = null;
        private static string adminAuthEndpoint
        {
            get
            {
                if (string.IsNullOrEmpty(wapServer))
                {
                    return "https://localhost:30072";
                }
                else
                {
                    if (wapServer.StartsWith("https://"))
                        wapServer = wapServer.Remove(0, 8);
                    if (wapServer.Contains(":"))
                        return "https://" + wapServer;
                    else
                        return "https://" + wapServer + ":30072";
                }
            }
        }
        private static string adminApiEndpoint
        {
            get
            {
                if (string.IsNullOrEmpty(wapServer))
                {
                    return "https://localhost:30004";
                }
                else
                {

                    if (wapServer.StartsWith("https://"))
                        wapServer = wapServer.Remove(0, 8);
                    if (wapServer.Contains(":"))
                        return "https://" + wapServer;
                    else
                        return "https://" + wapServer + ":30004";
                }

            }
        }
        public static void UpdateWapServer(String server)
        {
            wapServer = server;
        }

        public static ACIClient GetSessionAciClient(PSCmdlet cmdlet)
        {
            var AciSessionVariable = cmdlet.SessionState.PSVariable.Get(AdminUtils.ACI_ADMIN_CLIENT_OBJ_NAME);
            // A missing variable and a variable holding null are treated alike, and both raise the
            // exception below.
            ACIClient conn = AciSessionVariable == null ? null : (ACIClient)AciSessionVariable.Value;
            if (conn == null)
                throw new PSInvalidOperationException("Failed to find a connection to WAP ACI Plugin");
            return conn;
        }


        public static ACIClient Connect(string domainName, string username, string password)
        {
            // A key is first obtained from the authentication endpoint, then used to create a
            // client bound to the separate API endpoint. Both endpoints read the same static
            // server name.
            string key = TokenIssuer.GetWindowsAuthToken(AdminUtils.adminAuthEndpoint, domainName, username, password, true);
            ACIClient client = new ACIClient(new Uri(AdminUtils.adminApiEndpoint), key);
            return client;
        }

    }
}
