using MFilesAPI;
using SolviVio.Configuration.Domain;
using System.Web;

namespace CyviRel.AIVaultAppFramework.Dashboards.Icons
{
    public static class IconHelper
    {
        public static string GetIconAsDataUri(string iconFileName)
        {
            // Icon file names, such as those in Icons, are resolved relative to
            // Dashboards/Resources/Images in the application's folder.
            return SolviVio.Configuration.Domain.Dashboards.DashboardHelper.ImageFileToDataUri(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(IconHelper).Assembly.Location), $"Dashboards/Resources/Images/{iconFileName}"));
        }

        public static HtmlString GetIconAsHtml(string iconFileName)
        {
            return new HtmlString($"<span class=\"ui-icon\" style=\"vertical-align: middle; background-image: url({GetIconAsDataUri(iconFileName)}); background-repeat: no-repeat;\"></span>");
        }
    }
}
