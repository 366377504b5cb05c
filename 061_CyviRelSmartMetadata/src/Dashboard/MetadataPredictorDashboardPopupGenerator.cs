/*
 * Builds a complete HTML page, returned as a string, that explains one model's training status
 * inside a popup window. GenerateStatusDetailsContent finds the model's entry in the provider's
 * dashboard data and chooses the classifier configuration for its property. It then renders a
 * head, a scrolling content area and a fixed footer through a single HtmlTextWriter. The status
 * selects at most one explanatory writer, and two flags set alongside it decide whether the
 * training-data table, the model table and the footer's accuracy disclaimer follow. Every helper
 * writes into the same open writer, so each must close every tag it opens to keep the nesting
 * balanced.
 */
using CyviRel.ServerBackends.MetadataPredictor.Client;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client.Utils;
using CyviRel.SmartMetadata.Configuration;
using CyviRel.SmartMetadata.Dashboard.Model;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System;
using System.IO;

namespace CyviRel.SmartMetadata.Dashboard
{
    /// <summary>
    /// Generate popup content for training status details.
    /// </summary>
    internal static class MetadataPredictorDashboardPopupGenerator
    {
        /// <summary>
        /// Generates the details for the given model with the given provider.
        /// </summary>
        /// <param name="provider">The dashboard data provider.</param>
        /// <param name="modelId">The ID of the model to present data for.</param>
        /// <returns>Returns HTML content.</returns>
        internal static string GenerateStatusDetailsContent( IDashboardDataProvider provider, ModelIdentifier modelId )
        {
            // Both arguments are checked before any lookup, so a disabled service or a missing
            // identifier fails fast with ArgumentNullException rather than with a later null
            // dereference.
            if( provider == null )
                throw new ArgumentNullException( nameof( provider ), "Service is disabled." );
            if( modelId == null )
                throw new ArgumentNullException( nameof( modelId ), "Model identifier cannot be null." );

            // The null-conditional operator makes a missing status list give null, so it takes the
            // same "not available" exception path as an id with no matching entry. The match
            // relies on ModelIdentifier.Equals against the identifier built from each status.
            var modelStatus = provider.DashboardData.DisplayStatuses?
                .Where( x => modelId.Equals( x.GetAsModelIdentifier() ) )
                .FirstOrDefault();
            // Throwing here, before the writer exists, means a caller never receives a half-built
            // page for an unknown model.
            if( modelStatus == null )
                throw new Exception( string.Format( "Model status {0} not available.", modelId ) );

            // The StringWriter collects the markup; its contents are read through ToString after
            // all tags are closed.
            var writer = new StringWriter();

            // HtmlTextWriter tracks open tags as a stack, so each RenderEndTag closes the most
            // recently opened tag; the calls below are paired in strict nesting order.
            using( var html = new HtmlTextWriter( writer ) )
            {
                html.RenderBeginTag( HtmlTextWriterTag.Html );

                html.RenderBeginTag( HtmlTextWriterTag.Head );

                var title = "Training Status Details";
                html.RenderBeginTag( HtmlTextWriterTag.Title );
                html.WriteEncodedText( title );
                html.RenderEndTag();

                html.RenderBeginTag( HtmlTextWriterTag.Script );
                // Defines the hook the hosting window calls with its dashboard object: it sets a
                // 400x300 default size and the window title, and publishes window.closePopup. The
                // footer's Close button calls that function, so renaming it here requires the same
                // change in WriteFooter.
                html.Write( "function OnNewDashboard(db){db.Window.SetDefaultSize(400,300,true);db.Window.Title=\"" + title + "\";window.closePopup=function(){db.Window.Close()};}" );
                html.RenderEndTag();

                html.RenderBeginTag( HtmlTextWriterTag.Style );
                // Border-box sizing keeps padding inside the stated widths and heights, which the
                // absolute layout of the content area and the 56px footer depends on.
                html.Write( "* { box-sizing: border-box; }" );
                html.RenderEndTag();

                html.RenderEndTag();

                // AddStyleAttribute calls queue styles for the next RenderBeginTag only, so these
                // must come directly before the body tag. The relative position makes the body the
                // anchor for the absolutely positioned content area and footer.
                html.AddStyleAttribute( HtmlTextWriterStyle.FontFamily, "'Segoe UI', Verdana, sans-serif" );
                html.AddStyleAttribute( HtmlTextWriterStyle.Color, "#808080" );
                html.AddStyleAttribute( HtmlTextWriterStyle.Height, "100%" );
                html.AddStyleAttribute( HtmlTextWriterStyle.Margin, "0" );
                html.AddStyleAttribute( HtmlTextWriterStyle.Padding, "0" );
                html.AddStyleAttribute( HtmlTextWriterStyle.Position, "relative" );
                html.RenderBeginTag( HtmlTextWriterTag.Body );

                // The content area is pinned to the body's edges but stops 56px above the bottom,
                // exactly the footer's height. With overflow auto, long content scrolls while the
                // footer stays visible below it.
                html.AddStyleAttribute( HtmlTextWriterStyle.Padding, "16px" );
                html.AddStyleAttribute( HtmlTextWriterStyle.Position, "absolute" );
                html.AddStyleAttribute( HtmlTextWriterStyle.Top, "0" );
                html.AddStyleAttribute( HtmlTextWriterStyle.Left, "0" );
                html.AddStyleAttribute( "right", "0" );
                html.AddStyleAttribute( "bottom", "56px" );
                html.AddStyleAttribute( HtmlTextWriterStyle.Overflow, "auto" );
                html.RenderBeginTag( HtmlTextWriterTag.Div );

                // Check property-specific configuration
                var propertyConfig = provider.CustomConfiguration.AdditionalPropertyConfigurations
                    .Where( x => x.Property.ID == modelId.PropertyId )
                    .Select( x => x.ClassifierConfiguration )
                    .FirstOrDefault();
                // Falls back to the vault-wide default when no property-specific entry exists; the
                // result may still be null, which the threshold and validation writers handle with
                // their own defaults.
                if( propertyConfig == null )
                    propertyConfig = provider.CustomConfiguration.DefaultClassifierConfiguration;

                // Names are looked up by the status's own class and property ids, so the dashboard
                // data must contain both ids for the page to render.
                var className = provider.DashboardData.ClassNameById[ modelStatus.ClassId ];
                var propertyName = provider.DashboardData.PropertyNameById[ modelStatus.PropertyId ];

                html.RenderBeginTag( HtmlTextWriterTag.Div );

                // Both flags start false, so Training, Error and any status outside the chain
                // below show only the explanatory text and no tables. showModelValues also
                // switches on the footer disclaimer.
                var showTrainingValues = false;
                var showModelValues = false;

                // Queued and Training share the in-progress text. A Queued model with earlier
                // results is a retrain of an existing model, so its previous training figures are
                // still worth showing.
                if( modelStatus.Status == StatusType.Queued
                    || modelStatus.Status == StatusType.Training )
                {
                    // For a queued retrain, previous results are shown only where they exist. A
                    // document count of 0 hides the training table, and an F1Score of 0 hides the
                    // model table and the disclaimer.
                    if( modelStatus.Status == StatusType.Queued )
                    {
                        // Did we skip training?
                        showTrainingValues = modelStatus.DocumentCount > 0;
                        showModelValues = modelStatus.F1Score > 0;
                    }

                    // Called for both Queued and Training; the helper itself tells the two apart
                    // by LocalStatus and Status.
                    WriteInProgressDetails( html, modelStatus, className, propertyName );
                }
                else if( modelStatus.Status == StatusType.Error )
                {
                    WriteErrorDetails( html, modelStatus, className, propertyName );
                }
                else if( modelStatus.Status == StatusType.NotEnoughSamples )
                {
                    // The document, match and candidate counts are what the not-enough-samples
                    // text refers to, so the training table is shown, but no model details exist
                    // to show.
                    showTrainingValues = true;
                    WriteNotEnoughSamplesDetails( html, modelStatus, className, propertyName, propertyConfig );
                }
                else if( modelStatus.Status == StatusType.Invalid )
                {
                    // An invalid model was trained, so both its data counts and its metrics are
                    // shown alongside the unmet validation requirements.
                    showTrainingValues = true;
                    showModelValues = true;
                    WriteInvalidMetricDetails( html, modelStatus, className, propertyName, propertyConfig );
                }
                else if( modelStatus.Status == StatusType.Success
                    || modelStatus.Status == StatusType.Rule )
                {
                    // Rule results share the success wording; the model table then prints "-" for
                    // their duration, and their accuracy is derived from instance counts by
                    // GetF1ForDisplay.
                    showTrainingValues = true;
                    showModelValues = true;
                    WriteSuccessDetails( html, modelStatus, className, propertyName );
                }

                // Closes the inner div that holds the status text, so the tables below are
                // siblings of it within the scrolling content area.
                html.RenderEndTag();

                // The tables follow the text in a fixed order: training data, then model details,
                // then pattern validation.
                if( showTrainingValues )
                {
                    WriteTrainingDataDetails( html, modelStatus );
                }

                if( showModelValues )
                {
                    WriteModelDetails( html, modelStatus );
                }

                // Pattern validation is independent of status and appears whenever any pattern
                // results exist. Count is read directly, so PatternStatuses must not be null.
                if( modelStatus.PatternStatuses.Count > 0 )
                {
                    WritePatternValidationDetails( html, modelStatus, propertyName );
                }

                // Closes the scrolling content area; the footer must be rendered outside it so
                // that it stays fixed beneath the scroll region.
                html.RenderEndTag(); // </div>

                // The disclaimer goes with the model table because the accuracy values there and
                // in the success text carry the asterisk it explains.
                WriteFooter( html, showModelValues );

                html.RenderEndTag(); // </body>
                html.RenderEndTag(); // </html>

                // Read while the HtmlTextWriter is still open inside the using block; by this
                // point every opened tag has been closed.
                return writer.ToString();
            }
        }

