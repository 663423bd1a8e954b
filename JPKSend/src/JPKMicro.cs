/*
 * Maps a JPKMicro XML root element for XmlSerializer, holding authorization data and an email
 * address.
 */
using System.Xml.Serialization;

namespace JPKSend
{
    [System.Xml.Serialization.XmlRootAttribute(
        "JPKMicro", 
        Namespace = "http://jpk.mf.gov.pl/wzor/2018/01/23/jpkmicro",
        IsNullable = false)]
    public class JPKMicro
    {
        [XmlElement("DaneAutoryzujace", Namespace = "http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/")]
        public DaneAutoryzujace DaneAutoryzujace { get; set; }
        /// <summary>
        /// Without an attribute, Email serializes as an Email element in the root's namespace.
        /// </summary>
        public string Email { get; set; }
    }
}
