/*
 * Produces a signed form of the XML document given to SetContent, which every signing path reads.
 * For XML_DSIG and PLUGIN, and in LoadDocumentSignedWithExternal, the content is saved to a file.
 * The user then signs that file with their own application and picks the result, whose bytes are
 * taken as they are. Every other method signs in process: SignXades builds an enveloping XAdES-BES
 * signature with the RSA key of a given or user-chosen certificate. It uses SHA-256 or SHA-1 as
 * ForceSigningWithSHA256 says.
 */
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Windows.Forms;
using System.Xml;

namespace XAdES
{
    /// <summary>
    /// Signs a document as enveloping XAdES-BES, or hands it to the user's own signing application.
    /// </summary>
    public class Sign
    {
        private const string XadesNamespaceUrl = "http://uri.etsi.org/01903/v1.3.2#";
        private const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

        /// <summary>
        /// Switches the reference digests, the certificate digest and the RSA signature method
        /// together.
        /// </summary>
        public bool ForceSigningWithSHA256 { get; set; }

        /// <summary>
        /// Must be set by SetContent before any signing call; until then the first use of it throws
        /// NullReferenceException.
        /// </summary>
        private XmlDocument content;

        public void SetContent(XmlDocument document)
        {
            content = document;
        }

        /// <summary>
        /// Null when the user cancels. Without a certificate the user picks one from the personal
        /// store.
        /// </summary>
        public SignedDocument SignDocument(string fileName, string objectId, string signatureId, string signedPropertiesId,
                                          string signatureValueId, SignMethod method, X509Certificate2 certificate)
        {
            // These two methods use only fileName; the ids and the certificate are ignored.
            if (method == SignMethod.XML_DSIG || method == SignMethod.PLUGIN)
            {
                content.Save(fileName);
                // The full path is passed so that the message tells the user exactly which file to
                // sign, even when fileName is relative.
                byte[] signed = LoadSignedFile(Path.GetFullPath(fileName));
                return signed == null ? null : new SignedDocument(signed);
            }

            // Reached by every method other than XML_DSIG and PLUGIN, including EXTERNAL; a
            // certificate given by the caller is used without asking the user.
            if (certificate == null)
            {
                certificate = SelectCertificate();
                if (certificate == null)
                {
                    return null;
                }
            }

            return new SignedDocument(SignXades(objectId, signatureId, signedPropertiesId, signatureValueId, certificate));
        }

        /// <summary>
        /// Throws when the user picks no signed file.
        /// </summary>
        public void LoadDocumentSignedWithExternal(ExternalSignData externalSignData)
        {
            // The saved file stays in the temp folder until the ExternalSignData is disposed.
            content.Save(externalSignData.FileName);
            externalSignData.SignedDocumentRaw = LoadSignedFile(externalSignData.FileName);
            if (externalSignData.SignedDocumentRaw == null)
            {
                throw new OperationCanceledException("Nie wskazano podpisanego pliku.");
            }
        }

        private XmlDocument SignXades(string objectId, string signatureId, string signedPropertiesId, string signatureValueId,
                                      X509Certificate2 certificate)
        {
            // The same digest URI is written for both references and for the certificate digest.
            string digestMethod = ForceSigningWithSHA256 ? SignedXml.XmlDsigSHA256Url : SignedXml.XmlDsigSHA1Url;

            // The objects are built under a Signature element like the final one, so that they are
            // canonicalised in the same namespace context when signed and when verified.
            XmlDocument template = new XmlDocument();
            XmlElement signature = template.CreateElement("Signature", SignedXml.XmlDsigNamespaceUrl);
            template.AppendChild(signature);

            XmlElement contentObject = AddElement(signature, "Object", SignedXml.XmlDsigNamespaceUrl);
            contentObject.SetAttribute("Id", objectId);
            // ImportNode copies the content deeply, so the content document itself is left
            // unchanged.
            contentObject.AppendChild(template.ImportNode(content.DocumentElement, true));

            // The second Object holds the qualifying properties; Target names the Signature Id
            // that is set on the SignedXml further down.
            XmlElement qualifyingProperties = AddElement(AddElement(signature, "Object", SignedXml.XmlDsigNamespaceUrl), "xades:QualifyingProperties", XadesNamespaceUrl);
            qualifyingProperties.SetAttribute("Target", "#" + signatureId);
            XmlElement signedProperties = AddElement(qualifyingProperties, "xades:SignedProperties", XadesNamespaceUrl);
            signedProperties.SetAttribute("Id", signedPropertiesId);
            XmlElement signatureProperties = AddElement(signedProperties, "xades:SignedSignatureProperties", XadesNamespaceUrl);
            // The signing time is the local clock written with its UTC offset.
            AddElement(signatureProperties, "xades:SigningTime", XadesNamespaceUrl).InnerText = XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local);
            XmlElement cert = AddElement(AddElement(signatureProperties, "xades:SigningCertificate", XadesNamespaceUrl), "xades:Cert", XadesNamespaceUrl);
            XmlElement certDigest = AddElement(cert, "xades:CertDigest", XadesNamespaceUrl);
            AddElement(certDigest, "DigestMethod", SignedXml.XmlDsigNamespaceUrl).SetAttribute("Algorithm", digestMethod);
            using (HashAlgorithm hash = ForceSigningWithSHA256 ? (HashAlgorithm)SHA256.Create() : SHA1.Create())
            {
                // The digest covers the certificate's DER bytes with the same algorithm that
                // DigestMethod names.
                AddElement(certDigest, "DigestValue", SignedXml.XmlDsigNamespaceUrl).InnerText = Convert.ToBase64String(hash.ComputeHash(certificate.RawData));
            }
            XmlElement issuerSerial = AddElement(cert, "xades:IssuerSerial", XadesNamespaceUrl);
            AddElement(issuerSerial, "X509IssuerName", SignedXml.XmlDsigNamespaceUrl).InnerText = certificate.Issuer;
            // SerialNumber is hex, most significant byte first. The leading "0" stops
            // BigInteger.Parse from reading a set top bit as a sign, so "FF" gives 255 rather than
            // -1.
            AddElement(issuerSerial, "X509SerialNumber", SignedXml.XmlDsigNamespaceUrl).InnerText =
                BigInteger.Parse("0" + certificate.SerialNumber, NumberStyles.HexNumber).ToString(CultureInfo.InvariantCulture);
            // Reparsing the serialised template makes the namespace declarations real attributes,
            // as in a document read from text, before SignedXml resolves the references against
            // it.
            template.LoadXml(template.OuterXml);

