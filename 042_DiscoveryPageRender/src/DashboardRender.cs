/*
 * Turns dashboard panel models into HTML strings. The summary-instance, evaluation and scenario
 * panels are rendered from Razor templates embedded in this assembly, through one shared
 * RazorLight engine. The debug, log, configuration, metrics and cluster-status panels are handed
 * unchanged to the same-named methods of CyviRel.BatchProcessor.PageRender.DashboardRender, which
 * take that library's own model types.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Discovery.PageRender.Models;
using CyviRel.BatchProcessor.PageRender;
using RazorLight;

namespace Discovery.PageRender
{
    
    
    public static class DashboardRender
    {
        
        /// <summary>
        /// Built once when the class is first used and shared by every call. The memory caching
        /// provider lets the engine keep compiled templates in memory between renders.
        /// </summary>
        private static readonly RazorLightEngine Engine = new RazorLightEngineBuilder()
            .UseEmbeddedResourcesProject(typeof(Discovery.PageRender.DashboardRender))
            .UseMemoryCachingProvider()
            .SetOperatingAssembly(Assembly.GetExecutingAssembly())
            .Build();
        
        /// <summary>
        /// Local templates pass the file-name stem as pageName. That stem must match an embedded
        /// "Views" resource, as RenderSection builds the name.
        /// </summary>
        public static string RenderSummaryInstance(SummaryInstanceModel model)
        {
            return RenderSection("SummaryInstance", model);
        }

        public static string RenderEvaluationPanel(EvaluationPanelModel model)
        {
            return RenderSection("EvaluationPanel", model);
        }

        public static string RenderScenarioPanel(ScenarioPanelModel model)
        {
            return RenderSection("ScenarioPanel", model);
        }
        
        /// <summary>
        /// No local template is involved here; the result and any exceptions come from the batch
        /// processor's renderer.
        /// </summary>
        public static string RenderDebugPanel(CyviRel.BatchProcessor.PageRender.Models.DebugPanelModel model)
        {
            return CyviRel.BatchProcessor.PageRender.DashboardRender.RenderDebugPanel(model);
        }

        public static string RenderLogPanel(CyviRel.BatchProcessor.PageRender.Models.LogPanelModel model)
        {
            return CyviRel.BatchProcessor.PageRender.DashboardRender.RenderLogPanel(model);
        }

        public static string RenderConfigurationPanel(CyviRel.BatchProcessor.PageRender.Models.ConfigPanelModel model)
        {
            return CyviRel.BatchProcessor.PageRender.DashboardRender.RenderConfigurationPanel(model);
        }

        public static string RenderMetricsPanel(CyviRel.BatchProcessor.PageRender.Models.MetricsPanelModel model)
        {
            return CyviRel.BatchProcessor.PageRender.DashboardRender.RenderMetricsPanel(model);
        }

        public static string RenderClusterStatusPanel(CyviRel.BatchProcessor.PageRender.Models.ClusterStatusModel model)
        {
            return CyviRel.BatchProcessor.PageRender.DashboardRender.RenderClusterStatusPanel(model);
        }

        /// <summary>
        /// Builds the resource name as "Discovery.PageRender.Views.&lt;pageName&gt;.cshtml". For
        /// example, "ScenarioPanel" gives "Discovery.PageRender.Views.ScenarioPanel.cshtml".
        /// </summary>
        private static string RenderSection<T>(string pageName, T model) {
            var asm = Assembly.GetExecutingAssembly();
            var mainResourceName = "Discovery.PageRender.Views";
            var templateExtension = "cshtml";
 
            // A missing resource yields a null stream, and the StreamReader constructor then
            // throws ArgumentNullException. This happens before the try block, so that exception
            // reaches the caller.
            using (var stream = asm.GetManifestResourceStream(mainResourceName + "." + pageName + "." + templateExtension)) {
                using (var streamReader = new StreamReader(stream)) {
                    try {
                        var mainTemplate = streamReader.ReadToEnd();
                        // pageName doubles as the engine's template key. The async render is
                        // waited on synchronously, so the calling thread blocks until the HTML is
                        // ready.
                        return Engine.CompileRenderStringAsync(
                            pageName,
                            mainTemplate, model).GetAwaiter().GetResult();
                    }
                    catch (Exception ex) {
                        // Any read, compile or render error is returned as its message text in
                        // place of the HTML, so callers receive a string rather than an exception.
                        return ex.Message;
                    }
                }
            }
        }
    }
}