        /// <summary>
        /// Writes the progress sentence, an optional queue estimate, and, for a queued model with
        /// earlier data, a heading that introduces the previous results shown in the tables after
        /// it.
        /// </summary>
        private static void WriteInProgressDetails( HtmlTextWriter writer, DashboardModelStatus modelStatus, string className, string propertyName )
        {
            string status;

            // AwaitingReindexing takes precedence over both Queued and Training in the wording.
            if( modelStatus.LocalStatus == LocalStatusType.AwaitingReindexing )
                status = "is preparing to train";
            else if( modelStatus.Status == StatusType.Queued )
                status = "has scheduled a task to train";
            else
                status = "is currently training";

            writer.RenderBeginTag( HtmlTextWriterTag.P );
            writer.WriteEncodedText( "M-Files Smart Metadata " + status + " a model for" );

            writer.RenderBeginTag( HtmlTextWriterTag.I );
            // The language name goes inside an italic element with its own leading space; for the
            // universal language id the element is empty, so the sentence reads "a model for
            // documents".
            writer.WriteEncodedText( modelStatus.LanguageId == ModelIdentifier.UniversalLanguageId
                ? ""
                : " " + Utils.GetEnglishLanguageName( modelStatus.LanguageId ) );
            writer.RenderEndTag();

            writer.WriteEncodedText( " documents" );

            writer.WriteEncodedText( " in the " );
            writer.RenderBeginTag( HtmlTextWriterTag.I );
            writer.WriteEncodedText( className );
            writer.RenderEndTag();
            writer.WriteEncodedText( " class with matches in the document contents for the " );

            writer.RenderBeginTag( HtmlTextWriterTag.I );
            writer.WriteEncodedText( propertyName );
            writer.RenderEndTag();

            writer.WriteEncodedText( " property. " );

            // The queue estimate appears only while the local state is QueuedOrTraining and the
            // position is positive; for example, a position of 3 gives "Approximately 3 tasks will
            // be completed before the next training task."
            if( modelStatus.LocalStatus == LocalStatusType.QueuedOrTraining
                && modelStatus.PositionInQueue > 0 )
            {
                writer.WriteEncodedText( string.Format( "Approximately {0} tasks will be completed ",
                    modelStatus.PositionInQueue ) );
                writer.WriteEncodedText( "before the next training task. " );
            }

            writer.WriteEncodedText( "Come back later for results." );

            writer.RenderEndTag();

            // if the model was retrained (i.e. we skipped training), then write those details
            if( modelStatus.Status == StatusType.Queued
                && modelStatus.DocumentCount > 0 )
            {
                // Uses the same DocumentCount > 0 test as the caller's showTrainingValues, so this
                // heading appears exactly when the training table follows it.
                writer.RenderBeginTag( HtmlTextWriterTag.P );
                writer.WriteEncodedText( "Information about the previously trained model:" );
                writer.RenderEndTag();
            }
        }

