using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BelriZo
{
    /// <summary>
    /// Batch request file the client writes into the watched folder; element names are the wire
    /// format and must stay as they are.
    /// </summary>
    [Serializable]
    [XmlRoot("ŻądanieSeryjne")]
    public class RequestSeries
    {
        [XmlArray("Elements")]
        [XmlArrayItem("Element")]
        public List<Element> elements { get; set; }

        /// <summary>
        /// Path where the final batch answer is expected; the client polls for this file.
        /// </summary>
        [XmlElement("Plik", Namespace = "")]
        public string Output { get; set; }

        /// <summary>
        /// Partial results file; the client copies it to Output if the full answer does not arrive
        /// in time.
        /// </summary>
        [XmlElement("PlikCzęściowy", Namespace = "")]
        public string PartialOutput { get; set; }

        /// <summary>
        /// File whose whole content is the count processed so far, read as a whole number by the
        /// client.
        /// </summary>
        [XmlElement("PlikPostępu", Namespace = "")]
        public string Progress { get; set; }

        public RequestSeries()
        {
            elements = new List<Element>();
        }

        [Serializable]
        [XmlType("Element")]
        public class Element
        {
            [XmlElement("Nip", Namespace = "")]
            public string Nip { get; set; }
        }
    }
}
