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
    /// Supported methods:  1)-opflex agent status per HostName
    /// 
    /// 
    /// 1)-Get-ACIScvmmOpflexInfo 
    /// --Get Opflex agent status from specfied HostName for a particular specific SCVMM 
    /// 
    /// Usage :    PS> Get-ACIScvmmOpflexInfo –SCVMM –HostNames 
    /// -- Parameters :  
    /// SCVMM      -- SCVMM server IP or name
    /// HostNames  --  endhost list connected to SCVMM( Format: Comma seperated host list)
    /// 
    /// Examples
    /// PS> Get-ACIScvmmOpflexInfo –SCVMM  -HostName  
    /// -- get Opflex agent status from specified endhost HostName 
    /// 
    [Cmdlet(VerbsCommon.Get, "ACIScvmmOpflexInfo")]
    public class GetOpflexInfo : PSCmdlet
    {
        // cmdlet Properties ....      SCVMM and array of HostName 
        string scvmm;
        string[] hostNameArray=null;

        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = true, Position = 1,
            HelpMessage = "Specify SCVMM server's name or ip address. This cmdlet will execute and retrieve opflex agent status on this scvmm for specified hostName(s).")]
        public string SCVMM
        {
            get { return scvmm; }
            set { scvmm = value; }
        }
        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = true, Position = 2, 
             HelpMessage = "Specify list of host Server's fully qualified name. Multiple host name should be seperated with comma or semicolon.")]
        public string[] HostNames
        {
            get { return hostNameArray; }
            set { hostNameArray = value; }
        }

        private HostOpflexInfo GetOpflexObjectFromXml(string xmlString)
        {
            // deserialize the result string with Opflex agent status DataORstatuscontract for the endhost 
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xmlString);
            HostOpflexInfo opflexstatus = new HostOpflexInfo();
            bool foundOpflex = false;
            XmlNodeList list = doc.GetElementsByTagName("HostOpflexInfo");
            foreach (XmlNode node in list)
                foreach (XmlNode n in node)
                {
                    if (String.Compare(n.Name, "HostName", true) == 0)
                    {
                        opflexstatus.HostName = n.InnerText; foundOpflex = true;
                    }
                    if (String.Compare(n.Name, "VtepIpAddress", true) == 0)
                    {
                        opflexstatus.VtepIpAddress = n.InnerText; foundOpflex = true;
                    }
                    if (String.Compare(n.Name, "VtepMacAddress", true) == 0)
                    {
                        opflexstatus.VtepMacAddress = n.InnerText; foundOpflex = true;
                    }
                    if (String.Compare(n.Name, "Status", true) == 0)
                    {
                        opflexstatus.Status = n.InnerText;
                    }
                    if (String.Compare(n.Name, "LastError", true) == 0)
                    {
                        opflexstatus.LastError = n.InnerText;
                    }
                    if (String.Compare(n.Name, "SCVMM", true) == 0)
                    {
                        opflexstatus.SCVMM = n.InnerText;
                    }

                    if (String.Compare(n.Name, "ConnectedLeafs", true) == 0)
                    {
                        opflexstatus.ConnectedLeafs = n.InnerText;
                    }
                    if (String.Compare(n.Name, "LastHB", true) == 0)
                    {
                        opflexstatus.LastHB = n.InnerText;
                    }
                    if (String.Compare(n.Name, "ConnectionStatus", true) == 0)
                    {
                        opflexstatus.ConnectionStatus = n.InnerText;
                    }
                }
            if (foundOpflex)
            {
                return opflexstatus;
            }
            return null;
        }

        // This method will be called for each input received from the pipeline to this cmdlet; if no input is received, this method is not called
        /// 
        /// 
        /// protected override void ProcessRecord() 
        /// Queries the SCVMM agent service for the opflex agent status of each given host and writes it to the pipeline.
        /// 
        protected override void ProcessRecord()
        {
            foreach (var name in hostNameArray)
            {
                // Create the web request
                string connectionString = "https://" + scvmm + ":8730/ApicVMMService/GetAciScvmmOpflexInfo/"+name.Trim() ;
                try
                {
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
                                    string msg = "\"" + name + "\" Not Found in SCVMM " + scvmm;
                                    throw new InvalidOperationException(msg);
                                }
                                var opflexInfo = GetOpflexObjectFromXml(result);
                                if (opflexInfo == null)
                                {
                                    Console.WriteLine("No OpflexInfo found on HostName {0}", name);
                                }
                                else
                                {
                                    WriteObject(opflexInfo);
                                }
                            }

                        }
                    }
                }
                catch (WebException wex)
                {
                    var err = "\"" + name + "\" Not Found";
                    WriteError(new ErrorRecord(wex, err, ErrorCategory.InvalidArgument, name));
                }
                catch (Exception thrownException)
                {
                    var errorDetail = "\"" + name + "\" Not Found";
                    WriteError(new ErrorRecord(thrownException, errorDetail, ErrorCategory.InvalidArgument, name));
                }
            }
        }
    }

}
