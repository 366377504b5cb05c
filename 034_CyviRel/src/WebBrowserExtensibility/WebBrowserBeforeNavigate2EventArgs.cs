/*
 * Event data for a pending navigation: the parsed target URL, flags, target frame, post data,
 * headers and a Cancel flag. Cancel is the only value a subscriber can change.
 */
using System;

namespace WebBrowserExtensibility
{
    public class WebBrowserBeforeNavigate2EventArgs : EventArgs
    {
        public WebBrowserBeforeNavigate2EventArgs(
            string url,
            int flags,
            string targetFrameName,
            string postData,
            string headers,
            bool cancel)
        {
            // new Uri throws on a null string and on one that is not an absolute URI, so the
            // arguments are never built for such input.
            this.Url = new Uri(url);
            this.Flags = flags;
            this.TargetFrameName = targetFrameName;
            this.PostData = postData;
            this.Headers = headers;
            this.Cancel = cancel;
        }

        public Uri Url { get; protected set; }

        public int Flags { get; protected set; }

        public string TargetFrameName { get; protected set; }

        public string PostData { get; protected set; }

        public string Headers { get; protected set; }

        public bool Cancel { get; set; }
    }
}
