using SolviVio.Common;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Contains context values for this expanded placeholder.
    /// </summary>
    public class TemplateContext
    {
        /// <summary>
        /// Gets or sets the <see cref="MFilesAPI.Vault"/> against which to operate.
        /// </summary>
        public MFilesAPI.Vault Vault { get; set; }

        /// <summary>
        /// In <see cref="ObjVerEx"/> -based expansions, this holds the <see cref="ObjVerEx"/> expanded against.
        /// </summary>
        public ObjVerEx Target { get; set; }

        /// <summary>
        /// Creates a new instance of <see cref="TemplateContext"/>.
        /// </summary>
        public TemplateContext()
        {

        }

        /// <summary>
        /// Creates a new instance of <see cref="TemplateContext"/>.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="target"></param>
        public TemplateContext(MFilesAPI.Vault vault, ObjVerEx target)
        {
            // Vault is taken as given. It is not derived from the target here.
            Vault = vault;
            Target = target;
        }

        /// <summary>
        /// Implicitly converts a <see cref="ObjVerEx"/> to a <see cref="TemplateContext"/>.
        /// </summary>
        /// <param name="target"></param>
        public static implicit operator TemplateContext(ObjVerEx target)
        {
            // A null ObjVerEx produces a context with both Vault and Target null instead of
            // throwing.
            return new TemplateContext(target?.Vault, target);
        }
    }
}
