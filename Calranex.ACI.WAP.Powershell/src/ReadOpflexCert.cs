/*
 * Opens a password-protected PFX file and emits its certificate, without the private key, as a
 * single PEM-formatted string.
 */
using System;
using System.Management.Automation;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CERTENROLLLib;
namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommunications.Read, "ApicOpflexCert")]
    public class ReadOpflexCert : PSCmdlet
    {
        private string pfxfile;
        [Parameter(Mandatory = true, Position = 0, HelpMessage = "Specify full path to the PFX file.")]
        public string PfxFile
        {
            get
            {
                return this.pfxfile;
            }
            set
            {
                this.pfxfile = value;
            }
        }
        private SecureString pfxpassword;
        [Parameter(Mandatory = true, Position = 1, HelpMessage = "Specify PFX password.")]
        public SecureString PfxPassword
        {
            get
            {
                return this.pfxpassword;
            }
            set
            {
                this.pfxpassword = value;
            }
        }
        protected override void ProcessRecord()
        {
            // Opening the file throws if it cannot be read or the password does not match. With no
            // catch here, that stops the cmdlet.
            X509Certificate2 certificate = new X509Certificate2(pfxfile, pfxpassword);

            // X509ContentType.Cert exports only the DER-encoded public certificate, leaving out
            // the private key.
            byte[] certData = certificate.Export(X509ContentType.Cert);
            // InsertLineBreaks wraps the Base64 text every 76 characters, as PEM bodies expect.
            var RawCert = System.Convert.ToBase64String(certData, Base64FormattingOptions.InsertLineBreaks);
            // The BEGIN and END marker lines are joined to the body with newline characters only.
            var certString = "-----BEGIN CERTIFICATE-----\n" + RawCert + "\n-----END CERTIFICATE-----";
            WriteObject(certString);
        }
    }
}
