/*
 * Builds a standalone HTML page for a popup that explains a poor training result for one class. It
 * finds the class's entry in the provider's dashboard model-status data by label. It then writes
 * the page with HtmlTextWriter into a StringWriter. The head holds a script hook that sizes,
 * titles and locks the dashboard window and defines window.closePopup. The body holds a message
 * chosen by the junk flag, a fixed tip paragraph, and a bottom-pinned Close button that calls that
 * function.
 */
using CyviRel.ServerBackends.ClassifierClient;
using System;
using System.Linq;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard
{
    internal static class ClassifierDashboardPopupGenerator
    {
        /// <summary>
        /// Generates content for class details popup HTML from request.
        /// </summary>
        /// <param name="provider">The indexer multiprovider</param>
        /// <param name="classLabel">The class label</param>
        /// <returns>HTML with content.</returns>
        internal static string GenerateStatusDetailsContent( IDashboardDataProvider provider, string classLabel )
        {
            // A null provider is treated as a disabled service, and the method throws instead of
            // returning a page. Callers must be ready to catch a plain Exception.
            if( provider == null )
            {
                throw new Exception( "Service is disabled." );
            }
            // The lookup uses == on strings, so it is ordinal and case-sensitive. If labels
            // repeat, the first match wins. DashboardData, ModelStatus and Classes must all be
            // non-null for the chain to run.
            var classStatusInfo = provider
                .DashboardData
                .ModelStatus
                .Classes
                .Where( c => c.ClassLabel == classLabel).FirstOrDefault();
            // If no class has this exact label, the method throws with the label in the message
            // instead of rendering an empty page.
            if( classStatusInfo == null )
            {
                throw new Exception( String.Format( "Class status for {0} not available", classLabel ) );
            }

            var htmlBuilder = new System.IO.StringWriter();
            // Attributes added with AddStyleAttribute or AddAttribute apply only to the next
            // RenderBeginTag. Each RenderBeginTag must be matched by a RenderEndTag in reverse
            // order, or the markup nests wrongly.
            using( var htmlWriter = new System.Web.UI.HtmlTextWriter( htmlBuilder ) )
            {
                htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.Html );

                htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.Head );
                string titleString = "Training Status Details";
                htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.Script );
                // The title is concatenated into a JavaScript string literal unescaped. A title
                // with a double quote or backslash would break the script. OnNewDashboard also
                // defines window.closePopup, which the button uses.
                htmlWriter.Write( "function OnNewDashboard(db){db.Window.SetDefaultSize(300,300,true);db.Window.Title=\"" + titleString + "\"; db.Window.Resizable=false;window.closePopup=function(){db.Window.Close()};}" );
                htmlWriter.RenderEndTag();
                htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.Title );
                htmlWriter.Write( titleString );
                htmlWriter.RenderEndTag();
                htmlWriter.RenderEndTag();

                htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.Body );
                htmlWriter.AddStyleAttribute( System.Web.UI.HtmlTextWriterStyle.FontFamily, "'Segoe UI', Verdana, sans-serif" );
                htmlWriter.AddStyleAttribute( System.Web.UI.HtmlTextWriterStyle.Color, "#808080" );
                htmlWriter.AddStyleAttribute( System.Web.UI.HtmlTextWriterStyle.Padding, "16px" );
                // The three style attributes added above attach to this outer div, which wraps the
                // whole content.
                htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.Div );
                htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.Div );
                // The junk branch says no model could be trained and names a 95% minimum. That
                // figure is literal text, not read from any setting.
                if( classStatusInfo.IsJunk )
                {
                    htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.P );
                    htmlWriter.Write( "M-Files Smart Classifier was not able to train a model to classify the " );
                    htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.I );
                    // The label is written with WriteEncodedText, so characters such as < or & in
                    // class names show as text and not as markup.
                    htmlWriter.WriteEncodedText( classLabel );
                    htmlWriter.RenderEndTag();
                    htmlWriter.Write( " documents." );
                    htmlWriter.Write( " The best accuracy that M-Files Smart Classifier could achieve is approximately " );
                    htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.I );
                    // The F-measure is rounded to two decimals before scaling. For example, 0.8347
                    // becomes 0.83, then 83, and renders as "83%.".
                    htmlWriter.WriteEncodedText( ( Math.Round( classStatusInfo.FMeasure, 2 ) * 100 ).ToString() + "%." );
                    htmlWriter.RenderEndTag();
                    htmlWriter.Write( " The minimum required is " );
                    htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.I );
                    htmlWriter.WriteEncodedText( "95%." );
                    htmlWriter.RenderEndTag();
                    htmlWriter.RenderEndTag();
                }
                else
                {
                    htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.P );
                    htmlWriter.Write( "M-Files Smart Classifier was only able to achieve low performance for classifying " );
                    htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.I );
                    htmlWriter.WriteEncodedText( classLabel );
                    htmlWriter.RenderEndTag();
                    htmlWriter.Write( " documents." );
                    htmlWriter.Write( " The best accuracy that M-Files Smart Classifier could achieve is approximately " );
                    htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.I );
                    htmlWriter.WriteEncodedText( ( Math.Round( classStatusInfo.FMeasure, 2 ) * 100 ).ToString() + "%." );
                    htmlWriter.RenderEndTag();
                    htmlWriter.RenderEndTag();
                }
                // This tip paragraph follows both branches, so it always appears.
                htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.P );
                htmlWriter.WriteEncodedText( "M-Files Smart Classifier works best when there are many similar documents provided for a class. M-Files Smart Classifier also works best when classes are distinct from each other. Having two or more classes with similar characteristics in the vault may degrade performance." );
                htmlWriter.RenderEndTag();

                // Closes the inner and then the outer content div, so the button container below
                // sits outside the padded block.
                htmlWriter.RenderEndTag();
                htmlWriter.RenderEndTag();
                htmlWriter.AddStyleAttribute( System.Web.UI.HtmlTextWriterStyle.Margin, "16px 0" );
                htmlWriter.AddStyleAttribute( System.Web.UI.HtmlTextWriterStyle.Position, "fixed" );
                htmlWriter.AddStyleAttribute( "bottom", "0px" );
                htmlWriter.AddStyleAttribute( "width", "calc(100% - 32px)" );
                // The style attributes above pin this container to the bottom of the window, and
                // the button floats right inside it.
                htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.Div );
                htmlWriter.AddStyleAttribute( "border", "0" );
                htmlWriter.AddStyleAttribute( System.Web.UI.HtmlTextWriterStyle.Cursor, "pointer" );
                htmlWriter.AddStyleAttribute( System.Web.UI.HtmlTextWriterStyle.FontWeight, "300" );
                htmlWriter.AddStyleAttribute( "background", "#b2b2b2" );
                htmlWriter.AddStyleAttribute( "float", "right" );
                htmlWriter.AddStyleAttribute( System.Web.UI.HtmlTextWriterStyle.Color, "white" );
                htmlWriter.AddStyleAttribute( "min-width", "80px" );
                htmlWriter.AddStyleAttribute( System.Web.UI.HtmlTextWriterStyle.Padding, "4px 6px 4px 6px" );
                // The onclick works only after the host has called OnNewDashboard, since
                // closePopup is defined there.
                htmlWriter.AddAttribute( System.Web.UI.HtmlTextWriterAttribute.Onclick, "window.closePopup()" );
                htmlWriter.RenderBeginTag( System.Web.UI.HtmlTextWriterTag.Button );
                htmlWriter.Write( "Close" );
                htmlWriter.RenderEndTag();
                // Closes, in order, the button container, the body and the html element.
                htmlWriter.RenderEndTag();
                htmlWriter.RenderEndTag();
                htmlWriter.RenderEndTag();

                // The text is read inside the using block, before the HtmlTextWriter is disposed,
                // so all rendered output is included.
                return htmlBuilder.ToString();
            }
        }
    }
}
