/*
 * Holds process-wide settings and helpers shared by the tenant cmdlets. It keeps a server name and
 * user id set through the Update methods, builds endpoint URLs from that server, and looks up
 * client objects stored as PowerShell session variables. The server must be set before a token or
 * REST client is made, because the endpoints read it at call time. The user id must be set before
 * subscriptions are listed.
 */
using System;
using Calranex.ACI.WAP.Contracts.DataContracts;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.Contracts;
using System.Security;
using Microsoft.Win32;
using System.Collections.Generic;

namespace Calranex.ACI.WAP.Powershell
{
    class TenantUtils
    {
        /// <summary>
        /// Names of the session variables that must hold the ACI and tenant clients; the GetSession
        /// methods read them.
        /// </summary>
        public static string ACI_CLIENT_OBJ_NAME = "AciConnection";
        public static string TENANT_CLIENT_OBJ_NAME = "TenantConnection";
        private static string wapServer;
        private static string userId;
      

        private static string tenantAuthEndpoint
        {
            get
            {
                if (String.IsNullOrEmpty(wapServer))
                {
                    return "https://localhost:30071";
                }
                else
                {
                    if (wapServer.StartsWith("https://"))
                    {
                        wapServer = wapServer.Remove(0, 8);
                    }
                    if (wapServer.Contains(":"))              
                    {
                        return "https://" + wapServer;
                    }
                    else
                    {
                        return "https://" + wapServer + ":30071";
                    }
                }
            }
        }       

        /// <summary>
        /// Same rules with port 30005. A server given with its own port therefore yields the same
        /// URL for both endpoints.
        /// </summary>
        private static string tenantApiEndpoint
        {
            get
            {
                if (String.IsNullOrEmpty(wapServer))
                {
                    return "https://localhost:30005";
                }
                else
                {
                    if (wapServer.StartsWith("https://"))
                    {
                        wapServer = wapServer.Remove(0, 8);
                    }
                    if (wapServer.Contains(":"))
                    {
                        return "https://" + wapServer;
                    }
                    else
                    {
                        return "https://" + wapServer + ":30005";
                    }
                }
            }
        }       
    

    public static void UpdateWapServer(string server)
        {

            // Static, so the value is shared by every cmdlet in the process until it is set again.
            TenantUtils.wapServer = server;
           
        }

        public static void UpdateUserId(string user)
        {
            TenantUtils.userId = user;

        }

        public static ACIClient GetSessionAciClient(PSCmdlet cmdlet)
        {
            // GetValue returns null when the variable does not exist, and that null is turned into
            // the exception below; a value of another type fails the cast instead.
            ACIClient client = (ACIClient)
                cmdlet.SessionState.PSVariable.GetValue(ACI_CLIENT_OBJ_NAME);
            if (client == null)
            {
                throw new PSInvalidOperationException("Failed to find a connection to WAP ACI Plugin");
            }
            return client;
        }

        public static TenantManagementClient GetSessionTenantApiClient(PSCmdlet cmdlet)
        {
            TenantManagementClient client = (TenantManagementClient)
                cmdlet.SessionState.PSVariable.GetValue(TENANT_CLIENT_OBJ_NAME);
            if (client == null)
            {
                throw new PSInvalidOperationException("Failed to find a connection to WAP Tenant API");
            }
            return client;
        }

        public static string GetAuthToken(string username, string password)
        { 
            // The endpoint is read at this moment, so UpdateWapServer must already have run for a
            // non-local server.
            string token = TokenIssuer.GetMembershipAuthToken(TenantUtils.tenantAuthEndpoint, username, password, CertificateValidation.Enabled);
            return token;
        }

        public static ACIClient GetACIRestClient(string token)
        {  
            // Both REST clients share the API endpoint and the same token.
            ACIClient client = new ACIClient(new Uri(TenantUtils.tenantApiEndpoint), token);
            return client;
        }

        public static TenantManagementClient GetTenantApiRestClient(string token)
        {
            TenantManagementClient client = new TenantManagementClient(new Uri(TenantUtils.tenantApiEndpoint), token);
            return client;
        }

        public static Subscription GetSubscription(string subscriptionId, PSCmdlet cmdlet)
        {
            var tenantClient = GetSessionTenantApiClient(cmdlet);
            // Result blocks, and a failed call surfaces as an AggregateException.
            return tenantClient.GetSubscriptionAsync(subscriptionId).Result;
        }

        public static SubscriptionList GetSubscriptionList(PSCmdlet cmdlet)
        {
            var tenantClient = GetSessionTenantApiClient(cmdlet);
            // Uses the stored user id, which is null until UpdateUserId runs.
            var tenantSubs = tenantClient.ListSubscriptionsAsync(TenantUtils.userId).Result;
            return tenantSubs;
        }
        
        public static string ConvertToUnsecureString(SecureString securePassword)
        {
            if (securePassword == null)
                throw new ArgumentNullException("securePassword");
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                // The secure text is copied to unmanaged memory only long enough to build a
                // managed string. The finally block zeroes and frees that buffer even if the
                // conversion throws. The returned string itself is ordinary managed text.
                unmanagedString = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                String returnString = System.Runtime.InteropServices.Marshal.PtrToStringUni(unmanagedString);
                return returnString;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }      
     
   }
}
