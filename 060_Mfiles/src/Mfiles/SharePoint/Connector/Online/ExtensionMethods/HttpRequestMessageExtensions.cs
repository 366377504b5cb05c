/*
 * Extension helpers for HTTP traffic. IsThrottling treats status 429 and 503 as throttling.
 * CloneAsync builds a new HttpRequestMessage with the same method, URI, headers, properties and
 * content, which is what a resend needs because HttpClient refuses to send the same request
 * message twice.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Mfiles.SharePoint.Connector.Online.ExtensionMethods
{
    internal static class HttpRequestMessageExtensions
    {
        internal static bool IsThrottling(this HttpResponseMessage source)
        {
            // Example: 429 or 503 gives true, while 500 or 404 gives false.
            if (source.StatusCode == (HttpStatusCode)429 || source.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                return true;
            }
            return false;
        }

        internal static async Task<HttpRequestMessage> CloneAsync(this HttpRequestMessage originalRequest)
        {
            var newRequest = new HttpRequestMessage(originalRequest.Method, originalRequest.RequestUri);

            foreach (var header in originalRequest.Headers)
            {
                // TryAddWithoutValidation copies the header values as they are, without parsing
                // them again.
                newRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            foreach (var property in originalRequest.Properties)
            {
                newRequest.Properties.Add(property);
            }

            if (originalRequest.Content != null)
            {
                // The new content wraps the same stream object rather than a copy. It is rewound
                // only when seekable, so a non-seekable stream that was already read supplies data
                // from its current position.
                await originalRequest.Content.ReadAsStreamAsync().ContinueWith(t =>
                {
                    if (t.Result.CanSeek)
                    {
                        t.Result.Seek(0, System.IO.SeekOrigin.Begin);
                    }
                    newRequest.Content = new StreamContent(t.Result);
                });

                // Content headers belong to the content object, so they can only be copied after
                // the new content has been assigned.
                if (originalRequest.Content.Headers != null)
                { 
                    foreach (var header in originalRequest.Content.Headers)
                    {
                        newRequest.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
            }

            return newRequest;
        }
    }
}
