/*
 * Signs in and keeps the resulting clients in the PowerShell session. The WapServer and Username
 * setters push their values into TenantUtils as soon as PowerShell binds the parameters, before
 * ProcessRecord runs. ProcessRecord converts the SecureString to a plain string and gets an auth
 * token for the user. From that token it builds an ACI client and a tenant management client, and
 * stores both as session variables under names taken from TenantUtils, so they outlive this call.
 * Failures become a non-terminating error whose id is the exception message.
 */
using System;
using System.Net;
using Calranex.ACI.WAP.ApiClient;
using System.Management.Automation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Calranex.ACI.WAP.Contracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Set, "ACIWAPLogin")]
    public class SetACIWAPLogin : PSCmdlet
    {
        string wapServer;
        string username;
        System.Security.SecureString password;
        
        [Parameter(Mandatory = false)]
        public string WapServer
        {
            get { return wapServer; }
            set { 
                // Runs at parameter binding, so the server is recorded in TenantUtils even when
                // the login below fails.
                wapServer = value;
                TenantUtils.UpdateWapServer(wapServer);
            }
        }
        [Parameter(Mandatory = true)]
        public string Username
        {
            get { return username; }
            set { 
                // Also runs at binding; the user id is recorded before any token is requested.
                username = value;
                TenantUtils.UpdateUserId(username);
            }
        }
        [Parameter(Mandatory = true)]
        public System.Security.SecureString Password
        {
            get { return password; }
            set { password = value; }
        }
        protected override void ProcessRecord()
        {
            try
            {
                string p = TenantUtils.ConvertToUnsecureString(password);
                string token = TenantUtils.GetAuthToken(username, p);
                ACIClient c = TenantUtils.GetACIRestClient(token);
                // The ACI client is stored before the tenant client is built, so a failure in
                // GetTenantApiRestClient leaves the new ACI client in the session.
                SessionState.PSVariable.Set(TenantUtils.ACI_CLIENT_OBJ_NAME, c);
                TenantManagementClient tc = TenantUtils.GetTenantApiRestClient(token);
                SessionState.PSVariable.Set(TenantUtils.TENANT_CLIENT_OBJ_NAME, tc);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to connect to ACI endpoint in Azure pack {0}", e);
                WriteError(new ErrorRecord(e, e.Message, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
