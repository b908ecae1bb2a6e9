#region Using Directives
using System;
using System.IO;
using System.Net;
using System.Management.Automation;                 // Windows PowerShell namespace.

using Calranex.ACI.WAP.ApiClient.DataContracts;        // Adaped from In-Guest Team work.
using System.Runtime.Serialization;      // used by Data Contracts
using Calranex.ACI.Apic.RestClient;            // for ApicClient class
using Calranex.ACI.Utils.Logger;


#endregion  // Using Directives


namespace Calranex.ACI.SCVMM.PowerShell
{
    /// Supported methods:  1)-Apic Credentials/Connection Settings
    /// 
    /// 
    /// 1)-Set Apic Connection Settings
    /// --Set the Apic Connection Settings to current set of SCVMM agent service. 
    /// Note:   only Valid APIC Administrator's Login Credentials are used here.
    /// 
    /// Usage :    PS> Set-ApicConnInfo –SCVMM –ApicNameOrIPAddress –CertificateSubjectName 
    ///    Attributes :    SCVMM => Given SCVMM server’s IP address for connection. Defaults to localhost 127.0.0.1
    /// 
    /// -ApicNameOrIPAddress -- APIC IP address or name 
    /// -CertificateSubjectName -- Certificate name uploaded to the SCVMM server
    ///
    /// Examples 
    /// PS-> Set-ApicConnInfo  –SCVMM  -ApicNameOrIPAddress -CertificateSubjectName 
    ///     - Set Apic Credential on remote SCVMM for all settings.
    ///    
    /// 
    [Cmdlet(VerbsCommon.Set, "ApicConnInfo")]
    public class SetApicConnInfo : PSCmdlet
    {
        string scvmm = "127.0.0.1";
        string apicNameOrAddress;
        string certificateSubjectName;


        //  cmdlet Properties ....  
        [Parameter(Mandatory = false, Position = 1, 
            HelpMessage = "Specify SCVMM server's name or ip address. This cmdlet will Set APIC Connection Settings on this specified SCVMM server.  If not specified, connection will be over 127.0.0.1")]
        public string SCVMM
        {
            set { scvmm = value; }
            get { return scvmm; }
        }

        [Parameter(Mandatory = true, Position = 2, HelpMessage = "Specify Apic DNS Name Or IPAddress.")]
        public string ApicNameOrIPAddress
        {
            get { return apicNameOrAddress; }
            set { apicNameOrAddress = value; }
        }
       
        [Parameter(Mandatory = true, Position = 3, HelpMessage="Specify Certificate subject name for APIC connection).")]
        public string CertificateSubjectName
        {
            get { return certificateSubjectName; }
            set { certificateSubjectName = value; }
        }

        /// This method will be called for each input received from the pipeline to this cmdlet; if no input is received, this method is not called
        /// 
        /// 
        /// protected override void ProcessRecord() 
        /// Posts the APIC connection settings to the SCVMM agent service and reports the outcome.
        /// 

        protected override void ProcessRecord()
        {
            string actionmsg = string.Empty;
            try
            {

                // Create the web request
                string connectionString = "https://" + scvmm + ":8730/ApicVMMService/SetApicCredentials";
                Uri myUri = new Uri(connectionString);
                HttpWebRequest request = WebRequest.Create(myUri) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/xml";

                // From (in-guest team implementation ) add the data contract in the body .... 
                AdminSettings apicCredentials = new AdminSettings();

                apicCredentials.EndpointAddress = "Called_from_SCVMMM_PS";
                apicCredentials.ApicAddresses = Logger.GetEnglishString(apicNameOrAddress, isLogSafeString: true);
                apicCredentials.certificateSubjectName = Logger.GetEnglishString(certificateSubjectName,isLogSafeString: true);
                
                string settingschema = ApicClient.Serialize<AdminSettings>(apicCredentials);
                // quick hack to overcome the namespace 
                var ns = "<AdminSettings xmlns=\"http://schemas.microsoft.com/windowsazure\" >";
                var newXml = settingschema.Replace("<AdminSettings>", ns);
                // 
                byte[] data = System.Text.Encoding.UTF8.GetBytes(newXml);
                request.ContentLength = data.Length;

                Stream reqStream = request.GetRequestStream();
                reqStream.Write(data, 0, data.Length);
                reqStream.Close();

                // Get response bodyt  
                using (var res = (HttpWebResponse)request.GetResponse())
                {
                    if (res.StatusCode.ToString() == HttpStatusCode.OK.ToString())
                    {
                        // get value message to users
                        actionmsg = "Apic Credential is successfully set to APIC SCVMM service agent.";
                        WriteObject(actionmsg);
                    }
                    else
                    {
                        actionmsg = String.Format("Failed cmdlet with Error: " + res.StatusCode.ToString());
                        WriteObject(actionmsg);
                    }

                }
            }
            catch (WebException wex)
            {
                var error = string.Format("Failed cmdlet with Error: Invalid APIC Connection Settings.");
                WriteObject(error);
                WriteError(new ErrorRecord(wex, error, ErrorCategory.InvalidArgument, null));
                WriteVerbose(String.Format("Failed Error Message: {0} \n Status Code: {1}.", wex.Message, wex.Status));
            }
            catch (Exception thrownException)
            {
                var error = string.Format("Failed cmdlet with Error: Invalid APIC credential.");
                WriteObject(error);
                WriteError(new ErrorRecord(thrownException, error, ErrorCategory.InvalidArgument, null));
                WriteVerbose(String.Format("Failed Error Message: {0}.", thrownException.Message));

            }

        }

    }
}
