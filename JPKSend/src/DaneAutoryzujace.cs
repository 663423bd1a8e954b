/*
 * Holds the personal details and amount used for authorization and serializes them into a compact
 * XML fragment. The fragment uses the class namespace as its default namespace, with no XML
 * declaration and no indentation.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Xml.Schema;

namespace JPKSend
{
  [XmlRootAttribute(Namespace = @"http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/", IsNullable = false)]
  public class DaneAutoryzujace
  {
    // Dane te są wymagane do złożenia wniosków o uzyskanie
    // dostępu do rozwiązań oferowanych przez MF za pośrednictwem Portalu Podatkowego.
    public string NIP { get; set; }
    public string ImiePierwsze { get; set; }
    public string Nazwisko { get; set; }
    public string DataUrodzenia { get; set; }
    public string Kwota { get; set; }

    #region Private methods

    internal string ToXml()
    {
      // Mapping the empty prefix to the namespace makes it the default namespace. Elements then
      // get no prefix, and the serializer does not add its usual xsi and xsd declarations.
      XmlSerializerNamespaces ns = new XmlSerializerNamespaces(new[] { new XmlQualifiedName("", "http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/") });
      XmlSerializer serializer = new XmlSerializer(this.GetType());
      XmlWriterSettings settings = new XmlWriterSettings { Indent = false, OmitXmlDeclaration = true, Encoding = Encoding.UTF8 };

      using (StringWriter textWriter = new StringWriter())
      {
        using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, settings))
        {
          serializer.Serialize(xmlWriter, this, ns);

          return textWriter.ToString();
        }
      }
    }
    #endregion
  }
}
