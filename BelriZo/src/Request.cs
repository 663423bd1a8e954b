/*
 * XML request for one NIP lookup, written to the input folder by Program; Plik names the output
 * file.
 */
using System;
using System.Xml.Serialization;

namespace BelriZo
{
    [Serializable]
    [XmlRoot("Żądanie")]
    public class Request
    {
        [XmlElement("Nip", Namespace = "")]
        public string Nip { get; set; }

        [XmlElement("Plik", Namespace = "")]
        public string Output { get; set; }
    }
}
