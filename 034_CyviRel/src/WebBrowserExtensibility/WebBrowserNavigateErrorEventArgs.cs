/*
 * Event data for a failed navigation: URL, frame, status code and a settable Cancel flag.
 */
using System;

namespace WebBrowserExtensibility
{
    public class WebBrowserNavigateErrorEventArgs : EventArgs
    {
        public WebBrowserNavigateErrorEventArgs(
            string url,
            string frame,
            int statusCode,
            bool cancel)
        {
            // new Uri throws on a null or relative URL string.
            this.Url = new Uri(url);
            this.TargetFrameName = frame;
            this.StatusCode = statusCode;
            this.Cancel = cancel;
        }

        public Uri Url { get; protected set; }

        public string TargetFrameName { get; protected set; }

        public int StatusCode { get; protected set; }

        public bool Cancel { get; set; }
    }
}