        /// <summary>
        /// Error text uses the same sentence structure as the in-progress text and offers only a
        /// retry, since no counts or metrics are shown for this status.
        /// </summary>
        private static void WriteErrorDetails( HtmlTextWriter writer, DashboardModelStatus modelStatus, string className, string propertyName )
        {
            writer.RenderBeginTag( HtmlTextWriterTag.P );
            writer.WriteEncodedText( "M-Files Smart Metadata encountered an error while training a model for" );

            writer.RenderBeginTag( HtmlTextWriterTag.I );
            // Same language handling as in the in-progress sentence: empty italics for the
            // universal language, otherwise a space and the English language name.
            writer.WriteEncodedText( modelStatus.LanguageId == ModelIdentifier.UniversalLanguageId
                ? ""
                : " " + Utils.GetEnglishLanguageName( modelStatus.LanguageId ) );
            writer.RenderEndTag();

            writer.WriteEncodedText( " documents" );

            writer.WriteEncodedText( " in the " );
            writer.RenderBeginTag( HtmlTextWriterTag.I );
            writer.WriteEncodedText( className );
            writer.RenderEndTag();
            writer.WriteEncodedText( " class with matches in the document contents for the " );

            writer.RenderBeginTag( HtmlTextWriterTag.I );
            writer.WriteEncodedText( propertyName );
            writer.RenderEndTag();

            writer.WriteEncodedText( " property. Please try again later." );
            writer.RenderEndTag();
        }

        /// <summary>
        /// Explains which sample threshold was missed and then gives a fixed remedy paragraph. Only
        /// the first failing threshold, checked in order of documents, matches, candidates, is
        /// reported.
        /// </summary>
        private static void WriteNotEnoughSamplesDetails( HtmlTextWriter writer, DashboardModelStatus modelStatus, string className, string propertyName, 
            ClassifierConfiguration propertyConfig )
        {
            // Configured thresholds are used when present; a null configuration falls back to 10
            // documents, 10 positive matches and 20 total candidates.
            var minNumber = propertyConfig?.MinimumTrainingDocuments ?? 10;
            var minPositives = propertyConfig?.MinimumPositiveInstances ?? 10;
            var minTotal = propertyConfig?.MinimumTrainingInstances ?? 20;
            // Candidates are every instance found, positive and negative; this is the same sum
            // shown in the training table's Candidates column.
            var total = modelStatus.NegativeInstanceCount + modelStatus.PositiveInstanceCount;

            writer.RenderBeginTag( HtmlTextWriterTag.P );
            writer.WriteEncodedText( "M-Files Smart Metadata was able to find " );

            writer.RenderBeginTag( HtmlTextWriterTag.I );
            // The count and the optional language name share one italic element, so the text reads
            // as the count followed by a language name, or the count alone for the universal
            // language.
            writer.WriteEncodedText( modelStatus.DocumentCount.ToString() );

            writer.WriteEncodedText( modelStatus.LanguageId == ModelIdentifier.UniversalLanguageId
                ? ""
                : " " + Utils.GetEnglishLanguageName( modelStatus.LanguageId ) );

            writer.RenderEndTag();

            // Chooses the singular for exactly one document; zero and every other count use
            // "documents".
            writer.WriteEncodedText( " "+ ( modelStatus.DocumentCount == 1 ? "document" : "documents" ) + " in the " );
            writer.RenderBeginTag( HtmlTextWriterTag.I );
            writer.WriteEncodedText( className );
            writer.RenderEndTag();
            writer.WriteEncodedText( " class with matches in the document contents for the " );

            writer.RenderBeginTag( HtmlTextWriterTag.I );
            writer.WriteEncodedText( propertyName );
            writer.RenderEndTag();
            
            writer.WriteEncodedText( " property." );

            // The candidate and match figures are written only once the document minimum is
            // reached, since the following paragraph otherwise reports the document shortfall
            // instead.
            if( modelStatus.DocumentCount >= minNumber )
            {
                writer.WriteEncodedText( string.Format( " Within those documents there were {0} candidates for the ", total ) );
                writer.RenderBeginTag( HtmlTextWriterTag.I );
                writer.WriteEncodedText( propertyName );
                writer.RenderEndTag();
                writer.WriteEncodedText( string.Format( " property, including {0} actual matches ", modelStatus.PositiveInstanceCount )
                    + "from the metadata card." );
            }

            writer.RenderEndTag(); // </p>

            // Worked example with the fallback thresholds: 12 documents, 6 positives and 20
            // negatives pass the document check (12 >= 10), fail the match check (6 < 10), and
            // report the minimum of 10 matches. The candidate check (26 < 20) is never reached. If
            // all three pass, no threshold paragraph is written.
            if( modelStatus.DocumentCount < minNumber )
            {
                writer.RenderBeginTag( HtmlTextWriterTag.P );
                writer.WriteEncodedText( " The minimum number of documents with matches required is " );
                writer.RenderBeginTag( HtmlTextWriterTag.I );
                writer.WriteEncodedText( minNumber.ToString() + "." );
                writer.RenderEndTag();
                writer.RenderEndTag();  // </p>
            }
            else if( modelStatus.PositiveInstanceCount < minPositives )
            {
                writer.RenderBeginTag( HtmlTextWriterTag.P );
                writer.WriteEncodedText( " The minimum number of matches required is " );
                writer.RenderBeginTag( HtmlTextWriterTag.I );
                writer.WriteEncodedText( minPositives.ToString() + "." );
                writer.RenderEndTag();
                writer.RenderEndTag();  // </p>
            }
            else if( total < minTotal )
            {
                writer.RenderBeginTag( HtmlTextWriterTag.P );
                writer.WriteEncodedText( " The minimum number of candidates required is " );
                writer.RenderBeginTag( HtmlTextWriterTag.I );
                writer.WriteEncodedText( minTotal.ToString() + "." );
                writer.RenderEndTag();
                writer.RenderEndTag();  // </p>
            }

            // The remedy paragraph is written whatever threshold failed, including when none of
            // the three checks reported a shortfall.
            writer.RenderBeginTag( HtmlTextWriterTag.P );
            writer.WriteEncodedText( "To remedy this, add more " );

            // Here the language name comes before "documents" with a trailing space, unlike the
            // leading-space form used in the sentences above.
            writer.WriteEncodedText( modelStatus.LanguageId == ModelIdentifier.UniversalLanguageId
                ? ""
                : Utils.GetEnglishLanguageName( modelStatus.LanguageId ) + " " );

            writer.WriteEncodedText( "documents (in this class) which have the " );

            writer.RenderBeginTag( HtmlTextWriterTag.I );
            writer.WriteEncodedText( propertyName );
            writer.RenderEndTag();

            writer.WriteEncodedText( " property in their document contents. Also ensure that " );

            writer.RenderBeginTag( HtmlTextWriterTag.I );
            writer.WriteEncodedText( propertyName );
            writer.RenderEndTag();

            writer.WriteEncodedText( " properties match the information in each document. "
                + "Documents that are images or scans cannot be used by M-Files Smart Metadata. They must be first processed using OCR." );
            writer.RenderEndTag(); // </p>
        }

