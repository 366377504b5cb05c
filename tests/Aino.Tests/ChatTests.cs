using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BackendServers.Llm;
using BackendServers.SemanticIndex;
using CyviRel.Aino.Chat;
using CyviRel.Aino.Client;
using CyviRel.Aino.Configuration;
using CyviRel.Aino.Model.VaultExtensions;
using CyviRel.Host.Extensibility;
using CyviRel.SemanticIndexing;
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Llm.Client;
using CyviRel.ServerBackends.Llm.Client.Chat;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Aino.Tests
{
	public class ChatTests : IDisposable
	{
		private const string Key = "aino-key";
		private readonly ToolArgumentLlmServer llm = new ToolArgumentLlmServer(Key);
		private readonly FilteredSemanticIndexServer index = new FilteredSemanticIndexServer(Key);
		private readonly Vault vault = HostVault.Create();
		private readonly AinoLlmClient client;

		public ChatTests()
		{
			client = Client("vault");
			// ACL entries are "u" followed by the user ID. Document 0-2 carries another user's
			// entry, so it must never reach an answer.
			string user = "u" + vault.SessionInfo.UserID;
			index.AddDocument("vault", new JObject { ["Id"] = "0-1", ["ObjectId"] = "1", ["ObjectType"] = "0", ["FileId"] = "1", ["object_id"] = "1", ["object_type"] = "0", ["Title"] = "Service contract", ["Content"] = "The service contract with ACME runs until May.", ["acl"] = new JArray(user) });
			index.AddDocument("vault", new JObject { ["Id"] = "0-2", ["ObjectId"] = "2", ["ObjectType"] = "0", ["FileId"] = "1", ["object_id"] = "2", ["object_type"] = "0", ["Title"] = "Board contract", ["Content"] = "The secret board contract runs until June.", ["acl"] = new JArray("u999") });
			index.AddDocument("vault", new JObject { ["Id"] = "0-3", ["ObjectId"] = "3", ["ObjectType"] = "0", ["FileId"] = "1", ["object_id"] = "3", ["object_type"] = "0", ["Title"] = "Cleaning contract", ["Content"] = "The cleaning contract with Initech runs until July.", ["acl"] = new JArray(user) });
			// Documents become searchable only after the pending embeddings are made.
			index.EmbedPending();
		}

		public void Dispose()
		{
			client.Dispose();
			llm.Dispose();
			index.Dispose();
		}

		private AinoLlmClient Client(string indexName) => new AinoLlmClient(
			new LlmClient(new HttpClientConfiguration { Endpoint = llm.Endpoint, VaultGuid = "{vault}", ClientId = "client", ClientSecret = "secret", ApiKey = Key }),
			new AinoSearchClient(new HttpClientConfiguration { Endpoint = index.Endpoint, VaultGuid = "{vault}", ClientId = "client", ClientSecret = "secret", ApiKey = Key }),
			indexName,
			new AinoConfiguration());

		/// <summary>
		/// The default is this test's client. The folder test passes a client bound to another
		/// index.
		/// </summary>
		private async Task<ChatResponse> AskAsync(ChatTurnContext context, string question, AinoLlmClient client = null)
		{
			client = client ?? this.client;
			var tool = new SearchTool(client, context, vault, vault, 10);
			var request = new ChatRequest
			{
				Messages = new List<ChatMessage> { new ChatMessage { Role = ChatRole.User, Content = question } },
				Tools = new List<ChatToolDefinition> { tool.Definition }
			};
			return await client.ChatAsync(request, new IChatToolImplementation[] { tool }, CancellationToken.None);
		}

		/// <summary>The documents of the index, in the vault under the same IDs.</summary>
		private void CreateDocuments()
		{
			// Objects are created in this order so that, in a new vault, they take the IDs the
			// index documents use.
			foreach (var title in new[] { "Service contract", "Board contract", "Cleaning contract" })
			{
				var values = new PropertyValues();
				var name = new PropertyValue { PropertyDef = 0 };
				name.Value.SetValue(MFDataType.MFDatatypeText, title);
				values.Add(-1, name);
				vault.ObjectOperations.CreateNewObjectEx(0, values, null, false, true);
			}
		}

		[Fact]
		public async Task AChatTurnSearchesTheVaultWithTheToolAndAnswersFromWhatTheUserMaySee()
		{
			var response = await AskAsync(new ChatTurnContext(), "contract");

			var answer = response.Messages.Last();
			Assert.Equal(ChatRole.Assistant, answer.Role);
			Assert.Contains("ACME runs until May", answer.Content);
			// "board" is found only in document 0-2, the one the user may not see.
			Assert.DoesNotContain("board", answer.Content);
			// Single shows that exactly one search went to the index, filtered by the user's ACL
			// clause.
			Assert.StartsWith("acl/any(a: search.in(a, 'u" + vault.SessionInfo.UserID, index.Filters.Single());
		}
	
		[Fact]
		public async Task WithObjectsSelectedTheToolSearchesOnlyThoseObjects()
		{
			var context = new ChatTurnContext
			{
				ContextMode = ClientSideContextMode.SelectedObjects,
				SelectedObjectContext = new SelectedObjectContextData { SelectedObjectInfo = new List<ObjectData> { new ObjectData { Type = 0, Id = 3, HasFiles = true } } }
			};

			var answer = (await AskAsync(context, "contract")).Messages.Last().Content;

			Assert.Contains("Initech", answer);
			Assert.DoesNotContain("ACME", answer);
			Assert.StartsWith("((object_type eq '0' and search.in(object_id, '3', ','))) and acl/any(", index.Filters.Single());
		}
	
		[Fact]
		public async Task WithinSearchResultsSentByTheClientTheToolSearchesTheObjectsTheConditionsFind()
		{
			// The search conditions are run in the vault, so the objects have to exist first. Only
			// object 3 has the title searched for.
			CreateDocuments();
			// The client sends the search conditions as protobuf JSON messages.
			var context = Newtonsoft.Json.JsonConvert.DeserializeObject<ChatTurnContext>(@"{
				""ContextMode"": ""SearchResults"",
				""SearchResultsContext"": { ""SearchConditions"": { ""conditions"": [
					{ ""condition_type"": 1, ""expression"": { ""type"": 1, ""property_def"": 0 }, ""typed_value"": { ""type"": 1, ""data"": { ""text"": ""Cleaning contract"" } } } ] } } }");

			var answer = (await AskAsync(context, "contract")).Messages.Last().Content;

			Assert.Contains("Initech", answer);
			Assert.DoesNotContain("ACME", answer);
			Assert.StartsWith("((object_type eq '0' and search.in(object_id, '3', ','))) and acl/any(", index.Filters.Single());
		}
	
		[Fact]
		public async Task InAViewTheToolSearchesTheObjectsOfTheView()
		{
			CreateDocuments();
			var view = new View { Name = "Service contracts" };
			var condition = new SearchCondition();
			condition.Expression.SetPropertyValueExpression(0, MFParentChildBehavior.MFParentChildBehaviorNone);
			condition.TypedValue.SetValue(MFDataType.MFDatatypeText, "Service contract");
			view.SearchConditions.Add(-1, condition);
			// The view's ID is known only once AddView returns the stored view.
			view = vault.ViewOperations.AddView(view);
			var context = new ChatTurnContext
			{
				ContextMode = ClientSideContextMode.ViewOrFolder,
				FolderContext = new FolderContextData { FolderType = MFFolderDefType.MFFolderDefTypeView, ViewData = new FolderInfoData.FolderInfoViewData { Id = view.ID } }
			};

			var answer = (await AskAsync(context, "contract")).Messages.Last().Content;

			Assert.Contains("ACME", answer);
			Assert.DoesNotContain("Initech", answer);
			// Only object 1 matches the view's condition, so the filter names it.
			Assert.Contains("search.in(object_id, '1', ',')", index.Filters.Single());
		}
	
		[Fact]
		public async Task InAPropertyFolderOfAViewTheToolSearchesTheFolderValueInTheIndexMetadata()
		{
			string user = "u" + vault.SessionInfo.UserID;
			foreach (var title in new[] { "Service contract", "Cleaning contract" })
				index.AddDocument("folders", new JObject { ["Id"] = title, ["Title"] = title, ["Content"] = title + " runs until May.", ["acl"] = new JArray(user), ["metadata"] = new JObject { ["t"] = new JObject { ["p0"] = title } } });
			index.EmbedPending();
			var view = new View { Name = "By name" };
			// The view's one grouping level is by property 0. The property folder in the context
			// is a folder of that level, and its parent refers to the view by ID.
			view.Levels.Add(-1, new ExpressionEx());
			view.Levels[1].Expression.SetPropertyValueExpression(0, MFParentChildBehavior.MFParentChildBehaviorNone);
			view = vault.ViewOperations.AddView(view);
			var context = Newtonsoft.Json.JsonConvert.DeserializeObject<ChatTurnContext>(@"{
				""ContextMode"": ""ViewOrFolder"",
				""FolderContext"": { ""type"": ""MFFolderDefTypeProperty"", ""PropertyData"": { ""type"": 1, ""data"": { ""text"": ""Cleaning contract"" } },
					""ParentFolders"": [ { ""type"": ""MFFolderDefTypeView"", ""ViewData"": { ""Id"": " + view.ID + @" } } ] } }");

			using (var folders = Client("folders"))
			{
				var answer = (await AskAsync(context, "contract", folders)).Messages.Last().Content;

				Assert.Contains("Cleaning contract runs", answer);
				Assert.DoesNotContain("Service contract runs", answer);
				Assert.StartsWith("(metadata/t/p0 eq 'Cleaning contract') and acl/any(", index.Filters.Single());
			}
		}
	
		[Fact]
		public async Task ToSummarizeTheToolHandsOnTheTextOfTheSelectedDocumentsFiles()
		{
			var path = System.IO.Path.GetTempFileName();
			System.IO.File.WriteAllText(path, "Minutes of the board meeting: the budget was approved.");
			var files = new SourceObjectFiles();
			files.Add(-1, new SourceObjectFile { SourceFilePath = path, Title = "Minutes", Extension = "txt" });
			var values = new PropertyValues();
			var name = new PropertyValue { PropertyDef = 0 };
			name.Value.SetValue(MFDataType.MFDatatypeText, "Minutes");
			values.Add(-1, name);
			var created = vault.ObjectOperations.CreateNewObjectEx(0, values, files, true, true);
			// The temporary file is deleted once the object exists, so the text checked below has
			// to come from the vault's copy.
			System.IO.File.Delete(path);
			var context = new ChatTurnContext
			{
				ContextMode = ClientSideContextMode.SelectedObjects,
				SelectedObjectContext = new SelectedObjectContextData { SelectedObjectInfo = new List<ObjectData> { new ObjectData { Type = 0, Id = created.ObjVer.ID, Version = -1 } } }
			};

			var result = JObject.Parse(await new SearchTool(client, context, vault, vault, 10)
				.InvokeAsync("{\"text\": \"summarize this\"}", new ChatResponseContext { QueryCategory = ChatInputCategory.Summarization }, CancellationToken.None));

			var found = (JObject)result["searchResults"].Single();
			Assert.Equal("Minutes of the board meeting: the budget was approved.", (string)found["contents"]);
			Assert.Equal("Minutes", (string)found["title"]);
			Assert.Empty(index.Filters);
		}
	}
}