            // Built over the template, so "#objectId" and "#signedPropertiesId" resolve to the Id
            // attributes set above.
            SignedXml signedXml = new SignedXml(template);
            // Null when the certificate has no RSA private key; ComputeSignature then throws.
            signedXml.SigningKey = certificate.GetRSAPrivateKey();
            signedXml.Signature.Id = signatureId;
            signedXml.SignedInfo.SignatureMethod = ForceSigningWithSHA256 ? SignedXml.XmlDsigRSASHA256Url : SignedXml.XmlDsigRSASHA1Url;
            signedXml.AddReference(new Reference("#" + objectId) { DigestMethod = digestMethod });
            // Type marks this reference as the one covering SignedProperties, which XAdES
            // requires.
            signedXml.AddReference(new Reference("#" + signedPropertiesId) { DigestMethod = digestMethod, Type = SignedPropertiesType });
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();

            XmlDocument result = new XmlDocument();
            // GetXml holds SignedInfo, SignatureValue and KeyInfo, but not the template's Objects,
            // because they were never added to the SignedXml; they are appended below.
            XmlElement resultSignature = (XmlElement)result.ImportNode(signedXml.GetXml(), true);
            result.AppendChild(resultSignature);
            ((XmlElement)resultSignature.GetElementsByTagName("SignatureValue")[0]).SetAttribute("Id", signatureValueId);
            // The template's root is its Signature element, so this copies both Object elements
            // after KeyInfo, giving the enveloping layout.
            foreach (XmlNode node in template.DocumentElement.ChildNodes)
            {
                resultSignature.AppendChild(result.ImportNode(node, true));
            }
            // Reparsed again, so the returned document matches its serialised text.
            result.LoadXml(result.OuterXml);
            return result;
        }

        /// <summary>
        /// A prefixed name such as "xades:SignedProperties" keeps that prefix; the namespace is
        /// declared when the document is serialised.
        /// </summary>
        private static XmlElement AddElement(XmlElement parent, string name, string namespaceUri)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(name, namespaceUri);
            parent.AppendChild(element);
            return element;
        }

        /// <summary>
        /// The user signs fileName with their own signing application and picks the signed file;
        /// null when cancelled.
        /// </summary>
        private static byte[] LoadSignedFile(string fileName)
        {
            // The message box blocks until the user confirms, so the file is already saved when
            // the dialog opens.
            MessageBox.Show("Podpisz plik\n\n" + fileName + "\n\nswoją aplikacją do podpisu elektronicznego, a następnie wskaż podpisany plik.",
                "Podpis", MessageBoxButtons.OK, MessageBoxIcon.Information);
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Dokument XML|*.xml|Wszystkie pliki|*.*";
                openFileDialog.Title = "Wczytaj podpisany plik metadanych";
                // On cancel, SignDocument passes the null on to its caller, while
                // LoadDocumentSignedWithExternal throws.
                if (openFileDialog.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }
                // The whole file is read, with no check that it is XML or signed.
                return File.ReadAllBytes(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// The user picks one of the personal store's certificates that have a private key.
        /// </summary>
        private static X509Certificate2 SelectCertificate()
        {
            // The current user's personal store, opened read-only.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                using (Form form = new Form { Text = "Wybierz certyfikat do podpisu", ClientSize = new System.Drawing.Size(420, 240), StartPosition = FormStartPosition.CenterScreen, TopMost = true })
                {
                    ListBox list = new ListBox { Location = new System.Drawing.Point(8, 8), Size = new System.Drawing.Size(404, 190) };
                    foreach (X509Certificate2 certificate in store.Certificates)
                    {
                        // Only certificates with a private key are listed. The list can be empty,
                        // and then OK also gives null.
                        if (certificate.HasPrivateKey)
                        {
                            list.Items.Add(new CertificateItem { Certificate = certificate });
                        }
                    }
                    Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(256, 206) };
                    Button cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(337, 206) };
                    form.Controls.AddRange(new Control[] { list, ok, cancel });
                    form.AcceptButton = ok;
                    form.CancelButton = cancel;
                    // Cancel, closing the window, or OK with no selection all return null.
                    if (form.ShowDialog() != DialogResult.OK || list.SelectedItem == null)
                    {
                        return null;
                    }
                    return ((CertificateItem)list.SelectedItem).Certificate;
                }
            }
            finally
            {
                // In finally, so the store is closed even when the dialog throws.
                store.Close();
            }
        }

        private class CertificateItem
        {
            public X509Certificate2 Certificate;

            public override string ToString()
            {
                // The list shows the subject's simple name and the expiry date in the current
                // culture's short format.
                return Certificate.GetNameInfo(X509NameType.SimpleName, false) + " (" + Certificate.NotAfter.ToShortDateString() + ")";
            }
        }
    }
}