        /// <summary>
        /// Writes one paragraph per validation requirement, stating whether it was met, the
        /// achieved value and, when unmet, the required bound. A closing hint paragraph follows if
        /// any requirement failed.
        /// </summary>
        private static void WriteInvalidMetricDetails( HtmlTextWriter writer, DashboardModelStatus modelStatus, string className, string propertyName, 
            ClassifierConfiguration propertyConfig )
        {
            // A null configuration, a null list or an empty list all fall back to a single
            // requirement of F1 greater than or equal to 0.75. Its Tolerance is left at the type's
            // default.
            var validation = propertyConfig != null && propertyConfig.ValidationRequirements?.Any() == true
                ? propertyConfig.ValidationRequirements
                : new List<ClassifierValidationRequirement> { new ClassifierValidationRequirement
                {
                    Metric = ModelValidationMetric.F1Score,
                    Operation = ModelValidationOperation.GreaterThanOrEqual,
                    Value = 0.75
                } };

            // Set when any requirement is unmet; it controls only the closing hint, not the
            // per-requirement paragraphs.
            var invalid = false;
            foreach( var validationEntry in validation )
            {
                // A metric missing from the switch leaves actual at 0, the metric name empty and
                // no percent formatting, yet a paragraph is still written for it.
                double actual = 0;
                double expected = validationEntry.Value;
                bool asPercent = false;
                string metricName = "";

                switch( validationEntry.Metric )
                {
                    case ModelValidationMetric.Accuracy:
                        actual = modelStatus.Accuracy;
                        metricName = "accuracy";
                        asPercent = true;
                        break;

                    case ModelValidationMetric.AreaUnderPrecisionRecallCurve:
                        actual = modelStatus.AreaUnderPrecisionRecallCurve;
                        metricName = "area under precision-recall curve";
                        asPercent = false;
                        break;

                    case ModelValidationMetric.AreaUnderRocCurve:
                        actual = modelStatus.AreaUnderRocCurve;
                        metricName = "area under ROC curve";
                        asPercent = false;
                        break;

                    case ModelValidationMetric.Entropy:
                        actual = modelStatus.Entropy;
                        metricName = "entropy";
                        asPercent = false;
                        break;

                    // The F1 requirement is labelled "accuracy" and read through GetF1ForDisplay,
                    // so for Rule results it is judged against the count-derived figure rather
                    // than the stored F1Score.
                    case ModelValidationMetric.F1Score:
                        actual = GetF1ForDisplay( modelStatus );
                        metricName = "accuracy";
                        asPercent = true;
                        break;

                    case ModelValidationMetric.LogLoss:
                        actual = modelStatus.LogLoss;
                        metricName = "log-loss";
                        asPercent = false;
                        break;

                    case ModelValidationMetric.LogLossReduction:
                        actual = modelStatus.LogLossReduction;
                        metricName = "log-loss reduction";
                        asPercent = false;
                        break;

                    case ModelValidationMetric.NegativePrecision:
                        actual = modelStatus.NegativePrecision;
                        metricName = "negative precision";
                        asPercent = true;
                        break;

                    case ModelValidationMetric.NegativeRecall:
                        actual = modelStatus.NegativeRecall;
                        metricName = "negative recall";
                        asPercent = true;
                        break;

                    case ModelValidationMetric.PositivePrecision:
                        actual = modelStatus.PositivePrecision;
                        metricName = "positive precision";
                        asPercent = true;
                        break;

                    case ModelValidationMetric.PositiveRecall:
                        actual = modelStatus.PositiveRecall;
                        metricName = "positive recall";
                        asPercent = true;
                        break;
                }

                // NaN would make every comparison below false and print as "NaN", so it is treated
                // as 0 before evaluation.
                if( double.IsNaN( actual ) )
                {
                    actual = 0;
                }

                var operation = "";
                var met = false;

                // Comparisons use the unrounded fraction; the percentage rounding happens only
                // afterwards for display. An operation missing from the switch leaves met false
                // and writes no bound text.
                switch( validationEntry.Operation )
                {
                    case ModelValidationOperation.Equal:
                        operation = " The value required is ";
                        // Equality is judged within the requirement's tolerance: with value 0.8
                        // and tolerance 0.01, an actual of 0.795 counts as met.
                        met = Math.Abs( actual - validationEntry.Value ) < validationEntry.Tolerance;
                        break;

                    case ModelValidationOperation.GreaterThan:
                        operation = " The minimum required is ";
                        met = actual > validationEntry.Value;
                        break;

                    case ModelValidationOperation.GreaterThanOrEqual:
                        operation = " The minimum required is ";
                        // Tolerance lowers the bound: value 0.75 with tolerance 0.02 accepts 0.73
                        // or above, while the message still shows 75%.
                        met = actual >= validationEntry.Value - validationEntry.Tolerance;
                        break;

                    case ModelValidationOperation.LessThan:
                        operation = " The maximum required is ";
                        met = actual < validationEntry.Value;
                        break;

                    case ModelValidationOperation.LessThanOrEqual:
                        operation = " The maximum required is ";
                        // The upper bound is widened by the tolerance and compared with a strict
                        // less-than, so a value exactly equal to value plus tolerance is not met.
                        met = actual < validationEntry.Value + validationEntry.Tolerance;
                        break;
                }

                // Percent metrics are shown as whole numbers: 0.6843 becomes 68 and a 0.75 bound
                // becomes 75. Non-percent metrics are printed as raw doubles.
                if( asPercent )
                {
                    actual = Math.Round( actual * 100 );
                    expected = Math.Round( validationEntry.Value * 100 );
                }

                // The opening words switch between "able" and "not able" on this requirement
                // alone, so a model with several requirements can show both forms.
                writer.RenderBeginTag( HtmlTextWriterTag.P );
                writer.WriteEncodedText( "M-Files Smart Metadata was " + ( met ? "" : "not " )
                    + "able to find sufficient patterns in the " );

                writer.RenderBeginTag( HtmlTextWriterTag.I );
                writer.WriteEncodedText( className );
                writer.RenderEndTag();

                writer.WriteEncodedText( " documents to provide accurate suggestions for the " );

                writer.RenderBeginTag( HtmlTextWriterTag.I );
                writer.WriteEncodedText( propertyName );
                writer.RenderEndTag();

                writer.WriteEncodedText( " property. " );
                writer.WriteEncodedText( "The best " + metricName + " that M-Files Smart Metadata could achieve is approximately " );
                writer.RenderBeginTag( HtmlTextWriterTag.I );
                // Uses the current culture's number formatting, since ToString is called without a
                // format provider.
                writer.WriteEncodedText( actual.ToString() + ( asPercent ? "%" : "" ) + "." );
                writer.RenderEndTag();

                // The bound is printed only for unmet requirements, and only those mark the page
                // as invalid.
                if( !met )
                {
                    writer.WriteEncodedText( operation );
                    writer.RenderBeginTag( HtmlTextWriterTag.I );
                    writer.WriteEncodedText( expected.ToString() + ( asPercent ? "%" : "" ) + "." );
                    writer.RenderEndTag();
                    invalid = true;
                }

                writer.RenderEndTag(); // </p>
            }

            // The hint is written once, after all the requirement paragraphs, no matter how many
            // of them failed.
            if( invalid )
            {
                writer.RenderBeginTag( HtmlTextWriterTag.P );
                writer.WriteEncodedText( "M-Files Smart Metadata works best when the documents in a class are similar "
                    + "and the properties for a document match what is found in the document contents." );
                writer.RenderEndTag(); // </p>
            }
        }

