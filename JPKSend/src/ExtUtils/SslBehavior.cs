using System.Net;

namespace ExtUtils
{
    public static class SslBehavior
    {
        /// <summary>
        /// Every server certificate is accepted; only for the test gateway.
        /// </summary>
        public static void AcceptInvalidSsl()
        {
            ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
        }
    }
}
