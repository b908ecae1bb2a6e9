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
    /// <summary>
    /// This cmdlet will get the APIC credential settings from the given SCVMM agent service.
    /// </summary>
    /// 

    [Cmdlet(VerbsCommon.Get, "ApicCredentials")]
    public class GetApicCredentials : PSCmdlet
    {
        string scvmm;
       
        [Parameter(Mandatory = true, Position = 1, 
            HelpMessage = "Specify SCVMM server's name or ip address. This cmdlet will Set APIC credentials on this specified scvmm server.")]
        public string SCVMM
        {
            get { return scvmm; }
            set { scvmm = value; }
        }


        /// This method will be called for each input received from the pipeline to this cmdlet; if no input is received, this method is not called
        /// 
        /// 
        /// protected override void ProcessRecord() 
        /// Reads the APIC credential settings from the SCVMM agent service and writes them to the pipeline.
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

        private AdminSettings GetAObjectFromXml(string xmlString)
        {
            // deserialize the result string with ADminsetting DataContract 
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xmlString);
            Calranex.ACI.WAP.ApiClient.DataContracts.AdminSettings adminSettings = new Calranex.ACI.WAP.ApiClient.DataContracts.AdminSettings();
            bool found = false;
            XmlNodeList list = doc.GetElementsByTagName("AdminSettings");
            foreach (XmlNode node in list)
            {
                foreach (XmlNode n in node)
                {
                    if (String.Compare(n.Name, "EndpointAddress", true) == 0)
                    {
                        adminSettings.EndpointAddress = n.InnerText;
                    }
                    if (String.Compare(n.Name, "Username", true) == 0)
                    {
                        adminSettings.Username = n.InnerText; found = true;
                    }
                    if (String.Compare(n.Name, "Password", true) == 0)
                    {
                        adminSettings.Password = n.InnerText;
                    }

                    if (String.Compare(n.Name, "ApicAddresses", true) == 0)
                    {
                        adminSettings.ApicAddresses = n.InnerText; found = true;
                    }
                    if (String.Compare(n.Name, "ConnectionStatus", true) == 0)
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
