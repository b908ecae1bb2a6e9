using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Calranex.ACI.WAP.Contracts.DataContracts
{
    /// <summary>
    /// Whether the certificate of the WAP sign-in site is checked (Disabled for self-signed installations).
    /// </summary>
    public enum CertificateValidation
    {
        Enabled,
        Disabled,
    }

    /// <summary>
    /// Gets a bearer token (JWT) from a WAP sign-in site: the WS-Trust 1.3 "Issue" request of the WAP samples,
    /// sent as SOAP 1.2 over HTTPS; the token is the base64 text of the RequestedSecurityToken in the reply.
    /// </summary>
    public static class TokenIssuer
    {
        private const string TrustNs = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";

        /// <summary>
        /// Admin token from the Windows-authentication site (…/wstrust/issue/windowstransport), as the given
        /// domain user (shouldImpersonate) or as the current user.
        /// </summary>
        public static string GetWindowsAuthToken(string windowsAuthSiteEndpoint, string domainName, string userName, string password, bool shouldImpersonate = true)
        {
            // Windows transport signs in with HTTP authentication, so the envelope gets no
            // security header and no token type.
            string address = windowsAuthSiteEndpoint + "/wstrust/issue/windowstransport";
            // When shouldImpersonate is false the domain, user name and password are ignored and
            // the process's own credentials are used.
            ICredentials credentials = shouldImpersonate
                ? new NetworkCredential(userName, password, domainName)
                : CredentialCache.DefaultNetworkCredentials;
            string envelope = CreateEnvelope(address, "http://azureservices/AdminSite", null, string.Empty);
            // The Windows path always asks for certificate validation.
            return Issue(address, envelope, credentials, true);
        }

        /// <summary>
        /// Tenant token from the membership site (…/wstrust/issue/usernamemixed), the user name and password in a WS-Security UsernameToken.
        /// </summary>
        public static string GetMembershipAuthToken(string membershipAuthSiteEndpoint, string userName, string password, CertificateValidation certificateValidation)
        {
            string address = membershipAuthSiteEndpoint + "/wstrust/issue/usernamemixed";
            string security =
                "<o:Security s:mustUnderstand=\"1\" xmlns:o=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\">" +
                "<o:UsernameToken><o:Username>" + Escape(userName) + "</o:Username>" +
                "<o:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText\">" + Escape(password) + "</o:Password>" +
                "</o:UsernameToken></o:Security>";
            // Here the credentials travel inside the SOAP header rather than on the HTTP request,
            // and a JWT token type is requested.
            string envelope = CreateEnvelope(address, "http://azureservices/TenantSite", "urn:ietf:params:oauth:token-type:jwt", security);
            // Passes no HTTP credentials.
            return Issue(address, envelope, null, certificateValidation == CertificateValidation.Enabled);
        }

        private static string CreateEnvelope(string address, string appliesTo, string tokenType, string securityHeader)
        {
            return
                "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">" +
                "<s:Header>" +
                "<a:Action s:mustUnderstand=\"1\">" + TrustNs + "/RST/Issue</a:Action>" +
                "<a:MessageID>urn:uuid:" + Guid.NewGuid() + "</a:MessageID>" +
                "<a:To s:mustUnderstand=\"1\">" + Escape(address) + "</a:To>" +
                securityHeader +
                "</s:Header>" +
                "<s:Body><trust:RequestSecurityToken xmlns:trust=\"" + TrustNs + "\">" +
                "<wsp:AppliesTo xmlns:wsp=\"http://schemas.xmlsoap.org/ws/2004/09/policy\"><a:EndpointReference><a:Address>" + appliesTo + "</a:Address></a:EndpointReference></wsp:AppliesTo>" +
                "<trust:KeyType>" + TrustNs + "/Bearer</trust:KeyType>" +
                "<trust:RequestType>" + TrustNs + "/Issue</trust:RequestType>" +
                (tokenType == null ? string.Empty : "<trust:TokenType>" + tokenType + "</trust:TokenType>") +
                "</trust:RequestSecurityToken></s:Body></s:Envelope>";
        }

        private static string Issue(string address, string envelope, ICredentials credentials, bool validateCertificate)
        {
            var request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = "POST";
            request.ContentType = "application/soap+xml; charset=utf-8";
            // With null credentials the request keeps its default Credentials.
            if (credentials != null)
            {
                request.Credentials = credentials;
            }

            if (!validateCertificate)
            {
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }

            byte[] body = Encoding.UTF8.GetBytes(envelope);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            var reply = new XmlDocument();
            // GetResponse throws a WebException on an error status, so the token check below sees
            // only successful replies.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                reply.Load(stream);
            }

            var ns = new XmlNamespaceManager(reply.NameTable);
            ns.AddNamespace("trust", TrustNs);
            XmlNode token = reply.SelectSingleNode("//trust:RequestedSecurityToken", ns);
            if (token == null)
            {
                throw new InvalidOperationException("The sign-in site at " + address + " answered without a security token.");
            }

            // The token element holds base64 text whose UTF-8 decoding is the JWT; text that is
            // not valid base64 throws FormatException.
            return Encoding.UTF8.GetString(Convert.FromBase64String(token.InnerText.Trim()));
        }

        private static string Escape(string value)
        {
            // Null becomes empty text, and characters such as <, & and quotes are escaped so that
            // credentials containing them keep the envelope well formed.
            return System.Security.SecurityElement.Escape(value ?? string.Empty);
        }
    }
}
