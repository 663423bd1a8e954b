/*
 * XML answer to one lookup, with the VatCzynny flag, a text and an error message;
 * ResponseSeries.Element.CopyFrom copies these values into a series element.
 */
using System;
using System.Xml.Serialization;

namespace BelriZo
{

    [Serializable]
    [XmlRoot("Odpowiedź")]
    [System.Diagnostics.DebuggerDisplay("{IsActive} {Text}/{Error}")]
    public class Response
    {
        [XmlElement("VatCzynny", Namespace = "")]
        public bool IsActive { get; set; }

        [XmlElement("Tekst", Namespace = "")]
        public string Text { get; set; }

        [XmlElement("Błąd", Namespace = "")]
        public string Error { get; set; }
    }
}
