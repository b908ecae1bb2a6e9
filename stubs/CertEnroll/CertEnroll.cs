// Stand-in for the Windows CERTENROLL COM classes (CertEnroll.dll, interop namespace CERTENROLLLib) that
// New-ApicOpflexCert (003 NewOpflexCert.cs) uses. Like the embedded interop types of the real library, these files
// are compiled into the assembly that uses them (Calranex.ACI.WAP.Powershell/src/Admin/PostCertReq.cs holds the rest of the
// embedded types: IX500DistinguishedName and the enums). The work is done with .NET cryptography: an RSA key,
// a self-signed certificate signed with it, and a PFX of the installed certificate with its key.
// Only the members the callers use are here. The certificate is kept by the enrollment object, not put in a
// machine store (InstallResponse of a self-signed certificate needs only the key that made the request).
namespace CERTENROLLLib
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    public enum X509PrivateKeyExportFlags
    {
        XCN_NCRYPT_ALLOW_EXPORT_NONE = 0,
        XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG = 2,
    }

    public enum EncodingType
    {
        XCN_CRYPT_STRING_BASE64 = 1,
    }

    /// <summary>An X.500 name, encoded from its string form ("CN = x, C = y, S = z, O = o, E = e").</summary>
    public class CX500DistinguishedName : IX500DistinguishedName
    {
        public X500DistinguishedName Name { get; private set; }

        /// <summary>
        /// NameFlags is ignored in this stub and the string is parsed by .NET's
        /// X500DistinguishedName rules, unlike CertEnroll, which applies the flags when it parses
        /// the name.
        /// </summary>
        public void Encode(string strName, X500NameFlags NameFlags = X500NameFlags.XCN_CERT_NAME_STR_NONE)
        {
            this.Name = new X500DistinguishedName(strName);
        }
    }

    /// <summary>An RSA key pair made by Create() with the given length.</summary>
    public class CX509PrivateKey
    {
        public string ProviderName { get; set; }
        public bool MachineContext { get; set; }
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }
        internal RSA Key { get; private set; }

        public void Create()
        {
            // Only Length is used here. ProviderName, MachineContext, KeySpec and ExportPolicy are
            // ignored and the key lives only in this object, unlike CertEnroll, which creates it
            // in the named provider.
            this.Key = RSA.Create(this.Length > 0 ? this.Length : 2048);
        }
    }

    /// <summary>An object identifier, given by its dotted value or by an algorithm name ("SHA512").</summary>
    public class CObjectId
    {
        public string Value { get; private set; }
        public string Name { get; private set; }

        public void InitializeFromValue(string strValue)
        {
            this.Value = strValue;
            this.Name = new Oid(strValue).FriendlyName;
        }

        public void InitializeFromAlgorithmName(ObjectIdGroupId GroupId, ObjectIdPublicKeyFlags KeyFlags, AlgorithmFlags AlgFlags, string strAlgorithmName)
        {
            this.Name = strAlgorithmName;
            this.Value = Oid.FromFriendlyName(strAlgorithmName, OidGroup.HashAlgorithm).Value;
        }
    }

    public class CObjectIds : List<CObjectId>
    {
    }

    /// <summary>A certificate extension; the typed extensions below derive from it.</summary>
    public class CX509Extension
    {
        internal X509Extension Extension { get; set; }
    }

    public class CX509Extensions : List<CX509Extension>
    {
    }

    public class CX509ExtensionEnhancedKeyUsage : CX509Extension
    {
        public void InitializeEncode(CObjectIds pValue)
        {
            var usages = new OidCollection();
            foreach (CObjectId id in pValue)
            {
                usages.Add(new Oid(id.Value));
            }

            this.Extension = new X509EnhancedKeyUsageExtension(usages, false);
        }
    }

    public class CX509ExtensionBasicConstraints : CX509Extension
    {
        public void InitializeEncode(bool IsCA, int PathLenConstraint)
        {
            this.Extension = new X509BasicConstraintsExtension(IsCA, IsCA, PathLenConstraint, true);
        }
    }

    /// <summary>A self-signed certificate "request": Encode() makes the certificate, signed with the request's own key.</summary>
    public class CX509CertificateRequestCertificate
    {
        private readonly CX509Extensions extensions = new CX509Extensions();

        public CX500DistinguishedName Subject { get; set; }
        public CX500DistinguishedName Issuer { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public CObjectId HashAlgorithm { get; set; }
        public CX509Extensions X509Extensions { get { return this.extensions; } }
        internal CX509PrivateKey PrivateKey { get; private set; }
        internal byte[] RawData { get; private set; }

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext Context, CX509PrivateKey pPrivateKey, string strTemplateName)
        {
            this.PrivateKey = pPrivateKey;
        }

        public void Encode()
        {
            var hash = new HashAlgorithmName(this.HashAlgorithm == null ? "SHA256" : this.HashAlgorithm.Name.ToUpperInvariant());
            var request = new CertificateRequest(this.Subject.Name, this.PrivateKey.Key, hash, RSASignaturePadding.Pkcs1);
            foreach (CX509Extension extension in this.extensions)
            {
                request.CertificateExtensions.Add(extension.Extension);
            }

            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            byte[] serial = Guid.NewGuid().ToByteArray();
            serial[0] &= 0x7f;
            X500DistinguishedName issuer = (this.Issuer ?? this.Subject).Name;
            using (X509Certificate2 certificate = request.Create(issuer, X509SignatureGenerator.CreateForRSA(this.PrivateKey.Key, RSASignaturePadding.Pkcs1), this.NotBefore, this.NotAfter, serial))
            {
                this.RawData = certificate.RawData;
            }
        }
    }

    /// <summary>Enrollment of a request: its encoded form, the installed response joined to the request's key, and the PFX of it.</summary>
    public class CX509Enrollment
    {
        private CX509CertificateRequestCertificate request;
        private X509Certificate2 installed;

        public string CertificateFriendlyName { get; set; }

        public void InitializeFromRequest(CX509CertificateRequestCertificate pRequest)
        {
            this.request = pRequest;
        }

        public string CreateRequest(EncodingType Encoding)
        {
            return Convert.ToBase64String(this.request.RawData);
        }

        public void InstallResponse(InstallResponseRestrictionFlags Restrictions, string strResponse, EncodingType Encoding, string strPassword)
        {
            // Restrictions and strPassword are ignored in this stub, unlike CertEnroll, which
            // applies them.
            using (var response = new X509Certificate2(Convert.FromBase64String(strResponse)))
            {
                this.installed = response.CopyWithPrivateKey(this.request.PrivateKey.Key);
            }
        }

        public string CreatePFX(string strPassword, PFXExportOptions ExportOptions, EncodingType Encoding)
        {
            if (this.installed == null)
            {
                throw new InvalidOperationException("No certificate has been installed for this enrollment.");
            }

            return Convert.ToBase64String(this.installed.Export(X509ContentType.Pfx, strPassword));
        }
    }
}
