/*
 * Creates a self-signed certificate and a 2048-bit key pair through the Windows certificate
 * enrollment COM library, then saves them as a password-protected PFX file next to the executing
 * assembly. The eight mandatory positional parameters supply the subject fields, the validity
 * window and the export password. ProcessRecord calls CreateSelfSignedCertificate, which builds
 * the key, subject, extensions and self-signed request, installs the certificate in the machine
 * context and returns it as an exportable X509Certificate2. ProcessRecord then exports it again
 * under the caller's password, writes OpflexAgent.pfx and emits the file's full path.
 */
using System;
using System.Management.Automation;
using System.Reflection;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CERTENROLLLib;
namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.New, "ApicOpflexCert")]
    public class NewOpflexCert : PSCmdlet
    {
        /// <summary>
        /// Copied unchanged into the certificate's NotBefore in CreateSelfSignedCertificate;
        /// NotAfter comes from validnotafter the same way.
        /// </summary>
        private DateTime validnotbefore;
        [Parameter(Mandatory = true, Position = 0, HelpMessage = "Specify start date when the SSL certificate is considered valid.")]
        [ValidateNotNullOrEmpty()]
        public DateTime ValidNotBefore
        {
            get
            {
                return this.validnotbefore;
            }
            set
            {
                this.validnotbefore = value;
            }
        }
        private DateTime validnotafter;
        [ValidateNotNullOrEmpty()]
        [Parameter(Mandatory = true, Position = 1, HelpMessage = "Specify date when the SSL certificate is considered expired.")]
        public DateTime ValidNotAfter
        {
            get
            {
                return this.validnotafter;
            }
            set
            {
                this.validnotafter = value;
            }
        }
        /// <summary>
        /// Used only when ProcessRecord exports the file. The intermediate PFX inside
        /// CreateSelfSignedCertificate is created and reloaded with an empty password instead.
        /// </summary>
        private SecureString pfxpassword;
        [Parameter(Mandatory = true, Position = 2, HelpMessage = "Specify PFX password).")]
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
        /// <summary>
        /// Becomes the E= part, which is the last component of the subject string.
        /// </summary>
        private string email;
        [ValidateNotNullOrEmpty()]
        [Parameter(Mandatory = true, Position = 3, HelpMessage = "Specify the email address used in the certificate. This cmdlet will create a certificate and private key pair packaged in a PFX file for use on your APIC.")]
        public string Email
        {
            get
            {
                return this.email;
            }
            set
            {
                this.email = value;
            }
        }
        /// <summary>
        /// Country, State, Locality and Organization fill the C, S, L and O parts of the subject,
        /// in that order, after the fixed CN.
        /// </summary>
        private string country;
        [ValidateNotNullOrEmpty()]
        [Parameter(Mandatory = true, Position = 4, HelpMessage = "Specify the Country field in the subject of the SSL certificate.")]
        public string Country
        {
            get
            {
                return this.country;
            }
            set
            {
                this.country = value;
            }
        }
        private string state;
        [ValidateNotNullOrEmpty()]
        [Parameter(Mandatory = true, Position = 5, HelpMessage = "Specify the State field in the subject of the SSL certificate.")]
        public string State
        {
            get
            {
                return this.state;
            }
            set
            {
                this.state = value;
            }
        }
        private string locality;
        [Parameter(Mandatory = true, Position = 6, HelpMessage = "Specify the Locality/City field in the subject of the SSL certificate.")]
        [ValidateNotNullOrEmpty()]
        public string Locality
        {
            get
            {
                return this.locality;
            }
            set
            {
                this.locality = value;
            }
        }
        private string organization;
        [Parameter(Mandatory = true, Position = 7, HelpMessage = "Specify the Organization field in the subject of the SSL certificate.")]
        [ValidateNotNullOrEmpty()]
        public string Organization
        {
            get
            {
                return this.organization;
            }
            set
            {
                this.organization = value;
            }
        }
        /// <summary>
        /// Installs the certificate in the machine context and returns a copy loaded from its PFX
        /// export with the Exportable flag, so that ProcessRecord can export it again. Any
        /// CertEnroll failure surfaces as an exception, which ProcessRecord reports as a
        /// non-terminating error.
        /// </summary>
        private X509Certificate2 CreateSelfSignedCertificate()
        {
            // Values are joined as given, without escaping. For example, Country=US, State=CA,
            // Locality=X and Organization=Y give "CN = OpflexAgent, C = US, S = CA, L = X, O = Y,
            // E = " followed by the email.
            string subject = "CN = OpflexAgent, " +
                             "C = " + country + ", " +
                             "S = " + state + ", " +
                             "L = " + locality + ", " +
                             "O = " + organization + ", " +
                             "E = " + email;

            var subjectDN = new CX500DistinguishedName();
            // XCN_CERT_NAME_STR_NONE adds no extra parsing flags, so the string is parsed under
            // the default X.500 string rules.
            subjectDN.Encode(subject, X500NameFlags.XCN_CERT_NAME_STR_NONE);
            // These key properties must be set before Create(), which generates a 2048-bit
            // signature key in the machine context using them.
            var privateKey = new CX509PrivateKey();
            privateKey.ProviderName = "Microsoft Base Cryptographic Provider v1.0";
            privateKey.MachineContext = true;
            privateKey.Length = 2048;
            privateKey.KeySpec = X509KeySpec.XCN_AT_SIGNATURE;
            // Plaintext export has to be allowed here, or the later CreatePFX call could not
            // include the private key.
            privateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG;
            privateKey.Create();

            // Resolves the name SHA512 to its hash-algorithm object id. Assigned to
            // cert.HashAlgorithm, it sets the algorithm used when Encode signs the certificate.
            var HashAlgorithmObject = new CObjectId();
            HashAlgorithmObject.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
                                                            ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
                                                            AlgorithmFlags.AlgorithmFlagsNone,
                                                            "SHA512");

            // Builds an enhanced key usage extension whose list holds just this one fixed object
            // id.
            var oid = new CObjectId();
            oid.InitializeFromValue("1.3.6.1.5.5.7.3.1");
            var oidlist = new CObjectIds();
            oidlist.Add(oid);
            var ekuext = new CX509ExtensionEnhancedKeyUsage();
            ekuext.InitializeEncode(oidlist);

            // Initializing from the private key binds the certificate to the key created above.
            // The empty string means no certificate template is used.
            var cert = new CX509CertificateRequestCertificate();
            cert.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, privateKey, "");
            cert.Subject = subjectDN;
            // With the issuer equal to the subject, the certificate is self-signed with its own
            // key.
            cert.Issuer = subjectDN;
            cert.NotBefore = validnotbefore;
            cert.NotAfter = validnotafter;
            var basicConst = new CX509ExtensionBasicConstraints();
            // Marks the certificate as a CA with a path length constraint of 0. It may sign
            // end-entity certificates but no further CA certificates.
            basicConst.InitializeEncode(true, 0);

            cert.X509Extensions.Add((CX509Extension)basicConst);
            cert.X509Extensions.Add((CX509Extension)ekuext);
            cert.HashAlgorithm = HashAlgorithmObject;
            // Encode signs and encodes the certificate, so the extensions and the hash algorithm
            // must already be set. Anything changed afterwards is not part of the signed data.
            cert.Encode();

            var enroll = new CX509Enrollment();
            enroll.InitializeFromRequest(cert);
            enroll.CertificateFriendlyName = "OpflexAgent";
            // For a self-signed request, CreateRequest returns the already signed certificate in
            // Base64. That text is fed straight back to InstallResponse.
            string csr = enroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            // AllowUntrustedCertificate lets the install go ahead even though the self-signed root
            // is not trusted. CreatePFX can only export after this install.
            enroll.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedCertificate, csr, EncodingType.XCN_CRYPT_STRING_BASE64, "");
            // The PFX gets an empty password and includes the chain with its root, which for a
            // self-signed certificate is the certificate itself.
            string pfx = enroll.CreatePFX("", PFXExportOptions.PFXExportChainWithRoot, EncodingType.XCN_CRYPT_STRING_BASE64);
            // Decodes the Base64 PFX and opens it with the same empty password. Exportable keeps
            // the private key available for the Export call in ProcessRecord.
            return new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Convert.FromBase64String(pfx), "", System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
        }

        // This is a method used to process all the input records that was read from the pipeline.
        // Overriding the ProcessRecord method allows us to work with records in a pipeline independently.
        protected override void ProcessRecord()
        {

            // This empty instance is replaced on success; on failure the method returns before it
            // is used.
            X509Certificate2 certificate = new X509Certificate2();
            try
            {
                certificate = CreateSelfSignedCertificate();

            }
            catch (Exception ex)
            {
                // The exception is printed and also reported as a non-terminating error whose id
                // is the exception message. No file is written in this case.
                Console.WriteLine("Exception {0}", ex.ToString());
                WriteError(new ErrorRecord(ex, ex.Message, ErrorCategory.InvalidResult, null));
                return;
            }
            // The file goes beside the loaded assembly under a fixed name, so each run overwrites
            // any earlier OpflexAgent.pfx in that directory.
            var Assem1 = Assembly.GetExecutingAssembly();
            var exeDir = new FileInfo(Assem1.Location).DirectoryName;
            var certFullPath = Path.Combine(exeDir, "OpflexAgent" + ".pfx");
            // Exports the certificate together with its private key, protected by the caller's
            // SecureString password.
            byte[] certData = certificate.Export(X509ContentType.Pfx, pfxpassword);
            try
            {
                File.WriteAllBytes(certFullPath, certData);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception {0}", ex.ToString());
                // Unlike a creation failure, a write failure is rethrown after logging, which
                // stops the cmdlet with a terminating error.
                throw;
            }
            // Only the path is emitted; the certificate object itself is not written to the
            // pipeline.
            WriteObject(certFullPath);
        }
    }
}
