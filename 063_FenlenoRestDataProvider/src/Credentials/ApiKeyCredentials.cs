/*
 * Holds one header name and value pair; both can be changed after construction.
 */
namespace Fenleno.RestDataProvider.Credentials
{
    public class ApiKeyCredentials
    {
        public string HeaderName { get; set; }

        public string HeaderValue { get; set; }

        public ApiKeyCredentials(string headerName, string headerValue)
        {
            HeaderName = headerName;
            HeaderValue = headerValue;
        }
    }
}
