/*
 * Declares a managed view of part of the Windows certificate enrollment COM library: one
 * name-encoding interface and the enumerations passed to that library. The TypeIdentifier
 * attributes carry the library GUID and a type name, so the runtime can treat these declarations
 * as equivalent to the same types declared elsewhere. ComImport binds the interface by its own
 * GUID. Nothing here holds state or runs logic; callers pass X500NameFlags to Encode and take
 * values from the other enums when calling into the library.
 */
namespace CERTENROLLLib {
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Only Encode is declared, so this view exposes a single call. The name is sent as a BSTR, and
    /// NameFlags defaults to no formatting flags when the caller omits it.
    /// </summary>
    [ComImport()]
    [Guid("728AB303-217D-11DA-B2A4-000E7BBB2B09")]
    [TypeIdentifier()]
    public interface IX500DistinguishedName {
        
        // Methods
        [DispId(1610743809)]
        void Encode(
                    [In()]
                    [MarshalAs(UnmanagedType.BStr)] string strName, 
                    [In()]
                    X500NameFlags NameFlags = X500NameFlags.XCN_CERT_NAME_STR_NONE);
    }
    
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.ObjectIdGroupId")]
    public enum ObjectIdGroupId {
        
        // Fields
        XCN_CRYPT_ANY_GROUP_ID = 0,
        
        XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1,
        
        XCN_CRYPT_ENCRYPT_ALG_OID_GROUP_ID = 2,
        
        XCN_CRYPT_PUBKEY_ALG_OID_GROUP_ID = 3,
        
        XCN_CRYPT_SIGN_ALG_OID_GROUP_ID = 4,
        
        XCN_CRYPT_RDN_ATTR_OID_GROUP_ID = 5,
        
        XCN_CRYPT_EXT_OR_ATTR_OID_GROUP_ID = 6,
        
        XCN_CRYPT_ENHKEY_USAGE_OID_GROUP_ID = 7,
        
        XCN_CRYPT_POLICY_OID_GROUP_ID = 8,
        
        XCN_CRYPT_TEMPLATE_OID_GROUP_ID = 9,
        
        XCN_CRYPT_KDF_OID_GROUP_ID = 10,
        
        /// <summary>
        /// Equal to the KDF group value, so valid group IDs run from 0 to 10.
        /// </summary>
        XCN_CRYPT_LAST_OID_GROUP_ID = 10,
        
        /// <summary>
        /// Together with LAST_ALG, this bounds the algorithm groups 1 to 4: hash, encrypt, public
        /// key and sign.
        /// </summary>
        XCN_CRYPT_FIRST_ALG_OID_GROUP_ID = 1,
        
        XCN_CRYPT_LAST_ALG_OID_GROUP_ID = 4,
        
        /// <summary>
        /// Group IDs occupy the low 16 bits. None of the flag and mask values below overlap that
        /// range, so they can be OR-ed with a group ID.
        /// </summary>
        XCN_CRYPT_GROUP_ID_MASK = 0x0000FFFF,
        
        XCN_CRYPT_OID_PREFER_CNG_ALGID_FLAG = 0x40000000,
        
        /// <summary>
        /// Written as a negative number because the enum is int-based; this is the top bit,
        /// 0x80000000.
        /// </summary>
        XCN_CRYPT_OID_DISABLE_SEARCH_DS_FLAG = -2147483648,
        
        /// <summary>
        /// A bit length shifted left by 16 lands in this mask: 2048 becomes 0x08000000, and lengths
        /// up to 4095 fit. KEY_LENGTH_MASK has the same value.
        /// </summary>
        XCN_CRYPT_OID_INFO_OID_GROUP_BIT_LEN_MASK = 0x0FFF0000,
        
        XCN_CRYPT_OID_INFO_OID_GROUP_BIT_LEN_SHIFT = 16,
        
        XCN_CRYPT_KEY_LENGTH_MASK = 0x0FFF0000,
    }
    
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.ObjectIdPublicKeyFlags")]
    public enum ObjectIdPublicKeyFlags {
        
        // Fields
        XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0,
        
