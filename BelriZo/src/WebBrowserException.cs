/*
 * Exception type for page load and page content failures.
 */
using System;

namespace BelriZo
{
    public class WebBrowserException : Exception
    {
        public WebBrowserException(string message) : base(message) { }
    }
}
