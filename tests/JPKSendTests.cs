/*
 * Tests for the JPKSend assembly, reached through the jpk extern alias. They cover choosing the
 * certificate by environment and date, XAdES signing checked with SignedXml, the XML check on a
 * signed document, and writing authorisation data. The assembly-level attribute runs every test
 * collection in this test assembly one after another. Several tests change state shared by the
 * whole process, such as WebRequest.DefaultWebProxy, Environment.CurrentDirectory and
 * TestBelriZo.TestService, and they rely on running alone.
 */
extern alias jpk;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using jpk::JPKSend;
using jpk::XAdES;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class JPKSendTests
    {
        [Fact]
        public void CertificateScheduleFollowsEnvironmentAndDate()
        {
            // With the test environment chosen, a date in 2025 must give the test certificate
            // whose subject names 2025.
            X509Certificate2 test = JpkCertificateSelector.GetCertificate(true, new DateTime(2025, 8, 1));
            Assert.Contains("test-e-dokumenty", test.Subject);
            Assert.Contains("2025", test.Subject);

            // the production certificate of 2025 starts on 2025-07-18 at 10:00, not on its own validity start
            Assert.Contains("2022", JpkCertificateSelector.GetCertificate(false, new DateTime(2025, 7, 18, 9, 59, 0)).Subject);
            // From 10:00 on that day, the production environment switches to the 2025 certificate.
            X509Certificate2 production = JpkCertificateSelector.GetCertificate(false, new DateTime(2025, 7, 18, 10, 0, 0));
            Assert.DoesNotContain("test", production.Subject);
            Assert.Contains("2025", production.Subject);

            // The test environment has no certificate for a date before 2022, so selection throws.
            Assert.Throws<InvalidOperationException>(() => JpkCertificateSelector.GetCertificate(true, new DateTime(2021, 12, 31)));
        }

        [Fact]
        public void XadesSignatureWithTestCertificateVerifiesAndBreaksOnChange()
        {
            XmlDocument content = new XmlDocument();
            content.LoadXml("<InitUpload xmlns=\"http://e-dokumenty.mf.gov.pl\"><DocumentType>JPK</DocumentType></InitUpload>");
            // SHA-256 is forced for the signature.
            Sign sign = new Sign { ForceSigningWithSHA256 = true };
            sign.SetContent(content);
            X509Certificate2 certificate = new JpkCertificate("test_certificate.cer.txt");

            // Four identifiers are passed to SignDocument. The last one must become the Id
            // attribute of SignatureValue, which the next line checks.
            XmlDocument signed = sign.SignDocument("x.xml", "o-id-1", "id-1", "xades-id-1", "value-id-1", SignMethod.QualifiedCertificate, certificate).MustBeXml();

            Assert.Equal("value-id-1", ((XmlElement)signed.GetElementsByTagName("SignatureValue")[0]).GetAttribute("Id"));
            // The XAdES qualifying properties must appear exactly once, in the 1.3.2 namespace.
            Assert.Single(signed.GetElementsByTagName("SignedSignatureProperties", "http://uri.etsi.org/01903/v1.3.2#"));
            Assert.True(Verify(signed, certificate));

            // Changing the text of a signed element must change its digest, so the same
            // certificate no longer verifies it.
            signed.GetElementsByTagName("DocumentType", "http://e-dokumenty.mf.gov.pl")[0].InnerText = "JPKAH";
            Assert.False(Verify(signed, certificate));
        }

        /// <summary>
        /// SignedXml.LoadXml is given the root element, so the signed document's root must be the
        /// Signature element itself. Passing true to CheckSignature checks only the signature value
        /// and skips building the certificate chain.
        /// </summary>
        private static bool Verify(XmlDocument document, X509Certificate2 certificate)
        {
            SignedXml signedXml = new SignedXml(document);
            signedXml.LoadXml(document.DocumentElement);
            return signedXml.CheckSignature(certificate, true);
        }

        [Fact]
        public void SignedDocumentMustBeXml()
        {
            // Bytes that start like a PDF must be refused by MustBeXml with an XmlException.
            Assert.ThrowsAny<XmlException>(() => new SignedDocument(Encoding.UTF8.GetBytes("%PDF-1.4 not xml")).MustBeXml());
        }

        [Fact]
        public void AuthorisationDataIsWrittenWithoutPrefix()
        {
            DaneAutoryzujace dane = Serializer.Deserialize<DaneAutoryzujace>(
                "<DaneAutoryzujace xmlns=\"http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/\">" +
                "<NIP>5260250274</NIP><ImiePierwsze>Jan</ImiePierwsze><Nazwisko>Kowalski</Nazwisko>" +
                "<DataUrodzenia>1980-01-01</DataUrodzenia><Kwota>100</Kwota></DaneAutoryzujace>");

            string xml = dane.ToXml();

            // The root must be written with a default namespace declaration and no prefix, and
            // serialization must keep the values.
            Assert.StartsWith("<DaneAutoryzujace xmlns=\"http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/\">", xml);
            Assert.Contains("<NIP>5260250274</NIP>", xml);
            Assert.Contains("<Kwota>100</Kwota>", xml);
        }
    }
}
