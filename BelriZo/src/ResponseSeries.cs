/*
 * XML answer to a series lookup, plus the event data that carries it. Each element pairs a NIP
 * taken from a request element with the result fields taken from a single Response, using the two
 * CopyFrom overloads. The constructor starts with an empty list, so elements is never null on a
 * new object.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BelriZo
{
    public class ResponseSeriesEventArgs : EventArgs
    {
        public ResponseSeriesEventArgs(ResponseSeries responseSeries)
        {
            ResponseSeries = responseSeries;
        }

        public ResponseSeries ResponseSeries { get; private set; }
    }

    [Serializable]
    [XmlRoot("OdpowiedźSeryjna")]
    [System.Diagnostics.DebuggerDisplay("Elements = {elements.Count}")]
    public class ResponseSeries
    {
        [XmlArray("Elements")]
        [XmlArrayItem("Element")]
        public List<Element> elements { get; set; }

        public ResponseSeries()
        {
            elements = new List<Element>();
        }

        [Serializable]
        [XmlType("Element")]
        public class Element
        {
            [XmlElement("Nip", Namespace = "")]
            public string Nip { get; set; }

            [XmlElement("VatCzynny", Namespace = "")]
            public bool IsActive { get; set; }

            [XmlElement("Tekst", Namespace = "")]
            public string Text { get; set; }

            [XmlElement("Błąd", Namespace = "")]
            public string Error { get; set; }

            /// <summary>
            /// Copies only the result fields, so Nip keeps whatever the other overload set.
            /// </summary>
            public void CopyFrom(Response response)
            {
                IsActive = response.IsActive;
                Text = response.Text;
                Error = response.Error;
            }

            /// <summary>
            /// Copies only the NIP, so the result fields are left untouched.
            /// </summary>
            public void CopyFrom(RequestSeries.Element element)
            {
                Nip = element.Nip;
            }
        }
    }
}
