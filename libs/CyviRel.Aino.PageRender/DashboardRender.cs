using System;
using System.IO;
using System.Reflection;
using CyviRel.Aino.PageRender.Models;
using RazorLight;

namespace CyviRel.Aino.PageRender
{
    /// <summary>
    /// Renders the assistant's dashboard panels from the Razor views embedded in this assembly.
    /// </summary>
    public static class DashboardRender
    {
        private static readonly RazorLightEngine Engine = new RazorLightEngineBuilder()
            .UseEmbeddedResourcesProject(typeof(DashboardRender))
            .UseMemoryCachingProvider()
            .SetOperatingAssembly(Assembly.GetExecutingAssembly())
            .Build();

        public static string RenderSystemInfoView(SystemInfoModel model)
        {
            return RenderSection("SystemInfo", model);
        }

        public static string RenderEmbeddingStatusView(EmbeddingStatusModel model)
        {
            return RenderSection("EmbeddingStatus", model);
        }

        public static string RenderOverallProgressView(OverallProgressModel model)
        {
            return RenderSection("OverallProgress", model);
        }

        /// <summary>
        /// Loads "CyviRel.Aino.PageRender.Views.&lt;pageName&gt;.cshtml" and renders it with the
        /// model; a failed render returns the error text in place of the panel.
        /// </summary>
        private static string RenderSection<T>(string pageName, T model)
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var stream = asm.GetManifestResourceStream("CyviRel.Aino.PageRender.Views." + pageName + ".cshtml"))
            using (var streamReader = new StreamReader(stream))
            {
                try
                {
                    return Engine.CompileRenderStringAsync(pageName, streamReader.ReadToEnd(), model).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
        }
    }
}
