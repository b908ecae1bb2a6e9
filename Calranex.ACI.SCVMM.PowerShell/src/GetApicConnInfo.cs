#region Using Directives
using System;
using System.IO;
using System.Net;
using System.Management.Automation;                 // Windows PowerShell namespace.

using Calranex.ACI.WAP.ApiClient.DataContracts;        // Adaped from In-Guest Team work.
using Calranex.ACI.Apic.RestClient;            // for ApicClient class
using System.Xml;

#endregion  // Using Directives


namespace Calranex.ACI.SCVMM.PowerShell
{
    /// Supported methods:  1)-Apic Credentials/Connection Settings
    /// 
    /// 
    /// 1)-Get Apic Connection Settings and Credentials
    /// --Get the Apic Connection Settings for current set of SCVMM agent service. 
    /// Note:   only Valid APIC Administrator's Login Credentials are show here.
    /// 
    /// Usage :    PS> Get-ApicConnInfo –SCVMM 
    /// 
    /// Attributes : SCVMM => Given SCVMM server’s IP address for connection. If not given, localhost 127.0.0.1 is used.
    ///              - This usage is normally applied on the current SCVMM server Configuration !!! 
    /// 
    /// 
    /// Examples
    /// PS> Get-ApicConnInfo –SCVMM
    /// - get current Apic connections settings for 127.0.0.1
    /// 
    [Cmdlet(VerbsCommon.Get, "ApicConnInfo")]
    public class GetApicConnInfo : PSCmdlet
    {
        //  cmdlet Properties ....     
        string scvmm = "127.0.0.1";
        [Parameter(Mandatory = false, Position = 1, HelpMessage = "Specify SCVMM server's name or ip address. This cmdlet will Set APIC Connection Settings on this specified SCVMM server. If not specified, connection will be over 127.0.0.1")]
        public string SCVMM
        {
            set { scvmm = value; }
            get { return scvmm; }
        }


        // This method will be called for each input received from the pipeline to this cmdlet; if no input is received, this method is not called
        /// 
        /// 
        /// protected override void ProcessRecord() 
        /// Reads the APIC connection settings from the SCVMM agent service and writes them to the pipeline.
        /// 
        protected override void ProcessRecord()
        {
            try
            {
                // Create the web request
                string connectionString = "https://" + scvmm.Trim() + ":8730/ApicVMMService/GetApicCredentials";

                // Create the web request  - hardcning as there is no way to get the settings from the SCVMM agent!!
                Uri myUri = new Uri(connectionString);
                HttpWebRequest request = WebRequest.Create(myUri) as HttpWebRequest;
                request.Method = "GET";

                // Get response bodyt  
                using (HttpWebResponse res = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream dataStream = res.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(dataStream))
                        {
                            var result = sr.ReadToEnd().Trim();
                            if (String.IsNullOrEmpty(result))
                            {
                                string msg = "\"" + scvmm + "\" does not have valid APIC credential settings.";
                                throw new InvalidOperationException(msg);
                            }
                            // deserialize the result string with ADminsetting DataContract 
                            var apicCredentialSettings = GetAObjectFromXml(result);
                            if (apicCredentialSettings == null ||
                                apicCredentialSettings.ConnectionStatus == "NotFound")
                            {
                                Console.WriteLine("No Valid apic credential settings Or APIC certificate found on SCVMM {0}", scvmm);
                            }
                            else
                            {
                                // get value message to users
                                WriteObject(apicCredentialSettings);
                            }

                        }

                    }
                }
            }
            catch (WebException wex)
            {
                var detailms = "Exception: Failed to get apic credential settings from \"" + scvmm + "\".";
                var webResponse = wex.Response as HttpWebResponse;
                if (webResponse != null)
                {
                    detailms = detailms + "WebException StatusCode: " + webResponse.StatusCode;
                }
                WriteError(new ErrorRecord(wex, detailms, ErrorCategory.InvalidArgument, scvmm));
            }
            catch (Exception thrownException)
            {
                var errorDetail = "Exception: Failed to get apic credential settings from \"" + scvmm + "\".";
                WriteError(new ErrorRecord(thrownException, errorDetail, ErrorCategory.InvalidArgument, scvmm));
            }

        }

        private Calranex.ACI.WAP.ApiClient.DataContracts.AdminSettings GetAObjectFromXml(string xmlString)
        {
            // deserialize the result string with AdminSettings DataContract 
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xmlString);
            Calranex.ACI.WAP.ApiClient.DataContracts.AdminSettings adminSettings =
                                new Calranex.ACI.WAP.ApiClient.DataContracts.AdminSettings();
            bool found = false;
            XmlNodeList list = doc.GetElementsByTagName("AdminSettings");
            foreach (XmlNode node in list)
            {
                foreach (XmlNode n in node)
                {
                    if (string.Compare(n.Name, "EndpointAddress", true) == 0)
                    {
                        adminSettings.EndpointAddress = n.InnerText;
                    }
                    if (string.Compare(n.Name, "Username", true) == 0)
                    {
                        adminSettings.Username = n.InnerText;
                        found = true;
                    }
                    if (string.Compare(n.Name, "Password", true) == 0)
                    {
                        adminSettings.Password = n.InnerText;
                    }
                    if (string.Compare(n.Name, "certificateSubjectName", true) == 0)
                    {
                        adminSettings.certificateSubjectName = n.InnerText;
                        found = true;
                    }
                    if (string.Compare(n.Name, "ApicAddresses", true) == 0)
                    {
                        adminSettings.ApicAddresses = n.InnerText; found = true;
                    }
                    if (string.Compare(n.Name, "ConnectionStatus", true) == 0)
                    {
                        adminSettings.ConnectionStatus = n.InnerText;
                    }
                }
            }
            if (found)
            {
                return adminSettings;
            }
            return null;
        }
    }

}
