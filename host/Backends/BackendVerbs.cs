using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using BackendServers.Classifier;
using BackendServers.Llm;
using BackendServers.Matcher;
using BackendServers.Predictor;
using BackendServers.SemanticIndex;
using CyviRel.SemanticIndexing;
using CyviRel.SemanticIndexing.Models;
using CyviRel.ServerBackends.ClassifierClient;
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.ServerBackends.Common.Utils;
using CyviRel.ServerBackends.Llm.Client;
using CyviRel.ServerBackends.Llm.Client.Ask;
using CyviRel.ServerBackends.Llm.Client.Chat;
using CyviRel.ServerBackends.Llm.Client.Extract;
using CyviRel.ServerBackends.Llm.Client.Feedback;
using CyviRel.ServerBackends.Llm.Client.Rank;
using CyviRel.ServerBackends.Llm.Client.Summarize;
using CyviRel.ServerBackends.Llm.Client.Translate;
using CyviRel.ServerBackends.MatcherClient;
using CyviRel.ServerBackends.MetadataPredictor.Client;
using CyviRel.ServerBackends.MetadataPredictor.Client.Configuration;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Request;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.Host.Backends
{
	/// <summary>
	/// The AI backend clients (018, 029, 045, 056, 057) against the stand-in servers of stubs/BackendServers,
	/// called as the vault applications that use them (005, 052, 061) call them.
	/// </summary>
	static class BackendVerbs
	{
		const string ApiKey = "host-api-key";
		const string Vault = "{0C2F1B6A-7E0B-4C52-9D3E-1A2B3C4D5E6F}";
		static LlmServer llmServer;
		static SemanticIndexServer searchServer;
		static ClassifierServer classifierServer;
		static MatcherServer matcherServer;
		static PredictorServer predictorServer;
		static LlmClient llm;
		static AinoSearchClient search;
		static string lastPromptHistoryId;
		static readonly Dictionary<string, List<string>> classifierSamples = new Dictionary<string, List<string>>();
		static readonly Dictionary<string, List<TermId>> matcherTerms = new Dictionary<string, List<TermId>>();
		static readonly Dictionary<int, PropertyDataType> predictorProperties = new Dictionary<int, PropertyDataType>();
		static readonly Dictionary<int, string> predictorPatterns = new Dictionary<int, string>();

		static HttpClientConfiguration Configuration( string endpoint ) => new HttpClientConfiguration
		{
			Endpoint = endpoint, VaultGuid = Vault, ClientId = "host", ClientSecret = "host-secret", ApiKey = ApiKey, SerialNumber = "0000"
		};

		static bool Grpc( string[] args ) => args.Length > 0 && args[ 0 ] == "grpc";

		static string Text( string[] args, int skip ) => string.Join( " ", args.Skip( skip ) );

		[Verb( "backends-start", "start the stand-in LLM, search, classifier, matcher and predictor servers on 127.0.0.1 and the clients" )]
		static void Start( string[] args )
		{
			Stop( args );
			llmServer = new LlmServer( ApiKey );
			searchServer = new SemanticIndexServer( ApiKey );
			classifierServer = new ClassifierServer( ApiKey );
			matcherServer = new MatcherServer( ApiKey );
			predictorServer = new PredictorServer( ApiKey );
			llm = new LlmClient( Configuration( llmServer.Endpoint ) );
			search = new AinoSearchClient( Configuration( searchServer.Endpoint ) );
			Console.WriteLine( "llm " + llmServer.Endpoint + ", search " + searchServer.Endpoint );
			Console.WriteLine( "classifier " + classifierServer.Endpoint + " grpc " + classifierServer.Grpc.Port + ", matcher " + matcherServer.Endpoint + " grpc " + matcherServer.Grpc.Port
				+ ", predictor " + predictorServer.Endpoint + " grpc " + predictorServer.Grpc.Port );
		}

		[Verb( "backends-stop", "stop the stand-in servers" )]
		static void Stop( string[] args )
		{
			llm?.Dispose();
			search?.Dispose();
			foreach( var server in new IDisposable[] { llmServer, searchServer, classifierServer, matcherServer, predictorServer } )
				server?.Dispose();
			llmServer = null;
		}

		[Verb( "backends-health", "health and network checks of the LLM (HTTP) and classifier (gRPC) clients" )]
		static void Health( string[] args )
		{
			var health = llm.HealthCheckAsync().Result;
			var network = ( (IRemoteClient)llm ).NetworkCheckAsync( CancellationToken.None ).Result;
			Console.WriteLine( $"llm health: {health.Item1} {health.Item2}; network: host lookup {network.DnsStatus}, ping {network.PingStatus}, test request {network.RequestStatus}" );
			using( var classifier = ClassifierGrpc() )
			{
				health = classifier.HealthCheckAsync( CancellationToken.None ).Result;
				network = classifier.NetworkCheckAsync( CancellationToken.None ).Result;
				Console.WriteLine( $"classifier health: {health.Item1} {health.Item2}; network: host lookup {network.DnsStatus}, test request {network.RequestStatus}" );
			}
		}

		static List<ObjectFile> Files( string text ) => new List<ObjectFile> { new ObjectFile { Id = 1, Version = 1, PlainText = text } };

		static void Print( OpenAiResponse response )
		{
			Console.WriteLine( response.ErrorCode == ErrorCode.None ? response.Completion : $"error {response.ErrorCode} ({response.HttpStatusCode}): {response.ErrorMessage}" );
			lastPromptHistoryId = response.PromptHistoryId ?? lastPromptHistoryId;
		}

		[Verb( "llm-ask", "ask a question about a text: \"QUESTION\" TEXT" )]
		static void Ask( string[] args ) => Print( llm.AskAsync( new AskRequest { Question = args.FirstOrDefault(), Files = Files( Text( args, 1 ) ) } ).Result );

		[Verb( "llm-summarize", "summarize a text: short|medium|long TEXT" )]
		static void Summarize( string[] args ) => Print( llm.SummarizeAsync( new SummarizeRequest
		{
			SummaryLength = (SummaryLength)Enum.Parse( typeof( SummaryLength ), args[ 0 ], true ), Files = Files( Text( args, 1 ) )
		} ).Result );

		[Verb( "llm-translate", "translate a text: LANGUAGE TEXT" )]
		static void Translate( string[] args )
		{
			var response = llm.TranslateAsync( new TranslateRequest { Language = args.FirstOrDefault(), Files = Files( Text( args, 1 ) ) } ).Result;
			Print( response );
			Console.WriteLine( $"target {response.ParsedTargetLanguage}, translated: {response.TranslationSucceeded} {response.TranslationFailedReason}" );
		}

		[Verb( "llm-extract", "extract properties from a file's text (sent as a file part): \"NAME,NAME\" TEXT (\\n for new lines)" )]
		static void Extract( string[] args )
		{
			var response = llm.ExtractAsync( new ExtractRequest
			{
				Files = new[] { new ObjectFile { Id = 1, Version = 1, FileData = System.Text.Encoding.UTF8.GetBytes( Text( args, 1 ).Replace( "\\n", "\n" ) ) } },
				Properties = args[ 0 ].Split( ',' ).Select( ( name, i ) => new PropertyDescription { Id = 1000 + i, Name = name } ).ToList()
			} ).Result;
			Print( response );
			foreach( var suggestion in response.Suggestions ?? Enumerable.Empty<PropertySuggestion>() )
				Console.WriteLine( $"  {suggestion.Name} = {suggestion.TextData} ({suggestion.Confidence})" );
		}

		[Verb( "llm-rank", "rank properties by a context: \"CONTEXT\" \"NAME,NAME\"" )]
		static void Rank( string[] args )
		{
			var response = llm.RankAsync( new RankRequest
			{
				Context = args.FirstOrDefault(), Properties = ( args.Length > 1 ? args[ 1 ].Split( ',' ) : new string[ 0 ] ).Select( ( name, i ) => new PropertyDefinition { Id = 1000 + i, Name = name } ).ToList()
			} ).Result;
			Console.WriteLine( response.ErrorCode == ErrorCode.None ? "ranked: " + string.Join( ", ", response.Properties.Select( p => p.Name ) ) : $"error {response.ErrorCode}: {response.ErrorMessage}" );
		}

		[Verb( "llm-feedback", "give feedback on the last answer: up|down [TEXT]" )]
		static void Feedback( string[] args )
		{
			llm.ProvideFeedbackAsync( new FeedbackRequest { PromptHistoryId = lastPromptHistoryId, Feedback = args[ 0 ] == "up", FeedbackText = Text( args, 1 ) } ).Wait();
			Console.WriteLine( "feedback stored for " + lastPromptHistoryId + ": " + llmServer.Feedback.ContainsKey( lastPromptHistoryId ?? "" ) );
		}

		[Verb( "llm-usage", "the usage statistics of the subscription" )]
		static void Usage( string[] args )
		{
			var stats = llm.GetStatsAsync( null, CancellationToken.None ).Result;
			Console.WriteLine( $"subscription {stats.SubscriptionId}: {stats.CurrentInquiryCount} of {stats.MaxInquiryCount} inquiries, billing period from {stats.BillingPeriodStartDate:yyyy-MM-dd} to {stats.NextBillingPeriodStartDate:yyyy-MM-dd}" );
		}

		[Verb( "llm-chat", "chat with the vault-search tool: the tool calls the LLM makes are run against the search index: MESSAGE" )]
		static void Chat( string[] args )
		{
			var request = new ChatRequest
			{
				Messages = new List<ChatMessage> { new ChatMessage { Role = ChatRole.User, Content = Program.Rest } },
				Tools = new List<ChatToolDefinition> { new ChatToolDefinition { Name = "search_vault", Description = "Searches the vault", ParametersJson = "{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\"}}}" } }
			};
			for( int turn = 0; turn < 3; turn++ )
			{
				var response = llm.ChatAsync( request, CancellationToken.None ).Result;
				var calls = response.Messages?.LastOrDefault( m => m.Role == ChatRole.Assistant )?.ToolCalls;
				if( calls == null || calls.Count == 0 )
				{
					Print( response );
					return;
				}
				var results = new List<ChatMessage>();
				foreach( var call in calls )
				{
					string query = (string)JObject.Parse( call.ArgumentsJson )[ "query" ];
					Console.WriteLine( $"tool call {call.Name}(\"{query}\")" );
					var hits = search.SearchAsync( "vault", new SearchRequest { Query = query }, CancellationToken.None ).Result;
					results.Add( new ChatMessage { Role = ChatRole.Tool, ToolCallId = call.Id, Content = string.Join( " ", ( hits.Responses ?? new List<SearchResponse.SearchResult>() ).Select( h => h.Title + ": " + h.Snippet ) ) } );
				}
				request.Messages = response.Messages.Concat( results ).ToList();
			}
		}

		[Verb( "search-add", "hand a document to the search index: ID CLASSID \"TITLE\" CONTENT" )]
		static void SearchAdd( string[] args )
		{
			searchServer.AddDocument( "vault", new JObject { [ "Id" ] = args[ 0 ], [ "ObjectId" ] = args[ 0 ], [ "ClassId" ] = int.Parse( args[ 1 ] ), [ "Title" ] = args[ 2 ], [ "Content" ] = Text( args, 3 ) } );
			Console.WriteLine( "queued " + args[ 0 ] );
		}

		[Verb( "search-embed", "let the index embed the documents waiting" )]
		static void SearchEmbed( string[] args ) => searchServer.EmbedPending();

		[Verb( "search", "search the index: [\"filter=ODATA\"] QUERY" )]
		static void Search( string[] args )
		{
			string filter = args.Length > 0 && args[ 0 ].StartsWith( "filter=" ) ? args[ 0 ].Substring( 7 ) : null;
			var response = search.SearchAsync( "vault", new SearchRequest { Query = Text( args, filter == null ? 0 : 1 ), Filter = filter }, CancellationToken.None ).Result;
			Console.WriteLine( response.ErrorMessage ?? $"{response.HitCount} hits" );
			foreach( var hit in response.Responses ?? new List<SearchResponse.SearchResult>() )
				Console.WriteLine( $"  {hit.Rank}. {hit.Id} {hit.Title} ({hit.Confidence:0.00}): {hit.Snippet}" );
		}

		[Verb( "search-settings", "the fields of the index" )]
		static void SearchSettings( string[] args ) => Console.WriteLine( string.Join( ", ", search.GetSettingsAsync( "vault", CancellationToken.None ).Result.Fields ) );

		[Verb( "search-status", "the embedding status of the index" )]
		static void SearchStatus( string[] args )
		{
			var status = search.GetEmbeddingStatusAsync( "vault", CancellationToken.None ).Result;
			Console.WriteLine( $"{status.WaitingTotal} waiting" + ( status.OldestTimestamp == null ? "" : ", oldest queued " + status.OldestTimestamp.Value.ToString( "u" ) ) );
		}

		static ClassifierClient ClassifierHttp() => new ClassifierClient( Configuration( classifierServer.Endpoint ) );

		static ClassifierGrpcClient ClassifierGrpc() => new ClassifierGrpcClient( "127.0.0.1", Vault, "host", "host-secret", ApiKey, null, classifierServer.Grpc.Port );

		static ITrainableClassifierService Classifier( string[] args ) => Grpc( args ) ? (ITrainableClassifierService)ClassifierGrpc() : ClassifierHttp();

		static void Print( CyviRel.ServerBackends.ClassifierClient.ModelStatus status ) =>
			Console.WriteLine( status == null ? "no status" : $"model {status.LanguageId}/{status.PropertyId}: deployed {status.WasDeployed}, F-measure {status.FMeasure:0.00}, classes "
				+ string.Join( ", ", status.Classes.Select( c => $"{c.ClassLabel} (F {c.FMeasure:0.00})" ) ) );

		[Verb( "classifier-sample", "add a training document: LABEL TEXT" )]
		static void ClassifierSample( string[] args )
		{
			if( !classifierSamples.TryGetValue( args[ 0 ], out var texts ) )
				classifierSamples[ args[ 0 ] ] = texts = new List<string>();
			texts.Add( Text( args, 1 ) );
		}

		[Verb( "classifier-train", "train the model of property 100 from the samples: http (a zip, one folder per label) | grpc (a sample stream)" )]
		static void ClassifierTrain( string[] args )
		{
			using( var client = Classifier( args ) )
			{
				if( Grpc( args ) )
				{
					var samples = classifierSamples.SelectMany( l => l.Value.Select( ( text, i ) => new TrainRequest.Types.FileSample
					{
						Label = l.Key, Filename = "doc" + i, Extension = "txt", Contents = Google.Protobuf.ByteString.CopyFromUtf8( text )
					} ) ).ToList();
					var progress = new Progress<TrainReply>( r => Console.WriteLine( "  " + r.TrainStatus ) );
					Print( client.TrainBatchAsync( "en", "100", 0.5, samples, CancellationToken.None, progress ).Result );
					return;
				}
				string zip = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString( "N" ) + ".zip" );
				using( var archive = ZipFile.Open( zip, ZipArchiveMode.Create ) )
					foreach( var label in classifierSamples )
						for( int i = 0; i < label.Value.Count; i++ )
							using( var writer = new StreamWriter( archive.CreateEntry( label.Key + "/doc" + i + ".txt" ).Open() ) )
								writer.Write( label.Value[ i ] );
				try { Print( client.TrainBatchAsync( zip, null, "en", "100", 0.5 ).Result ); }
				finally { File.Delete( zip ); }
			}
		}

		[Verb( "classifier-classify", "classify a text: http|grpc TEXT" )]
		static void ClassifierClassify( string[] args )
		{
			using( var client = Classifier( args ) )
			{
				var result = client.ClassifyAsync( "document", "txt", Text( args, 1 ), "en", CancellationToken.None ).Result;
				foreach( var error in result.errorLabels )
					Console.WriteLine( "error: " + error );
				foreach( var property in result.ModelClassifications )
					Console.WriteLine( $"property {property.Key}: " + string.Join( ", ", property.Value.OrderByDescending( c => c.Confidence ).Select( c => $"{c.ClassLabel} {c.Confidence:0.00}" ) ) );
			}
		}

		[Verb( "classifier-status", "the status of the model of property 100: http|grpc" )]
		static void ClassifierStatus( string[] args )
		{
			using( var client = Classifier( args ) )
			{
				try { Print( client.GetStatusAsync( "en", "100" ).Result ); }
				catch( AggregateException e ) when( e.InnerException is HttpClientException http )
				{
					Console.WriteLine( $"no model ({(int)http.StatusCode} {http.StatusCode})" );
				}
			}
		}

		[Verb( "classifier-delete", "delete the models of property 100: http|grpc" )]
		static void ClassifierDelete( string[] args )
		{
			using( var client = Classifier( args ) )
				Console.WriteLine( "deleted: " + client.DeleteModelsAsync( "100" ).Result );
		}

		static IMatcherService Matcher( string[] args ) => Grpc( args )
			? (IMatcherService)new MatcherGrpcClient( "127.0.0.1", Vault, "host", "host-secret", ApiKey, new Dictionary<string, string>(), matcherServer.Grpc.Port )
			: new MatcherClient( matcherServer.Endpoint, Vault, 30, "host", "host-secret", ApiKey, new Dictionary<string, string>() );

		[Verb( "matcher-term", "add a term and the value-list item it stands for: \"TERM\" VALUELIST ITEM" )]
		static void MatcherTerm( string[] args )
		{
			if( !matcherTerms.TryGetValue( args[ 0 ], out var ids ) )
				matcherTerms[ args[ 0 ] ] = ids = new List<TermId>();
			ids.Add( new TermId( int.Parse( args[ 2 ] ), int.Parse( args[ 1 ] ) ) );
		}

		[Verb( "matcher-train", "send the terms to the matcher: http|grpc [case-sensitive]" )]
		static void MatcherTrain( string[] args )
		{
			var service = Matcher( args );
			service.TrainAsync( new TrainingData
			{
				Configuration = new Configuration
				{
					EnableCaseSensitiveMatch = args.Contains( "case-sensitive" ), MinPatternLength = 3,
					CharacterWhiteList = new[] { '-' }, LeftBoundaryWhiteList = new char[ 0 ], RightBoundaryWhiteList = new char[ 0 ]
				},
				TermIdsByTerms = matcherTerms.ToDictionary( t => t.Key, t => (IEnumerable<TermId>)t.Value ),
				ValueListGUIDsByValueListIDs = matcherTerms.Values.SelectMany( t => t ).Select( t => t.ValueListId ).Distinct().ToDictionary( id => id, id => "{value-list-" + id + "}" )
			}, CancellationToken.None ).Wait();
			( service as IDisposable )?.Dispose();
			Console.WriteLine( "trained with " + matcherTerms.Count + " terms" );
		}

		[Verb( "matcher-match", "find the terms in a text: http|grpc TEXT" )]
		static void MatcherMatch( string[] args )
		{
			var service = Matcher( args );
			foreach( var match in service.MatchAsync( "", Text( args, 1 ), false, CancellationToken.None ).Result )
				Console.WriteLine( $"  {match.Term} at {match.Index} ({match.QualityOfMatch:0.0}): " + string.Join( ", ", match.Origins.Select( o => $"item {o.ValueListItemId} of list {o.ValueListId}" ) ) );
			( service as IDisposable )?.Dispose();
		}

		static IMetadataPredictorService Predictor( string[] args ) => Grpc( args )
			? (IMetadataPredictorService)new MetadataPredictorGrpcClient( "127.0.0.1", Vault, "host", "host-secret", ApiKey, new Dictionary<string, string>(), predictorServer.Grpc.Port )
			: new MetadataPredictorClient( predictorServer.Endpoint, Vault, 30, "host", "host-secret", ApiKey, new Dictionary<string, string>() );

		[Verb( "predictor-index", "hand an object to the predictor for training: PROPERTY VALUE TEXT" )]
		static void PredictorIndex( string[] args ) => predictorServer.Index( Text( args, 2 ), new Dictionary<int, string> { [ int.Parse( args[ 0 ] ) ] = args[ 1 ] } );

		[Verb( "predictor-configure", "configure a property to predict (over HTTP): PROPERTY lookup|text [CANDIDATE-PATTERN]" )]
		static void PredictorConfigure( string[] args )
		{
			predictorProperties[ int.Parse( args[ 0 ] ) ] = args[ 1 ] == "lookup" ? PropertyDataType.Lookup : PropertyDataType.Text;
			if( args.Length > 2 )
				predictorPatterns[ int.Parse( args[ 0 ] ) ] = args[ 2 ];
			using( var client = (MetadataPredictorClient)Predictor( new string[ 0 ] ) )
				client.ConfigureAsync( new MetadataPredictorConfiguration
				{
					Enabled = true,
					Properties = predictorProperties.Select( p => new TrainingPropertyConfiguration { Id = p.Key, DataType = p.Value, ContentTypes = new PropertyContentType[ 0 ], CandidatePatterns = predictorPatterns.TryGetValue( p.Key, out var pattern ) ? new[] { pattern } : new string[ 0 ] } ).ToList()
				}, CancellationToken.None ).Wait();
			Console.WriteLine( "configured " + string.Join( ", ", predictorProperties.Keys ) );
		}

		[Verb( "predictor-train", "train the models: http|grpc" )]
		static void PredictorTrain( string[] args )
		{
			var service = Predictor( args );
			service.TrainAsync( new ModelIdentifier( null, null, null ), CancellationToken.None ).Wait();
			( service as IDisposable )?.Dispose();
			PredictorStatus( args );
		}

		[Verb( "predictor-status", "the status of the models: http|grpc" )]
		static void PredictorStatus( string[] args )
		{
			var service = Predictor( args );
			var status = service.GetStatusAsync( new ModelIdentifier(), true, CancellationToken.None ).Result;
			( service as IDisposable )?.Dispose();
			Console.WriteLine( status.ModelStatuses.Any() ? string.Join( "; ", status.ModelStatuses.Select( s => $"property {s.PropertyId}: {s.Status}, {s.DocumentCount} documents, accuracy {s.Accuracy:0.00}" ) ) : "no models" );
			foreach( var pattern in status.PatternStatuses )
				Console.WriteLine( $"  pattern {pattern.Pattern}: {pattern.ValidationStatus}, {pattern.Matches} matches in {pattern.FilesContainingMatches} of {pattern.FilesValidated} files" );
			Console.WriteLine( $"  queued for indexing: [{string.Join( ", ", status.PropertiesQueuedForIndexing )}], class model: {status.ClassifierModelRetrievalStatus}" );
		}

		[Verb( "predictor-predict", "suggest property values for a text (over HTTP): TEXT" )]
		static void PredictorPredict( string[] args )
		{
			var service = Predictor( new string[ 0 ] );
			var response = service.PredictAsync( new PredictionRequest
			{
				VaultObject = new VaultObject { ObjVer = new ObjVer(), PropertyValues = new PropertyValue[ 0 ], Files = Files( Program.Rest ) },
				PropertyDefIds = predictorProperties.Keys.ToList()
			}, CancellationToken.None ).Result;
			( service as IDisposable )?.Dispose();
			foreach( var suggestion in response.Suggestions )
				Console.WriteLine( $"  property {suggestion.PropertyDef} = {JsonConvert.SerializeObject( suggestion.Value )} ({suggestion.Confidence:0.00})" );
		}

		[Verb( "predictor-delete", "delete the models: http|grpc" )]
		static void PredictorDelete( string[] args )
		{
			var service = Predictor( args );
			service.DeleteAsync( new ModelIdentifier(), CancellationToken.None ).Wait();
			( service as IDisposable )?.Dispose();
			PredictorStatus( args );
		}
	}
}
