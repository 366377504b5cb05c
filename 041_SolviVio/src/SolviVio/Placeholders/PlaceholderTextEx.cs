using System;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Extension to <see cref="SolviVio.Configuration.Placeholders.PlaceholderText{
    /// TPlaceholderEnvironment}"/> enabling expanding the template with
    /// the extended <see cref="PlaceholderTemplate"/> class via <see cref="Expand(TTemplateContext)"/>.
    /// </summary>
    /// <typeparam name="TPlaceholderEnvironment"></typeparam>
    /// <typeparam name="TTemplateContext"></typeparam>
    public class PlaceholderTextEx<TPlaceholderEnvironment, TTemplateContext>
        : Configuration.Placeholders.PlaceholderText<TPlaceholderEnvironment>
        where TPlaceholderEnvironment : PlaceholderEnvironment<TTemplateContext>, new()
        where TTemplateContext : TemplateContext
    {

        public PlaceholderTextEx() { }

        public PlaceholderTextEx(string value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Creates a new instance of the specified TPlaceholderEnvironment type.
        /// </summary>
        /// <returns></returns>
        public TPlaceholderEnvironment GetEnvironment()
        {
            return new TPlaceholderEnvironment();
        }

        /// <summary>
        /// Gets the placeholder settings.
        /// </summary>
        /// <param name="context">Context.</param>
        public PlaceholderTemplateSettings GetSettings(TTemplateContext context)
        {
            return this.GetEnvironment().GetSettings(context);
        }

        /// <summary>
        /// Creates a new placholder template object from the current string.
        /// </summary>
        /// <param name="context">Template context.</param>
        public PlaceholderTemplate CreateTemplate(TTemplateContext context)
        {
            // A null context gives a null vault, and the template is built from the settings of a
            // new environment.
            return new PlaceholderTemplate(
                context?.Vault,
                this.Value,
                this.GetSettings(context)
            );
        }

        /// <summary>
        /// Creates an expanded placholder template from the current string.
        /// </summary>
        /// <param name="context">Template context holding the vault and the target object.</param>
        /// <returns>Expanded template.</returns>
        public ExpandedPlaceholderTemplate Expand(TTemplateContext context)
        {
            var template = this.CreateTemplate(context);
            // Parsing runs again on every call, because each Expand builds a new template.
            return template.Expand(context?.Target);
        }

        /// <summary>
        /// Creates an expanded placholder template from the current string and provides the
        /// text representation for the expanded object.
        /// </summary>
        /// <param name="context">Template context holding the vault and the target object.</param>
        /// <returns></returns>
        public string ExpandText(TTemplateContext context)
            => this.Expand(context).Text;

        /// <summary>
        /// Extracts a string from a <see cref="PlaceholderTextEx{
        /// TPlaceholderEnvironment, TTemplateContext}"/> instance.
        /// </summary>
        /// <param name="p">Placholder string.</param>
        /// <returns></returns>
        public static implicit operator string(PlaceholderTextEx<TPlaceholderEnvironment, TTemplateContext> p)
            => p?.Value;

        /// <summary>
        /// Creates a new placholder string from a <see cref="string"/> instance.
        /// </summary>
        /// <param name="s">String value for the placeholder.</param>
        /// <returns></returns>
        public static implicit operator PlaceholderTextEx<TPlaceholderEnvironment, TTemplateContext>(string s)
        {
            // An empty string converts to null, not to an empty placeholder text, so configuration
            // values stay unset.
            if (string.IsNullOrEmpty(s))
                return null;

            return new PlaceholderTextEx<TPlaceholderEnvironment, TTemplateContext>(s);
        }
    }

    /// <summary>
    /// Extension to <see cref="SolviVio.Configuration.Placeholders.PlaceholderText{
    /// TPlaceholderEnvironment}"/> enabling expanding the template with
    /// the extended <see cref="PlaceholderTemplate"/> class.
    /// </summary>
    /// <typeparam name="TPlaceholderEnvironment"></typeparam>
    public class PlaceholderTextEx<TPlaceholderEnvironment>
        : PlaceholderTextEx<TPlaceholderEnvironment, TemplateContext>
        where TPlaceholderEnvironment : PlaceholderEnvironment<TemplateContext>, new()
    {

        public PlaceholderTextEx() { }

        public PlaceholderTextEx(string value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Extracts a string from a <see cref="PlaceholderTextEx{
        /// TPlaceholderEnvironment}"/> instance.
        /// </summary>
        /// <param name="p">Placholder string.</param>
        /// <returns></returns>
        public static implicit operator string(PlaceholderTextEx<TPlaceholderEnvironment> p)
            => p?.Value;

        /// <summary>
        /// Creates a new placholder string from a <see cref="string"/> instance.
        /// </summary>
        /// <param name="s">String value for the placeholder.</param>
        /// <returns></returns>
        public static implicit operator PlaceholderTextEx<TPlaceholderEnvironment>(string s)
        {
            // An empty string converts to null here as well.
            if (string.IsNullOrEmpty(s))
                return null;

            return new PlaceholderTextEx<TPlaceholderEnvironment>(s);
        }
    }

    /// <summary>
    /// Extension to <see cref="SolviVio.Configuration.Placeholders.PlaceholderText{
    /// TPlaceholderEnvironment}"/> enabling expanding the template with
    /// the extended <see cref="PlaceholderTemplate"/> class.
    /// </summary>
    /// <remarks>Marked for compatibility with the old configuration content.</remarks>
    [Obsolete("Use generic version 'PlaceholderTextEx<TPlaceholderEnvironment> in stead.")]
    public class PlaceholderTextEx
        : PlaceholderTextEx<DefaultPlaceholderEnvironment, TemplateContext>
    {

        public PlaceholderTextEx() { }

        public PlaceholderTextEx(string value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Extracts a string from a <see cref="PlaceholderTextEx"/> instance.
        /// </summary>
        /// <param name="p">Placholder string.</param>
        /// <returns></returns>
        public static implicit operator string(PlaceholderTextEx p)
            => p?.Value;

        /// <summary>
        /// Creates a new placholder string from a <see cref="string"/> instance.
        /// </summary>
        /// <param name="s">String value for the placeholder.</param>
        /// <returns></returns>
        public static implicit operator PlaceholderTextEx(string s)
        {
            // An empty string converts to null here as well.
            if (string.IsNullOrEmpty(s))
                return null;

            return new PlaceholderTextEx(s);
        }
    }
}
