/*
 * Delegate that produces HTML content as a string on demand and takes no arguments.
 */
using Serialization = System.Runtime.Serialization;

namespace SolviVio.Configuration.Domain.Dashboards
{
    public delegate string HtmlContentGenerator();
}
