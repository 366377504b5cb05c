using System.Runtime.CompilerServices;

using SolviVio;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using System.Linq.Expressions;
using SolviVio.Configuration;
using Newtonsoft.Json.Bson;
using System.Security.Principal;

namespace SolviVio.Configuration
{
    /// <summary>
    /// An extended version of the "textEditor" for text boxes showing readonly text
    /// with formatting based on a PropertyDef and typed values retrieved via the web API.
    /// </summary>
    public class PreviewableTextEditorAttribute : JsonConfEditorAttribute
    {
        /// <summary>
        /// Initializes a <see cref="PreviewableTextEditorAttribute"/>.
        /// </summary>
        public PreviewableTextEditorAttribute()
        {
            this.ExtendsEditor = "previewableTextEditor";
        }

        /// <summary>
        /// Handlebars.js template to render the preview.
        /// </summary>
        public string PreviewTemplate { get; set; }

        /// <summary>
        /// Paths to get typed values to feed to <see cref="PreviewTemplate"/>.
        /// </summary>
        public string[] PreviewSources { get; set; }

        /// <summary>
        /// Texts to show if the source is of a type unknown to the editor.
        /// </summary>
        public string[] PreviewUnsetTexts { get; set; }

        /// <summary>
        /// Control over how to format the given values.
        /// </summary>
        public string[] PreviewValueFormats { get; set; }

        /// <inheritdoc/>
        public override bool HasOptions()
        {
            // The preview options count only when a template and at least one source are both
            // present; either one alone gives the editor nothing to render.
            return base.HasOptions()
                || (!string.IsNullOrWhiteSpace(this.PreviewTemplate) && this.PreviewSources?.Length > 0);
        }

        /// <inheritdoc/>
        public override object GetOptions()
        {
            dynamic options = base.GetOptions();

            // Same condition as HasOptions, so the preview keys are emitted exactly when
            // HasOptions reports them.
            if (!string.IsNullOrWhiteSpace(this.PreviewTemplate) && this.PreviewSources?.Length > 0)
            {
                options.previewTemplate = this.PreviewTemplate;
                options.previewSources = this.PreviewSources;

                // Zero or a negative depth leaves loadDepth out of the options entirely rather
                // than sending a non-positive depth.
                if (LoadDepth > 0)
                    options.loadDepth = LoadDepth;

                // Formats and unset texts are passed as they are, including null, and are read
                // against the matching index of PreviewSources.
                options.previewValueFormats = this.PreviewValueFormats;
                options.previewUnsetTexts = this.PreviewUnsetTexts;
            }

            return options;
        }

        /// <summary>
        /// Sets the depth for value loads.
        /// </summary>
        public int LoadDepth { get; set; }
    }
}
