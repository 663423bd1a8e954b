/*
 * Holds the bytes of a signed document, given directly or serialised from an XmlDocument. Save
 * writes them out unchanged. MustBeXml parses them afresh on each call, so edits to a returned
 * document never reach the stored bytes.
 */
using System.IO;
using System.Xml;

namespace XAdES
{
    public class SignedDocument
    {
        private readonly byte[] raw;

        public SignedDocument(byte[] raw)
        {
            // The array is kept, not copied, so later changes to it by the caller show here.
            this.raw = raw;
        }

        public SignedDocument(XmlDocument document)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                document.Save(stream);
                this.raw = stream.ToArray();
            }
        }

        /// <summary>
        /// The content as XML; throws when it is not XML.
        /// </summary>
        public XmlDocument MustBeXml()
        {
            XmlDocument document = new XmlDocument();
            using (MemoryStream stream = new MemoryStream(raw))
            {
                document.Load(stream);
            }
            return document;
        }

        public void Save(string fileName)
        {
            File.WriteAllBytes(fileName, raw);
        }
    }
}
