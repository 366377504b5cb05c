using System;
using System.IO;
using System.Reflection;
using CyviRel.BatchProcessor.PageRender.Models;
using RazorLight;

namespace CyviRel.BatchProcessor.PageRender
{
    /// <summary>
    /// Renders the batch processor's shared dashboard panels from the Razor views embedded in this
    /// assembly.
    /// </summary>
    public static class DashboardRender
    {
        /// <summary>
        /// Built once and shared by every panel render in the process.
        /// </summary>
        private static readonly RazorLightEngine Engine = new RazorLightEngineBuilder()
            .UseEmbeddedResourcesProject(typeof(DashboardRender))
            .UseMemoryCachingProvider()
            .SetOperatingAssembly(Assembly.GetExecutingAssembly())
            .Build();

        public static string RenderDebugPanel(DebugPanelModel model)
        {
            return RenderSection("DebugPanel", model);
        }

        public static string RenderLogPanel(LogPanelModel model)
        {
            return RenderSection("LogPanel", model);
        }

        public static string RenderConfigurationPanel(ConfigPanelModel model)
        {
            return RenderSection("ConfigPanel", model);
        }

        public static string RenderMetricsPanel(MetricsPanelModel model)
        {
            return RenderSection("MetricsPanel", model);
        }

        public static string RenderClusterStatusPanel(ClusterStatusModel model)
        {
            return RenderSection("ClusterStatusPanel", model);
        }

        /// <summary>
        /// Loads "CyviRel.BatchProcessor.PageRender.Views.&lt;pageName&gt;.cshtml" and renders it
        /// with the model; a failed render returns the error text in place of the panel.
        /// </summary>
        private static string RenderSection<T>(string pageName, T model)
        {
            var asm = Assembly.GetExecutingAssembly();
            // Only errors from compiling or rendering become panel text; a view that is not
            // embedded gives a null stream, and the StreamReader throws before the try.
            using (var stream = asm.GetManifestResourceStream("CyviRel.BatchProcessor.PageRender.Views." + pageName + ".cshtml"))
            using (var streamReader = new StreamReader(stream))
            {
                try
                {
                    // Blocks on the async render so the panel methods can return a plain string.
                    return Engine.CompileRenderStringAsync(pageName, streamReader.ReadToEnd(), model).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    // Only the message is returned, with no stack trace.
                    return ex.Message;
                }
            }
        }
    }
}
