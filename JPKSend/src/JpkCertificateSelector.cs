using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using ExtUtils;

namespace JPKSend
{
    /// <summary>
    /// Selects a correct certificate by certificate type and submission date, using a strongly typed,
    /// chronological schedule of certificate replacements.
    /// </summary>
    public static class JpkCertificateSelector
    {
        /// <summary>
        /// Order in this list does not matter, because selection filters by type and sorts by start
        /// date. Being static, every resource loads on first use, and one that fails to load makes
        /// the whole class unusable.
        /// </summary>
        private static readonly IList<JpkCertificateRule> CertificateSchedule =
            new List<JpkCertificateRule>
            {
                CreateRule("test_e_dokumenty.mf.gov.pl.2022.pem.cer"),
                CreateRule("test_e_dokumenty.mf.gov.pl.2025.pem.cer"),
                CreateRule("e_dokumenty.mf.gov.pl.2022.pem.cer"),
                CreateRule("e_dokumenty.mf.gov.pl.2025.pem.cer", new DateTime(2025, 7, 18, 10, 0, 0))
            };

        /// <summary>
        /// Gets the correct certificate for the supplied environment and submission date.
        /// </summary>
        /// <param name="useTestURLs">If set to true uses testing certificates, otherwise production ones.</param>
        /// <param name="date">The submission date.</param>
        /// <exception cref="InvalidOperationException">Thrown when no cert exists for the given type and date.</exception>
        /// <returns>The matching <see cref="T:System.Security.Cryptography.X509Certificates.X509Certificate2"/></returns>
        public static X509Certificate2 GetCertificate(bool useTestURLs, DateTime date)
        {
            var certificateType = useTestURLs ? JpkCertificateType.Test : JpkCertificateType.Production;

            // Picks the newest rule of the matching type that has already started at the given
            // date.
            var certificate = CertificateSchedule
                .Where(rule => rule.Type == certificateType)
                .OrderByDescending(rule => rule.StartDate)
                .FirstOrDefault(rule => rule.StartDate <= date);

            // FirstOrDefault yields a default struct with a null certificate when no rule has
            // started yet, e.g. for a date before every certificate of that type.
            if (certificate.Equals(default(JpkCertificateRule)))
            {
                throw new InvalidOperationException(
                    $"Nie znaleziono pasującego certyfikatu dla typu: {certificateType} i daty: {date:yyyy-MM-dd}.");
            }

            return certificate.Certificate;
        }

        /// <summary>
        /// Utility method for creating <see cref="JpkCertificateRule"/>s out of the available certificate source files.
        /// Uses the <see cref="JpkCertificate.StartDate"/> as its <see cref="JpkCertificateRule.StartDate"/> property.
        /// </summary>
        private static JpkCertificateRule CreateRule(string resourceName)
        {
            var cert = new JpkCertificate(resourceName);
            return new JpkCertificateRule(cert.StartDate, cert, cert.Type);
        }

        /// <summary>
        /// Utility method for creating <see cref="JpkCertificateRule"/>s out of the available certificate source files.
        /// Uses the supplied <paramref name="notBefore"/> as the start date of the
        /// <see cref="JpkCertificateRule"/> if that's later than the certificate's <see cref="JpkCertificate.StartDate"/>.
        /// Otherwise the certificate's <see cref="JpkCertificate.StartDate"/> is used.
        /// </summary>
        private static JpkCertificateRule CreateRule(string resourceName, DateTime notBefore)
        {
            var cert = new JpkCertificate(resourceName);
            // The later of the two dates wins. A scheduled start can delay a certificate but never
            // move it before its validity start.
            return new JpkCertificateRule(notBefore > cert.StartDate
                    ? notBefore
                    : cert.StartDate, cert, cert.Type);
        }
    }

    /// <summary>
    /// Value type, so a failed lookup returns a default instance that compares equal to
    /// default(JpkCertificateRule).
    /// </summary>
    public struct JpkCertificateRule
    {
        public DateTime StartDate { get; }
        public X509Certificate2 Certificate { get; }
        public JpkCertificateType Type { get; }

        public JpkCertificateRule(DateTime startDate, X509Certificate2 certificate, JpkCertificateType type)
        {
            StartDate = startDate;
            Certificate = certificate;
            Type = type;
        }
    }
}
