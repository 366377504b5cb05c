using System.Collections.Generic;
using CyviRel.BatchProcessor.PageRender.Models;
using Discovery.PageRender;
using Discovery.PageRender.Models;
using Xunit;

namespace CyviRel.Tests.Batch
{
	/// <summary>The Discovery dashboard panels rendered from their Razor views.</summary>
	public class PageRenderTests
	{
		[Fact]
		public void SummaryInstanceShowsTheRunAndItsRemoveCommand()
		{
			// The counts are preformatted strings and are rendered as given.
			var html = DashboardRender.RenderSummaryInstance( new SummaryInstanceModel
			{
				Enabled = true,
				Removable = true,
				InstanceId = "0b8c1d8e-3f4a-4c5b-9d6e-7f8091a2b3c4",
				InstanceName = "Contracts <2026>",
				ActiveScenario = true,
				ProcessedCount = "1 200",
				ModificationsCount = "37",
				ProgressRate = "12 / min"
			} );
			// The view HTML-encodes the instance name, so the angle brackets appear as entities.
			Assert.Contains( "Contracts &lt;2026&gt;", html );
			// The remove command's id is "RemoveConfiguration_" followed by the instance id with
			// its dashes removed.
			Assert.Contains( "RemoveConfiguration_0b8c1d8e3f4a4c5b9d6e7f8091a2b3c4", html );
			Assert.Contains( "1 200", html );
			Assert.Contains( "12 / min", html );
		}

		[Fact]
		public void ScenarioAndEvaluationPanelsListTheirButtonsAndMessages()
		{
			var buttons = new List<ActionButtonModel> { new ActionButtonModel { Class = "play", Command = "ActionPlayCmd", Label = "Start" } };
			var scenario = DashboardRender.RenderScenarioPanel( new ScenarioPanelModel
			{
				Description = "Categorization by phrases",
				ActionButtons = buttons,
				DiscoveryMessages = new Dictionary<string, string> { { "Objects found", "5" } },
				Error = "Queue not registered"
			} );
			Assert.Contains( "ActionPlayCmd", scenario );
			Assert.Contains( "Objects found", scenario );
			Assert.Contains( "Queue not registered", scenario );

			var evaluation = DashboardRender.RenderEvaluationPanel( new EvaluationPanelModel
			{
				ActionButtons = buttons,
				EvaluationMessages = new Dictionary<string, string> { { "Evaluated", "12" } }
			} );
			Assert.Contains( "Evaluated", evaluation );
			// The evaluation panel with messages renders no loading image.
			Assert.DoesNotContain( "loading.gif", evaluation );
		}
	}
}
