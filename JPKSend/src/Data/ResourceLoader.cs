/*
 * Reads text embedded in this assembly and can write it to disk as XML, with Save using Load to
 * get the text.
 */
using System.IO;
using System.Reflection;
using System.Xml;

namespace JPKSend.Data
{
    public static class ResourceLoader
    {
        public static string Load(string resourceName)
        {
            var assembly = typeof(ResourceLoader).Assembly;
            // The name is prefixed with this class's namespace, so "a.xml" is looked up as
            // "JPKSend.Data.a.xml".
            var resourceFullName = typeof(ResourceLoader).Namespace + "." + resourceName;
            using (Stream stream = assembly.GetManifestResourceStream(resourceFullName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static void Save(string resourceName, string fileName)
        {
            string data = Load(resourceName);
            var document = new XmlDocument();
            // Parsing first means text that is not well-formed XML throws here, before any file is
            // written.
            document.LoadXml(data);
            document.Save(fileName);
        }
    }
}
