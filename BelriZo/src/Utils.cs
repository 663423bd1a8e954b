/*
 * Converts objects to and from XML with XmlSerializer. Around each call it runs the type's public
 * methods marked with the serialization callback attributes. Request, series and response files go
 * through these helpers, and certificate details are written to the log.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace BelriZo
{
    public static class Utils
    {
        #region serialization
        /// <summary>
        /// Produces indented UTF-8 without a byte order mark. The empty namespace map keeps the
        /// default xmlns attributes out of the root element. When obj is null, nothing is
        /// serialized.
        /// </summary>
        public static string SerializeToString<T>(T obj)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                var encoding = new UTF8Encoding(false);
                using (XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, encoding))
                {
                    xmlTextWriter.Formatting = Formatting.Indented;
                    if (obj != null)
                    {
                        // Callbacks are looked up on the compile-time type T with GetMethods,
                        // which returns only public methods. They are called with a default
                        // StreamingContext.
                        typeof(T).GetMethods()
                            .Where(o => o.GetCustomAttributes(typeof(OnSerializingAttribute), true).Any())
                            .ToList()
                            .ForEach(o => o.Invoke(obj, new object[] { new StreamingContext() }));

                        // Serialization uses the runtime type of obj, while the callbacks above
                        // come from T.
                        XmlSerializer ser = new XmlSerializer(obj.GetType());
                        XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                        ns.Add(string.Empty, string.Empty);
                        ser.Serialize(xmlTextWriter,obj, ns);

                        typeof(T).GetMethods()
                            .Where(o => o.GetCustomAttributes(typeof(OnSerializedAttribute), true).Any())
                            .ToList()
                            .ForEach(o => o.Invoke(obj, new object[] { new StreamingContext() }));
                    
                    }

                    // Removes the q1 prefix from element tags and drops its xmlns:q1 declarations,
                    // so elements in a second namespace come out unprefixed.
                    string xml = encoding.GetString(memoryStream.ToArray());
                    xml = xml.Replace("<q1:", "<");
                    xml = xml.Replace("</q1:", "</");
                    Regex re = new Regex("\\s+xmlns:q1=\"[^\"]*?\"", RegexOptions.Compiled);
                    xml = re.Replace(xml, string.Empty);
                    return xml;
                }
            }
        }

        /// <summary>
        /// XmlResolver is null, so external resources referenced by the document are not fetched.
        /// </summary>
        public static T DeSerialize<T>(string xmlstring)
        {
            using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(xmlstring)))
            {
                using (XmlTextReader reader = new XmlTextReader(memoryStream))
                {
                    reader.XmlResolver = null;
                    XmlSerializer ser = new XmlSerializer(typeof(T));
                    try
                    {
                        T obj = (T)ser.Deserialize(reader);
                        if (obj != null)
                        {
                        
                            // Both callback groups run after Deserialize has returned, the
                            // OnDeserializing methods first.
                            typeof(T).GetMethods()
                                .Where(o => o.GetCustomAttributes(typeof(OnDeserializingAttribute), true).Any())
                                .ToList()
                                .ForEach(o => o.Invoke(obj, new object[] { new StreamingContext() }));

                            typeof(T).GetMethods()
                                .Where(o => o.GetCustomAttributes(typeof(OnDeserializedAttribute), true).Any())
                                .ToList()
                                .ForEach(o => o.Invoke(obj, new object[] { new StreamingContext() }));
                        }
                        return obj;
                    }
                    catch (InvalidOperationException e)
                    {
                        // XmlSerializer wraps parse errors in InvalidOperationException;
                        // rethrowing the inner exception lets callers such as LoadRequestFile see
                        // the underlying error.
                        if (e.InnerException != null)
                        {
                            throw e.InnerException;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Writes the certificate's subject, issuer and serial number to the log, one line each.
        /// </summary>
        public static void LogSerialNumbers(X509Certificate2 certificate)
        {
            Log.Add("certyfikat: " + certificate.Subject);
            Log.Add("  wystawca: " + certificate.Issuer);
            Log.Add("  numer seryjny: " + certificate.SerialNumber);
        }
    }
}
