/*
 * Renders Razor views stored as embedded resources into HTML strings, with the log panel as the
 * public entry point. RenderLogPanel hands a view name to RenderSection, which reads that template
 * and renders it through one shared engine, blocking until the asynchronous render completes.
 */
using CyviRel.SmartClassifier.PageRender.Models;
using RazorLight;
using System;
using System.IO;
using System.Reflection;

namespace CyviRel.SmartClassifier.PageRender
{
	public static class DashboardRender
	{
		private static readonly RazorLightEngine Engine = new RazorLightEngineBuilder()
			.UseEmbeddedResourcesProject(typeof(DashboardRender))
			.UseMemoryCachingProvider()
			.SetOperatingAssembly(Assembly.GetExecutingAssembly())
			.Build();

		public static string RenderLogPanel(LogPanelModel model)
		{
			return RenderSection("LogPanel", model);
		}

		private static string RenderSection<T>(string pageName, T model)
		{
			var assembly = Assembly.GetExecutingAssembly();
			var resourceNamespace = "SmartClassifier.PageRender.Views";
			var ext = "cshtml";
			// The resource name is built from the view name, so "LogPanel" reads
			// "SmartClassifier.PageRender.Views.LogPanel.cshtml".
			using (var resourceStream = assembly.GetManifestResourceStream($"{resourceNamespace}.{pageName}.{ext}"))
			using (var streamReader = new StreamReader(resourceStream))
			{
				try
				{
					var template = streamReader.ReadToEnd();
					return Engine.CompileRenderStringAsync(pageName, template, model).GetAwaiter().GetResult();
				}
				catch (Exception ex)
				{
					// A failed compile or render returns the exception message as the output text.
					return ex.Message;
				}
			}
		}
	}
}
