/*
 * Immutable description of one used open source project and its license, rendered as links in the
 * summary dashboard's license panel.
 */
using System.Runtime.Serialization;

namespace BrariRix.DataStructures
{
    /// <summary>
    /// The data contract maps the properties to lower-case and snake_case member names such as
    /// "license_url" when serialized.
    /// </summary>
    [DataContract]
    public class LicenseInfo
    {
        [DataMember(Name = "name")]
        public string ProjectName { get; }
        [DataMember(Name = "homepage")]
        public string ProjectHomepage { get; }
        [DataMember(Name = "license_url")]
        public string LicenseUrl { get; }
        [DataMember(Name = "license_type")]
        public string LicenseType { get; }

        public LicenseInfo(string projectName, string projectHomepage, string licenseUrl, string licenseType)
        {
            ProjectName = projectName;
            ProjectHomepage = projectHomepage;
            LicenseUrl = licenseUrl;
            LicenseType = licenseType;
        }
    }
}
