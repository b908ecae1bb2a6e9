/*
 * Logs an administrator into the ACI endpoint and stores the resulting client in a session
 * variable. The other admin cmdlets read that variable through AdminUtils.GetSessionAciClient, so
 * this cmdlet must run first in the session. An optional server name changes the static endpoint
 * host that AdminUtils uses for this and later connections.
 */
using System;
using System.Management.Automation;
using System.Security;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Calranex.ACI.WAP.ApiClient;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Set, "ACIWAPAdminLogin")]
    public class SetACIWAPAdminLogin:PSCmdlet
    {
        string username;
        string wapServer;
        SecureString password;
        string domain;

        [Parameter(Mandatory = false)]
        public string WapServer
        {
            get { return wapServer; }
            set {
                wapServer = value;
                // The endpoint host is updated during parameter binding, before ProcessRecord.
                // Because the value is static, it persists for later logins in the same process.
                // Omitting WapServer leaves the previous value in place.
                AdminUtils.UpdateWapServer(wapServer);
            }
        }

        [Parameter(Mandatory = true)]
        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        [Parameter(Mandatory = true)]
        public SecureString Password
        {
            get { return password; }
            set { password = value; }
        }

        [Parameter(Mandatory = true)]
        public string Domain
        {
            get { return domain; }
            set { domain = value; }
        }

        protected override void ProcessRecord()
        {
            try
            {
                string pwd = TenantUtils.ConvertToUnsecureString(password);
                ACIClient conn = AdminUtils.Connect(domain, username,pwd);
                // Stores the connection under the shared variable name, replacing any connection
                // from an earlier login.
                SessionState.PSVariable.Set(AdminUtils.ACI_ADMIN_CLIENT_OBJ_NAME, conn);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed to connect to ACI endpoint in Azure pack {0}", e);
                // No client exists when the connection fails, so the exception message itself
                // serves as the error id.
                WriteError(new ErrorRecord(e, e.Message, ErrorCategory.InvalidOperation, null));

            }
        }
    }
}
