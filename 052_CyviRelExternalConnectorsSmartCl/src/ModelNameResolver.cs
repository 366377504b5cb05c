/*
 * Builds project and model names as a base name, a hyphen and a language; the base defaults to the
 * transaction vault's GUID and can be replaced later.
 */
namespace CyviRel.ExternalConnectors.SmartClassifier
{
    public class ModelNameResolver
    {
        private string BaseName { get; set; }

        public ModelNameResolver(CyviRel.Extensibility.Applications.IOperationContext operationContext)
        {
            BaseName = ((MFilesAPI.IVault)operationContext.TransactionVault).GetGUID();
        }

        /// <summary>
        /// Affects only names built after this call.
        /// </summary>
        public void OverrideBaseName(string forcedName)
        {
            BaseName = forcedName;
        }

        public string GetProjectName(string language)
        {
            return BaseName + "-" + language;
        }

        public string GetModelName(string language)
        {
            // Same format as GetProjectName, so base "B" and language "en" give "B-en" for both.
            return BaseName + "-" + language;
        }
    }
}
