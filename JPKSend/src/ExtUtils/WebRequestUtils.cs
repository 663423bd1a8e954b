/*
 * Sends HTTP requests and returns the whole response body as text. PostXML and PostJson encode
 * their payload as UTF-8 with a matching content type, and Get sends no body. All three go through
 * Send. ReadyServicePoint changes process-wide ServicePointManager settings, which apply to the
 * requests made after it.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace ExtUtils
{
    /// <summary>
    /// An HTTP error status throws the WebException; its Response is left for the caller to read.
    /// </summary>
    public static class WebRequestUtils
    {
        public static void ReadyServicePoint()
        {
            // Assigning replaces the protocol set, so only TLS 1.2 is offered, not added to older
            // ones.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Without the Expect: 100-continue header, a POST sends its body at once instead of
            // first waiting for an interim reply.
            ServicePointManager.Expect100Continue = false;
        }

        public static string PostXML(string url, XmlDocument document)
        {
            return Send(url, "POST", "application/xml; charset=utf-8", Encoding.UTF8.GetBytes(document.OuterXml));
        }

        public static string PostJson(string url, string json)
        {
            return Send(url, "POST", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
        }

        public static string Get(string url)
        {
            return Send(url, "GET", null, null);
        }

        private static string Send(string url, string method, string contentType, byte[] body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // Get passes a null body, so it sets no content type or length and writes no request
            // stream.
            if (body != null)
            {
                request.ContentType = contentType;
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