        /// <summary>
        /// Success text carries only the accuracy figure, marked with an asterisk that the footer
        /// disclaimer explains; the caller always enables that disclaimer for this status.
        /// </summary>
        private static void WriteSuccessDetails( HtmlTextWriter writer, DashboardModelStatus modelStatus, string className, string propertyName )
        {
            writer.RenderBeginTag( HtmlTextWriterTag.P );
            writer.WriteEncodedText( "M-Files Smart Metadata was able to successfully train a model for " );
            writer.RenderBeginTag( HtmlTextWriterTag.I );
            writer.WriteEncodedText( className );
            writer.RenderEndTag();
            writer.WriteEncodedText( " documents to provide accurate suggestions for the " );

            writer.RenderBeginTag( HtmlTextWriterTag.I );
            writer.WriteEncodedText( propertyName );
            writer.RenderEndTag();

            writer.WriteEncodedText( " property. " );
            writer.WriteEncodedText( "The best accuracy that M-Files Smart Metadata could achieve is approximately " );

            writer.RenderBeginTag( HtmlTextWriterTag.I );
            // The fraction is scaled to a percentage rounded to two decimals, so 0.91234 shows as
            // 91.23%.
            writer.WriteEncodedText( Math.Round( GetF1ForDisplay( modelStatus ) * 100, 2 ).ToString() + "%*." );
            writer.RenderEndTag();

            writer.RenderEndTag(); // </p>
        }

