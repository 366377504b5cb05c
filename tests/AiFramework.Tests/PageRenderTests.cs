using System.Collections.Generic;
using CyviRel.AIVaultAppFramework.Models;
using Xunit;
using BatchModels = CyviRel.BatchProcessor.PageRender.Models;
using BatchRender = CyviRel.BatchProcessor.PageRender.DashboardRender;
using AinoModels = CyviRel.Aino.PageRender.Models;
using AinoRender = CyviRel.Aino.PageRender.DashboardRender;

namespace CyviRel.Tests.AiFramework
{
	/// <summary>The dashboard panels rendered from their Razor views.</summary>
	public class PageRenderTests
	{
		[Fact]
		public void BatchPanelsShowTheirModels()
		{
			var metrics = BatchRender.RenderMetricsPanel( new BatchModels.MetricsPanelModel
			{
				Title = "Metrics",
				FormattedMetrics = new Dictionary<string, List<string>> { { "Processed", new List<string> { "12", "3 <errors>" } } }
			} );
			Assert.Contains( "<h3>Metrics</h3>", metrics );
			// The "<errors>" value has to come out HTML-encoded. A raw angle bracket here would
			// mean the view writes model text unencoded.
			Assert.Contains( "3 &lt;errors&gt;", metrics );

			var logs = BatchRender.RenderLogPanel( new BatchModels.LogPanelModel
			{
				Logs = new List<LogEntry> { LogEntry.FromString( "2026-12-14 01:02:03.0000|WARN|Indexer|ctx|queue is full|" ) }
			} );
			Assert.Contains( "queue is full", logs );
			// The raw level WARN is shown as "Warn", so the panel prints the parsed level rather
			// than the text of the log line.
			Assert.Contains( "Warn", logs );

			var cluster = BatchRender.RenderClusterStatusPanel( new BatchModels.ClusterStatusModel
			{
				CircleClass = "ui-icon circle-yellow",
				CurrentServerGuid = "server-1",
				CurrentNodeStatuses = new Dictionary<string, bool> { { "Execution queue", true } },
				OtherNodesStatuses = new Dictionary<string, Dictionary<string, bool>> { { "server-2", new Dictionary<string, bool> { { "Execution queue", false } } } }
			} );
			// A true status is shown as "registered" and a false one as "not registered". Other
			// servers are listed under their GUID with their own statuses.
			Assert.Contains( "Execution queue: registered", cluster );
			Assert.Contains( "server-2", cluster );
			Assert.Contains( "Execution queue: not registered", cluster );
		}

		[Fact]
		public void AssistantPanelsShowTheirModels()
		{
			var info = AinoRender.RenderSystemInfoView( new AinoModels.SystemInfoModel
			{
				ConnectionStatus = AinoModels.ConnectionStatus.OnlineNotAuthenticated,
				ConnectionStatusText = "Invalid API Key",
				ServerVersion = "24.1",
				IsAinoInsightsLicensed = false
			} );
			Assert.Contains( "Invalid API Key", info );
			Assert.Contains( "Not licensed", info );

			var progress = AinoRender.RenderOverallProgressView( new AinoModels.OverallProgressModel
			{
				LastUpdatedHumanized = "2 hours ago",
				RequestsPerDayExceptToday = new List<(string, int)> { ( "Yesterday", 4 ) },
				RequestsPerDayToday = ( "Today", 7 )
			} );
			Assert.Contains( "<td>Yesterday</td><td>4</td>", progress );
			Assert.Contains( "<td>Today</td><td>7</td>", progress );

			// A model with nothing set still renders, and its status shows as "Unknown".
			Assert.Contains( "Unknown", AinoRender.RenderEmbeddingStatusView( new AinoModels.EmbeddingStatusModel() ) );
		}
	}
}