        /// <summary>
        /// The top bit, 0x80000000, written as a negative number in the int enum. The encrypt flag
        /// is 0x40000000, so the two can be OR-ed.
        /// </summary>
        XCN_CRYPT_OID_INFO_PUBKEY_SIGN_KEY_FLAG = -2147483648,
        
        XCN_CRYPT_OID_INFO_PUBKEY_ENCRYPT_KEY_FLAG = 1073741824,
    }
    
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.AlgorithmFlags")]
    public enum AlgorithmFlags {
        
        // Fields
        AlgorithmFlagsNone = 0,
        
        AlgorithmFlagsWrap = 1,
    }
    
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.InstallResponseRestrictionFlags")]
    public enum InstallResponseRestrictionFlags {
        
        // Fields
        AllowNone = 0,
        
        /// <summary>
        /// Each restriction is a distinct power of two, so they can be OR-ed; AllowNone is zero.
        /// </summary>
        AllowNoOutstandingRequest = 1,
        
        AllowUntrustedCertificate = 2,
        
        AllowUntrustedRoot = 4,
    }
    
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X500NameFlags")]
    public enum X500NameFlags {
        
        // Fields
        XCN_CERT_NAME_STR_NONE = 0,
        
        /// <summary>
        /// Values 1 to 4 select one output format and are not bits, since 3 equals 1 OR 2. The
        /// values from 0x00010000 up are modifier bits added on top of a format.
        /// </summary>
        XCN_CERT_SIMPLE_NAME_STR = 1,
        
        XCN_CERT_OID_NAME_STR = 2,
        
        XCN_CERT_X500_NAME_STR = 3,
        
        XCN_CERT_XML_NAME_STR = 4,
        
        XCN_CERT_NAME_STR_SEMICOLON_FLAG = 0x40000000,
        
        XCN_CERT_NAME_STR_NO_PLUS_FLAG = 0x20000000,
        
        XCN_CERT_NAME_STR_NO_QUOTING_FLAG = 0x10000000,
        
        XCN_CERT_NAME_STR_CRLF_FLAG = 0x08000000,
        
        XCN_CERT_NAME_STR_COMMA_FLAG = 0x04000000,
        
        XCN_CERT_NAME_STR_REVERSE_FLAG = 0x02000000,
        
        XCN_CERT_NAME_STR_FORWARD_FLAG = 0x01000000,
        
        /// <summary>
        /// Equals SEMICOLON 0x40000000 OR CRLF 0x08000000 OR COMMA 0x04000000, the three separator
        /// choices together.
        /// </summary>
        XCN_CERT_NAME_STR_AMBIGUOUS_SEPARATOR_FLAGS = 0x4C000000,
        
        XCN_CERT_NAME_STR_DISABLE_IE4_UTF8_FLAG = 0x00010000,
        
        XCN_CERT_NAME_STR_ENABLE_T61_UNICODE_FLAG = 0x00020000,
        
        XCN_CERT_NAME_STR_ENABLE_UTF8_UNICODE_FLAG = 0x00040000,
        
        XCN_CERT_NAME_STR_FORCE_UTF8_DIR_STR_FLAG = 0x00080000,
        
        XCN_CERT_NAME_STR_DISABLE_UTF8_DIR_STR_FLAG = 0x00100000,
        
        XCN_CERT_NAME_STR_ENABLE_PUNYCODE_FLAG = 0x00200000,
        
        XCN_CERT_NAME_STR_DS_ESCAPED = 0x00800000,
    }
    
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.PFXExportOptions")]
    public enum PFXExportOptions {
        
        // Fields
        PFXExportEEOnly = 0,
        
        PFXExportChainNoRoot = 1,
        
        PFXExportChainWithRoot = 2,
    }
    
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X509CertificateEnrollmentContext")]
    public enum X509CertificateEnrollmentContext {
        
        // Fields
        ContextNone = 0,
        
        ContextUser = 1,
        
        ContextMachine = 2,
        
        ContextAdministratorForceMachine = 3,
    }
    
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X509KeySpec")]
    public enum X509KeySpec {
        
        // Fields
        XCN_AT_NONE = 0,
        
        XCN_AT_KEYEXCHANGE = 1,
        
        XCN_AT_SIGNATURE = 2,
    }
}