        /// <summary>
        /// A one-row, three-column table of documents, positive matches and candidates, where
        /// candidates is the sum of positive and negative instances. For example, 40 positives and
        /// 60 negatives show as 40 and 100.
        /// </summary>
        private static void WriteTrainingDataDetails( HtmlTextWriter writer, DashboardModelStatus modelStatus )
        {
            writer.RenderBeginTag( HtmlTextWriterTag.Div );
            {
                // The styles are queued after the wrapper div opens, so they apply to the table,
                // not the div.
                writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "100%" );
                writer.AddStyleAttribute( HtmlTextWriterStyle.TextAlign, "center" );
                writer.RenderBeginTag( HtmlTextWriterTag.Table );
                {
                    writer.RenderBeginTag( HtmlTextWriterTag.Thead );
                    {
                        writer.RenderBeginTag( HtmlTextWriterTag.Tr );
                        {
                            writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "33.33%" );
                            writer.RenderBeginTag( HtmlTextWriterTag.Th );
                            writer.WriteEncodedText( "Documents" );
                            writer.RenderEndTag();

                            writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "33.33%" );
                            writer.RenderBeginTag( HtmlTextWriterTag.Th );
                            writer.WriteEncodedText( "Matches" );
                            writer.RenderEndTag();

                            writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "33.33%" );
                            writer.RenderBeginTag( HtmlTextWriterTag.Th );
                            writer.WriteEncodedText( "Candidates" );
                            writer.RenderEndTag();
                        }
                        writer.RenderEndTag(); // </tr>
                    }
                    writer.RenderEndTag(); // </thead>

                    writer.RenderBeginTag( HtmlTextWriterTag.Tbody );
                    {
                        writer.RenderBeginTag( HtmlTextWriterTag.Tr );
                        {
                            writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "33.33%" );
                            writer.RenderBeginTag( HtmlTextWriterTag.Td );
                            writer.WriteEncodedText( modelStatus.DocumentCount.ToString() );
                            writer.RenderEndTag();

                            writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "33.33%" );
                            writer.RenderBeginTag( HtmlTextWriterTag.Td );
                            writer.WriteEncodedText( modelStatus.PositiveInstanceCount.ToString() );
                            writer.RenderEndTag();

