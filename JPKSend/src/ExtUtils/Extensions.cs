using System;
using System.Net;

namespace ExtUtils
{
    public static class Extensions
    {
        /// <summary>
        /// Web requests go through the system's default proxy with the user's default credentials.
        /// </summary>
        public static void ForceProxy()
        {
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = CredentialCache.DefaultCredentials;
            WebRequest.DefaultWebProxy = proxy;
        }

        /// <summary>
        /// The default proxy carries the credentials ForceProxy set.
        /// </summary>
        public static void InjectProxy(this HttpWebRequest request)
        {
            request.Proxy = WebRequest.DefaultWebProxy;
        }

        public static void Log()
        {
            BelriZo.Log.Add("OS: " + Environment.OSVersion);
            BelriZo.Log.Add("CLR: " + Environment.Version);
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            Uri address = new Uri("https://e-dokumenty.mf.gov.pl/");
            BelriZo.Log.Add("Proxy: " + (proxy == null || proxy.IsBypassed(address) ? "--" : proxy.GetProxy(address).ToString()));
        }

        /// <summary>
        /// True for Windows NT 6.1 (Windows 7) and older.
        /// </summary>
        public static bool IsWindows7Max(OperatingSystem os)
        {
            return os.Platform == PlatformID.Win32NT && os.Version < new Version(6, 2);
        }
    }
}
