/*
 * Reads a text resource embedded in this assembly by a name relative to this namespace, and writes
 * it out as a file after parsing it as XML.
 */
using System.IO;
using System.Reflection;

namespace JPKSend.Resources
{
    public static class ResourceLoader
    {
        public static string Load(string resourceName)
        {
            Assembly assem = typeof(ResourceLoader).Assembly;
            // For example, "a.xml" resolves to "JPKSend.Resources.a.xml".
            string resourcePath = typeof(ResourceLoader).Namespace + "." + resourceName;

            using (Stream stream = assem.GetManifestResourceStream(resourcePath))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static void Save(string resourceName, string fileName)
        {
            string xml = Load(resourceName);
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // Because the text is parsed first, Save throws on text that is not well-formed XML.
            doc.LoadXml(xml);
            doc.Save(fileName);
        }
    }
}
