/*
 * Builds an X.509 certificate from a PEM text resource and tags it with an environment type and a
 * start date. The resource-name constructor infers both of these; the other constructor takes them
 * as given.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using JPKSend.Resources;

namespace JPKSend
{
    /// <summary>
    /// A specialized certificate class that hold additional, internal information
    /// about a certificate
    /// </summary>
    internal class JpkCertificate : X509Certificate2
    {
        public JpkCertificateType Type { get; }
        public DateTime StartDate { get; }

        public JpkCertificate(string resourceName)
            : base(LoadCertAsByteData(resourceName))
        {
            Type = InferCertificateTypeFromName(resourceName);
            // The start date defaults to the certificate's own NotBefore, the beginning of its
            // validity period.
            StartDate = NotBefore;
        }

        public JpkCertificate(X509Certificate2 certificate, JpkCertificateType type, DateTime startDate)
            : base(certificate)
        {
            Type = type;
            StartDate = startDate;
        }

        private static byte[] LoadCertAsByteData(string resourceName)
        {
            var resource = ResourceLoader.Load(resourceName);
            // Stripping the BEGIN/END markers and line breaks leaves only the Base64 body, which
            // decodes to the certificate's binary form.
            var cert = resource
                .Replace("-----BEGIN CERTIFICATE-----", "")
                .Replace("-----END CERTIFICATE-----", "")
                .Replace("\r", "")
                .Replace("\n", "");

            return Convert.FromBase64String(cert);
        }

        private static JpkCertificateType InferCertificateTypeFromName(string resourceName)
        {
            // The check ignores case, so a name containing "test" anywhere, such as "MyTEST.pem",
            // counts as a test certificate; every other name counts as production.
            var lowerResourceName = resourceName.ToLowerInvariant();
            
            return lowerResourceName.Contains("test")
                ? JpkCertificateType.Test 
                : JpkCertificateType.Production;
        }
    }
}