                            writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "33.33%" );
                            writer.RenderBeginTag( HtmlTextWriterTag.Td );
                            // This sum matches the candidate total used in the not-enough-samples
                            // text, so the sentence and the table agree.
                            writer.WriteEncodedText( ( modelStatus.PositiveInstanceCount + modelStatus.NegativeInstanceCount ).ToString() );
                            writer.RenderEndTag();
                        }
                        writer.RenderEndTag(); // </tr>
                    }
                    writer.RenderEndTag(); // </tbody>
                }
                writer.RenderEndTag(); // </table>
            }
            writer.RenderEndTag(); // </div>
        }

        /// <summary>
        /// A one-row table of last training time, duration in seconds and display accuracy, with
        /// the same column layout as the training table.
        /// </summary>
        private static void WriteModelDetails( HtmlTextWriter writer, DashboardModelStatus modelStatus )
        {
            writer.RenderBeginTag( HtmlTextWriterTag.Div );
            {
                writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "100%" );
                writer.AddStyleAttribute( HtmlTextWriterStyle.TextAlign, "center" );
                writer.RenderBeginTag( HtmlTextWriterTag.Table );
                {
                    writer.RenderBeginTag( HtmlTextWriterTag.Thead );
                    {
                        writer.RenderBeginTag( HtmlTextWriterTag.Tr );
                        {
                            writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "33.33%" );
                            writer.RenderBeginTag( HtmlTextWriterTag.Th );
                            writer.WriteEncodedText( "Last Trained" );
                            writer.RenderEndTag();

                            writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "33.33%" );
                            writer.RenderBeginTag( HtmlTextWriterTag.Th );
                            writer.WriteEncodedText( "Duration (s)" );
                            writer.RenderEndTag();

                            writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "33.33%" );
                            writer.RenderBeginTag( HtmlTextWriterTag.Th );
                            writer.WriteEncodedText( "Accuracy (F1)" );
                            writer.RenderEndTag();
                        }
                        writer.RenderEndTag(); // </tr>
                    }
                    writer.RenderEndTag(); // </thead>

                    writer.RenderBeginTag( HtmlTextWriterTag.Tbody );
                    {
                        writer.RenderBeginTag( HtmlTextWriterTag.Tr );
                        {
                            writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "33.33%" );
                            writer.RenderBeginTag( HtmlTextWriterTag.Td );
                            // LastTrained is converted to the server's local time and formatted
                            // with the current culture's defaults.
                            writer.WriteEncodedText( modelStatus.LastTrained.ToLocalTime().ToString() );
                            writer.RenderEndTag();

                            writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "33.33%" );
                            writer.RenderBeginTag( HtmlTextWriterTag.Td );

                            // Rule results have no training run to time, so a dash is shown
                            // instead of a duration.
                            if( modelStatus.Status == StatusType.Rule )
                            {
                                writer.WriteEncodedText( "-" );
                            }
                            else
                            {
                                // Durations under one second keep three decimals and longer ones
                                // keep two: 850 ms shows as 0.85, and 1234 ms shows as 1.23.
                                writer.WriteEncodedText( Math.Round( modelStatus.TrainingTimeMillis / 1000.0,
                                    modelStatus.TrainingTimeMillis < 1000 ? 3 : 2 ).ToString() );
                            }

                            writer.RenderEndTag();

                            writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "33.33%" );
                            writer.RenderBeginTag( HtmlTextWriterTag.Td );
                            // Uses the same scaling and asterisk as the success text, so both
                            // places show the same figure for one status.
                            writer.WriteEncodedText( Math.Round( GetF1ForDisplay( modelStatus ) * 100, 2 ).ToString() + "%*" );
                            writer.RenderEndTag();
                        }
                        writer.RenderEndTag(); // </tr>
                    }
                    writer.RenderEndTag(); // </tbody>
                }
                writer.RenderEndTag(); // </table>
            }
            writer.RenderEndTag(); // </div>
        }

        /// <summary>
        /// Lists each configured pattern once, with one row per language giving its validation
        /// status, an error icon for any non-valid result, and file, match and length figures.
        /// </summary>
        private static void WritePatternValidationDetails( HtmlTextWriter writer, DashboardModelStatus modelStatus, string propertyName )
        {
            writer.AddStyleAttribute( "border-top", "1px solid #f0f0f0" );
            writer.AddStyleAttribute( "margin", "16px 0" );
            writer.RenderBeginTag( HtmlTextWriterTag.Div );
            {
                // Entries are grouped by pattern text, and LINQ keeps groups in order of first
                // appearance. The grouping is deferred, so it is evaluated both by Count and by
                // the loop below.
                var groups = modelStatus.PatternStatuses.GroupBy( x => x.Pattern );
                writer.RenderBeginTag( HtmlTextWriterTag.P );
                // Chooses singular or plural wording by the number of distinct patterns, not by
                // the number of entries.
                writer.WriteEncodedText( "The following " + ( groups.Count() == 1 ? "pattern is" : "patterns are" )
                    + " configured to help find matches for the " );

                writer.RenderBeginTag( HtmlTextWriterTag.I );
                writer.WriteEncodedText( propertyName );
                writer.RenderEndTag();

                writer.WriteEncodedText( " property: " );
                writer.RenderEndTag();

                // Each group writes its pattern as a bold heading, then a table with one row per
                // entry in that group.
                foreach( var group in groups )
                {
                    writer.AddStyleAttribute( HtmlTextWriterStyle.FontWeight, "bold" );
                    writer.RenderBeginTag( HtmlTextWriterTag.P );
                    writer.WriteEncodedText( group.Key );
                    writer.RenderEndTag(); // </p>

                    writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "100%" );
                    writer.AddStyleAttribute( HtmlTextWriterStyle.TextAlign, "left" );
                    writer.RenderBeginTag( HtmlTextWriterTag.Table );
                    {
                        writer.RenderBeginTag( HtmlTextWriterTag.Tbody );
                        {
                            foreach( var entry in group )
                            {
                                writer.RenderBeginTag( HtmlTextWriterTag.Tr );
                                {
                                    string status;
                                    // Every status except Valid is treated as an error, so the
                                    // icon also appears for not-validated and insufficient-data
                                    // results.
                                    var isError = true;

                                    switch( entry.ValidationStatus )
                                    {
                                        case ValidationStatusType.InvalidSyntax:
                                            status = "Invalid syntax";
                                            break;

                                        case ValidationStatusType.MissingValueGroup:
                                            status = "Missing \"value\" group";
                                            break;

                                        case ValidationStatusType.Valid:
                                            status = "Valid";
                                            isError = false;
                                            break;

                                        case ValidationStatusType.NotEnoughDataForValidation:
                                            status = "Not enough data for validation";
                                            break;

                                        case ValidationStatusType.TooSpecific:
                                            status = "Too specific";
                                            break;

                                        case ValidationStatusType.TooGeneric:
                                            status = "Too generic";
                                            break;

                                        // Any status value outside the listed cases is shown as
                                        // "Not validated" and keeps the error icon.
                                        case ValidationStatusType.NotValidated:
                                        default:
                                            status = "Not validated";
                                            break;
                                    }

                                    // The fixed-width first cell is written for every row, empty
                                    // for valid entries, so the text columns stay aligned between
                                    // rows.
                                    writer.AddStyleAttribute( "width", "16px" );
                                    writer.RenderBeginTag( HtmlTextWriterTag.Td );
                                    // The icon is an empty inline-block span sized to 16px that
                                    // shows a background image resolved relative to the popup
                                    // page.
                                    if( isError )
                                    {
                                        writer.AddStyleAttribute( "display", "inline-block" );
                                        writer.AddStyleAttribute( "background-image", "url( './img/error-xlarge.png' )" );
                                        writer.AddStyleAttribute( "background-size", "16px 16px" );
                                        writer.AddStyleAttribute( "width", "16px" );
                                        writer.AddStyleAttribute( "height", "16px" );
                                        writer.AddStyleAttribute( "margin-top", "2px" );
                                        writer.RenderBeginTag( HtmlTextWriterTag.Span );
                                        writer.RenderEndTag();
                                    }
                                    writer.RenderEndTag(); // </td>

                                    writer.RenderBeginTag( HtmlTextWriterTag.Td );
                                    // Each row names its language, so a pattern validated in
                                    // several languages gets one row per language under the same
                                    // heading.
                                    writer.WriteEncodedText( Utils.GetEnglishLanguageName( entry.LanguageId ) + ": " + status );
                                    writer.RenderEndTag();

                                    // The statistics cell takes 45% of the row and holds a nested
                                    // two-row table of figures.
                                    writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "45%" );
                                    writer.RenderBeginTag( HtmlTextWriterTag.Td );

                                    writer.AddStyleAttribute( HtmlTextWriterStyle.FontSize, "12px" );
                                    writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "100%" );
                                    writer.AddStyleAttribute( HtmlTextWriterStyle.TextAlign, "left" );
                                    writer.RenderBeginTag( HtmlTextWriterTag.Table );
                                    {
                                        writer.RenderBeginTag( HtmlTextWriterTag.Tbody );
                                        {
                                            writer.RenderBeginTag( HtmlTextWriterTag.Tr );
                                            {
                                                writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "140px" );
                                                writer.RenderBeginTag( HtmlTextWriterTag.Td );
                                                writer.WriteEncodedText( "Files/Matches:" );
                                                // The non-breaking space is written raw, because
                                                // WriteEncodedText would escape its ampersand and
                                                // show the entity text.
                                                writer.Write( "&nbsp;" );
                                                writer.RenderEndTag();

                                                writer.RenderBeginTag( HtmlTextWriterTag.Td );
                                                writer.WriteEncodedText( string.Format( "{0}/{1}", entry.FilesValidated, entry.Matches ) );
                                                writer.RenderEndTag();
                                            }
                                            writer.RenderEndTag(); // </tr>

                                            writer.RenderBeginTag( HtmlTextWriterTag.Tr );
                                            {
                                                writer.AddStyleAttribute( HtmlTextWriterStyle.Width, "140px" );
                                                writer.RenderBeginTag( HtmlTextWriterTag.Td );
                                                writer.WriteEncodedText( "Lengths (min/max/avg):" );
                                                writer.Write( "&nbsp;" );
                                                writer.RenderEndTag();

                                                writer.RenderBeginTag( HtmlTextWriterTag.Td );
                                                // Minimum and maximum lengths appear unchanged, and
                                                // the mean is rounded to two decimals, so 4, 20 and
                                                // 9.876 show as 4/20/9.88.
                                                writer.WriteEncodedText( string.Format( "{0}/{1}", entry.MinMatchLength, entry.MaxMatchLength )
                                                    + string.Format( "/{0}", Math.Round( entry.MeanMatchLength, 2 ) ) );
                                                writer.RenderEndTag();
                                            }
                                            writer.RenderEndTag(); // </tr>
                                        }
                                        writer.RenderEndTag(); // </tbody>
                                    }
                                    writer.RenderEndTag(); // </table>
                                    writer.RenderEndTag(); // </td>
                                }
                                writer.RenderEndTag(); // </tr>
                            }
                        }
                        writer.RenderEndTag(); // </tbody>
                    }
                    writer.RenderEndTag(); // </table>
                }
            }
            writer.RenderEndTag(); // </div>
        }

        /// <summary>
        /// Renders the fixed footer: a Close button on the right and, when requested, the accuracy
        /// disclaimer beside it.
        /// </summary>
        private static void WriteFooter( HtmlTextWriter writer, bool showDisclaimer )
        {
            // Absolute positioning at bottom 0 with a height of 56px fills the gap left below the
            // content area. The white background hides any content scrolling behind the footer.
            writer.AddStyleAttribute( HtmlTextWriterStyle.Padding, "16px 0" );
            writer.AddStyleAttribute( HtmlTextWriterStyle.Position, "absolute" );
            writer.AddStyleAttribute( "bottom", "0" );
            writer.AddStyleAttribute( HtmlTextWriterStyle.Left, "16px" );
            writer.AddStyleAttribute( "right", "16px" );
            writer.AddStyleAttribute( "height", "56px" );
            writer.AddStyleAttribute( HtmlTextWriterStyle.BackgroundColor, "white" );
            writer.AddStyleAttribute( "border-top", "1px solid #f0f0f0" );
            writer.RenderBeginTag( HtmlTextWriterTag.Div );
            {
                writer.AddStyleAttribute( "border", "0" );
                writer.AddStyleAttribute( HtmlTextWriterStyle.Cursor, "pointer" );
                writer.AddStyleAttribute( HtmlTextWriterStyle.FontWeight, "300" );
                writer.AddStyleAttribute( "background", "#b2b2b2" );
                writer.AddStyleAttribute( "float", "right" );
                writer.AddStyleAttribute( HtmlTextWriterStyle.Color, "white" );
                writer.AddStyleAttribute( "min-width", "80px" );
                writer.AddStyleAttribute( HtmlTextWriterStyle.Padding, "4px 6px 4px 6px" );

                // Calls the function that the head script's OnNewDashboard defines; the button
                // works only once the host has called that hook.
                writer.AddAttribute( HtmlTextWriterAttribute.Onclick, "window.closePopup()" );
                writer.RenderBeginTag( HtmlTextWriterTag.Button );
                writer.WriteEncodedText( "Close" );
                writer.RenderEndTag();

                // The asterisked note explains the figures marked with an asterisk in the success
                // text and the model table.
                if( showDisclaimer )
                {
                    writer.AddStyleAttribute( "line-height", "24px" );
                    writer.AddStyleAttribute( HtmlTextWriterStyle.FontSize, "12px" );
                    writer.RenderBeginTag( HtmlTextWriterTag.Span );
                    writer.WriteEncodedText( "*The accuracy can be different between training and actual use." );
                    writer.RenderEndTag();
                }
            }
            writer.RenderEndTag();
        }

        /// <summary>
        /// Returns the accuracy figure shown to users as a fraction between 0 and 1. For
        /// Rule it is derived from the instance counts instead of the stored F1Score.
        /// Callers multiply it by 100 for display.
        /// </summary>
        private static double GetF1ForDisplay( DashboardModelStatus modelStatus )
        {
            // when we skip, F1 isn't available and is actually set to the average F1 from between
            // this and the last iteration - which will make folks think the model isn't doing
            // as well as it is.
            // most folks don't know what F1 means, so we'll fudge it for display purposes here
            if( modelStatus.Status == StatusType.Rule )
            {
                // With no positive instances the figure is 0; this also prevents 0 divided by 0
                // when both counts are zero.
                if( modelStatus.PositiveInstanceCount == 0 )
                    return 0;

                // Negatives count at half weight: 30 positives and 20 negatives give 30 / (30 +
                // 10) = 0.75, shown as 75%. Any positive count with no negatives gives 1.
                return (double)modelStatus.PositiveInstanceCount / ( modelStatus.PositiveInstanceCount + modelStatus.NegativeInstanceCount / 2.0 );
            }
            else
            {
                return modelStatus.F1Score;
            }
        }
    }
}
