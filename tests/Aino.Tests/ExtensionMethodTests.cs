using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BackendServers.Llm;
using BackendServers.SemanticIndex;
using CyviRel.Aino;
using CyviRel.Aino.Client;
using CyviRel.Aino.Configuration;
using CyviRel.Aino.Dashboard;
using CyviRel.Aino.Model;
using CyviRel.Aino.Model.VaultExtensions;
using CyviRel.Host.Extensibility;
using CyviRel.SemanticIndexing;
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Llm.Client;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolviVio.Configuration;
using SubscriptionClient;
using Xunit;
using VaultConversationOperations = CyviRel.Aino.Helpers.VaultConversationOperations;

namespace Aino.Tests
{
	/// <summary>
	/// The assistant's vault extension methods, with the services made as the application's
	/// CreateServices makes them, against the language-model and semantic-index stand-ins.
	/// </summary>
	public class ExtensionMethodTests : IDisposable
	{
		private const string Key = "aino-key";
		private readonly ToolArgumentLlmServer llm = new ToolArgumentLlmServer(Key);
		private readonly FilteredSemanticIndexServer index = new FilteredSemanticIndexServer(Key);
		private readonly Vault vault = HostVault.Create();
		private readonly SubscriptionResolver subscriptions = new SubscriptionResolver();
		private readonly QuotaClient quota = new QuotaClient();
		private readonly string vaultGuid = Guid.NewGuid().ToString();
		private readonly AinoConfiguration configuration = new AinoConfiguration();
		private readonly AinoLlmClient client;
		private readonly AinoDashboardData dashboard;
		/// <summary>
		/// This field is not readonly. Methods fills it on first use, and the licence test replaces
		/// it with the application's own methods.
		/// </summary>
		private AinoVaultExtensionMethods methods;

		public ExtensionMethodTests()
		{
			client = new AinoLlmClient(
				new LlmClient(new HttpClientConfiguration { Endpoint = llm.Endpoint, VaultGuid = "{vault}", ClientId = "client", ClientSecret = "secret", ApiKey = Key }),
				new AinoSearchClient(new HttpClientConfiguration { Endpoint = index.Endpoint, VaultGuid = "{vault}", ClientId = "client", ClientSecret = "secret", ApiKey = Key }),
				"vault",
				configuration);
			dashboard = new AinoDashboardData(vault, "CyviRel.Aino");
		}

		/// <summary>The methods, made on first use as CreateServices makes them: the vault's subscription is resolved then.</summary>
		private AinoVaultExtensionMethods Methods()
		{
			// The methods are made on first use so that a test can call Entitle before the
			// subscription is resolved. The subscription is resolved only this once.
			if (methods == null)
			{
				string subscriptionId = SubscriptionResolution.Resolve(subscriptions, vault.GetServerLicenseStatus().SerialNumber, vaultGuid, CancellationToken.None);
				methods = new AinoVaultExtensionMethods(client, configuration, dashboard,
					new QuotaGate(configuration.UseNewRateLimiting, quota, subscriptionId, vaultGuid), new RateLimitRouter(configuration.UseNewRateLimiting, quota, client, subscriptionId, vaultGuid), vault);
			}
			return methods;
		}

		/// <summary>The test's own call: the vault's subscription includes the assistant (the stand-ins answer unpaid otherwise).</summary>
		private void Entitle()
		{
			// This must run before the first call to Methods. Once the methods exist, a new
			// subscription is not seen.
			subscriptions.Add(vault.GetServerLicenseStatus().SerialNumber, vaultGuid, "sub-1");
			// The limit of 1000 is the one the GetStats test reads back.
			quota.Entitle("sub-1", QuotaGate.AinoFeatureId, 1000);
		}

		public void Dispose()
		{
			client.Dispose();
			llm.Dispose();
			index.Dispose();
		}

		/// <summary>Calls the method as the client does: positional arguments in one JSON object.</summary>
		private JToken Call(string method, params object[] arguments)
		{
			var operation = new HostOperationContext(vault);
			// Access is checked first and must be granted, just as the server checks it before it
			// executes a method.
			Assert.True(Methods().CheckExtensionMethodAccess(operation, "", method));
			var input = new JObject();
			for (int i = 0; i < arguments.Length; i++)
				input[i.ToString()] = arguments[i] == null ? null : JToken.FromObject(arguments[i]);
			string output = Methods().ExecuteExtensionMethod(operation, "", method, input.ToString());
			// An empty output means the method returns nothing, so this gives null.
			return output == "" ? null : JToken.Parse(output);
		}

		/// <summary>A document with one text file.</summary>
		private ObjectData Document(string title, string text)
		{
			var path = Path.GetTempFileName();
			File.WriteAllText(path, text);
			var files = new SourceObjectFiles();
			files.Add(-1, new SourceObjectFile { SourceFilePath = path, Title = title, Extension = "txt" });
			var values = new PropertyValues();
			var name = new PropertyValue { PropertyDef = 0 };
			name.Value.SetValue(MFDataType.MFDatatypeText, title);
			values.Add(-1, name);
			var created = vault.ObjectOperations.CreateNewObjectEx(0, values, files, true, true);
			// The temporary file is deleted once the object exists. The methods then read the
			// file's text from the vault.
			File.Delete(path);
			return new ObjectData { Type = 0, Id = created.ObjVer.ID, Version = created.ObjVer.Version };
		}

		/// <summary>A property the user may edit.</summary>
		private int Property(string name, MFDataType dataType, int valueList = 0)
		{
			var definition = new PropertyDef { Name = name, DataType = dataType, BasedOnValueList = valueList != 0, ValueList = valueList };
			// Only the session user is given edit permission. Rank lists just the properties the
			// user may edit.
			definition.AccessControlList.Entries.Add(new AccessControlEntry { UserOrGroupID = vault.SessionInfo.UserID, EditPermission = MFPermission.MFPermissionAllow });
			return vault.PropertyDefOperations.AddPropertyDefAdmin(new PropertyDefAdmin { PropertyDef = definition }).PropertyDef.ID;
		}

		[Fact]
		public void SummarizeAnswersWithTheSummaryOfTheObjectsFileCountsTheRequestAndReportsTheUsage()
		{
			Entitle();
			var document = Document("Minutes", "The budget was approved. The roof will be repaired. Lunch was served.");

			var response = Call(AinoVaultExtensionMethods.Summarize, document, new SummarizeData { SummaryLength = "Short" });

			// For "Short", the answer is the first sentence of the file.
			Assert.Equal("The budget was approved.", (string)response["summary"]);
			Assert.Equal(AinoRequestType.Summarize, dashboard.EventsToDisplay.Single().RequestType);
			// The request is counted on the dashboard, and the reported usage grows above zero.
			Assert.True((long)Call(AinoVaultExtensionMethods.GetStats)["used"] > 0);
		}

		[Fact]
		public void TranslateAnswersWithTheTranslationOfTheTextTheClientSends()
		{
			Entitle();
			var document = Document("Letter", "Dear customer.");

			var response = Call(AinoVaultExtensionMethods.Translate, document, new TranslateData { SourceText = "Payment is due in May.", TargetLanguage = "fi" });

			Assert.Equal("Payment is due in May.", (string)response["translation"]);
			// The target language the client gave comes back parsed beside the translation.
			Assert.Equal("fi", (string)response["ParsedTargetLanguage"]);
		}

		[Fact]
		public void AskAnswersAQuestionAboutTheObjectAndRefusesAnEmptyQuestion()
		{
			Entitle();
			var document = Document("Invoice", "The total is 500 euros. Payment is due in May.");

			Assert.Equal("Payment is due in May.", (string)Call(AinoVaultExtensionMethods.Ask, document, new AskData { Query = "When is payment due?" })["answer"]);
			// A question that is only whitespace is refused with NoQuestion.
			Assert.Equal(ErrorCode.NoQuestion, (ErrorCode)(int)Call(AinoVaultExtensionMethods.Ask, document, new AskData { Query = " " })["ErrorCode"]);
		}

		[Fact]
		public void ExtractSuggestsValuesOnlyForThePropertiesTheClientMarks()
		{
			Entitle();
			int customer = Property("Customer", MFDataType.MFDatatypeText);
			int amount = Property("Amount", MFDataType.MFDatatypeText);
			var document = Document("Invoice", "Customer: Globex\nAmount: 500");

			// Amount is marked false, so only Customer gets a suggestion.
			var response = Call(AinoVaultExtensionMethods.Extract, document, new JObject { ["PropertiesMap"] = new JObject { [customer.ToString()] = true, [amount.ToString()] = false } });

			var suggestion = response["Suggestions"].Single();
			Assert.Equal(customer, (int)suggestion["Id"]);
			Assert.Equal("Globex", (string)suggestion["TextData"]);
		}

		[Fact]
		public void RankOrdersThePropertiesTheUserMayEditByTheTextOfTheObject()
		{
			Entitle();
			Property("Project", MFDataType.MFDatatypeText);
			int customer = Property("Customer", MFDataType.MFDatatypeText);
			var document = Document("Invoice", "Invoice to the customer Globex.");

			var response = Call(AinoVaultExtensionMethods.Rank, document);

			// Customer comes first because the file's text mentions the customer.
			Assert.Equal(customer, (int)response["Properties"].First()["Id"]);
			// Both properties the user may edit are listed.
			Assert.Equal(2, response["Properties"].Count());
		}

		[Fact]
		public void ProvideFeedbackHandsTheUsersFeedbackOnToTheService()
		{
			// ProvideFeedback returns nothing.
			Assert.Null(Call(AinoVaultExtensionMethods.ProvideFeedback, "prompt-1", false, "Wrong date."));

			Assert.False((bool)llm.Feedback["prompt-1"]["Feedback"]);
			Assert.Equal("Wrong date.", (string)llm.Feedback["prompt-1"]["FeedbackText"]);
		}

		[Fact]
		public void SetMetadataSavesTheAnswerAsTheObjectsPropertyAndTellsTheServiceUnlessTheValueDoesNotFit()
		{
			var list = vault.ValueListOperations.AddValueListAdmin(new ObjTypeAdmin { ObjectType = new ObjType { NameSingular = "Customer", NamePlural = "Customers" } });
			vault.ValueListItemOperations.AddValueListItem(list.ObjectType.ID, new ValueListItem { Name = "ACME Corp" });
			int globex = vault.ValueListItemOperations.AddValueListItem(list.ObjectType.ID, new ValueListItem { Name = "Globex" }).ID;
			int customer = Property("Customer", MFDataType.MFDatatypeLookup, list.ObjectType.ID);
			int amount = Property("Amount", MFDataType.MFDatatypeInteger);
			var document = Document("Invoice", "Customer: Globex");

			// The text "Globex" is saved as the lookup of the value list item with that name, not
			// the other item.
			Call(AinoVaultExtensionMethods.SetMetadata, document, new SetMetadataData { PropertyId = customer, MetadataValue = "Globex", PromptHistoryId = "prompt-2" });
			// The text "five hundred" does not fit the integer property.
			var failed = Call(AinoVaultExtensionMethods.SetMetadata, document, new SetMetadataData { PropertyId = amount, MetadataValue = "five hundred", PromptHistoryId = "prompt-3" });

			var objID = new ObjID();
			objID.SetIDs(0, document.Id);
			var latest = vault.ObjectOperations.GetLatestObjVer(objID, false, false);
			Assert.Equal(globex, vault.ObjectPropertyOperations.GetProperty(latest, customer).TypedValue.GetLookupID());
			// The service is told of both outcomes, each with its own status.
			Assert.Equal(1, (int)llm.Feedback["prompt-2"]["Status"]);
			Assert.Equal(2, (int)llm.Feedback["prompt-3"]["Status"]);
			// The failure reason quotes the value that did not fit.
			Assert.Contains("five hundred", (string)failed["FailureReason"]);
		}

		[Fact]
		public void ChatAnswersTheTurnFromTheVaultSearchInTheTurnsContext()
		{
			Entitle();
			string user = "u" + vault.SessionInfo.UserID;
			index.AddDocument("vault", new JObject { ["Id"] = "0-1", ["object_id"] = "1", ["object_type"] = "0", ["Title"] = "Service contract", ["Content"] = "The service contract with ACME runs until May.", ["acl"] = new JArray(user) });
			index.AddDocument("vault", new JObject { ["Id"] = "0-3", ["object_id"] = "3", ["object_type"] = "0", ["Title"] = "Cleaning contract", ["Content"] = "The cleaning contract with Initech runs until July.", ["acl"] = new JArray(user) });
			index.EmbedPending();
			var context = new ChatTurnContext
			{
				ContextMode = ClientSideContextMode.SelectedObjects,
				SelectedObjectContext = new SelectedObjectContextData { SelectedObjectInfo = new List<ObjectData> { new ObjectData { Type = 0, Id = 3 } } }
			};

			// The turn's context selects only object 3, so only the Initech document is searched.
			var response = Call(AinoVaultExtensionMethods.Chat, new ChatData { Messages = new List<ChatRequestMessageData> { new ChatRequestMessageData { Role = CyviRel.ServerBackends.Llm.Client.Chat.ChatRole.User, Content = "contract", Context = context } } });

			var answer = (string)response["Messages"].Last()["Content"];
			Assert.Contains("Initech", answer);
			Assert.DoesNotContain("ACME", answer);
			Assert.Equal(AinoRequestType.Chat, dashboard.EventsToDisplay.Single().RequestType);
		}

		[Fact]
		public void GetConversationHistoryListsTheConversationsAfterTheLastSeen()
		{
			var first = VaultConversationOperations.UpsertConversation(vault, new ConversationData { Id = "new-1", Title = "Contracts" });
			VaultConversationOperations.UpsertConversation(vault, new ConversationData { Id = "new-2", Title = "Invoices" });

			// An empty last-seen ID lists every conversation. The order is not fixed, so the
			// titles are sorted before they are compared.
			Assert.Equal(new[] { "Contracts", "Invoices" }, Call(AinoVaultExtensionMethods.GetConversationHistory, "")["Conversations"].Select(c => (string)c["Title"]).OrderBy(t => t));
			// After the first conversation's ID, only the later conversation is listed.
			Assert.Equal("Invoices", (string)Call(AinoVaultExtensionMethods.GetConversationHistory, first.Id)["Conversations"].Single()["Title"]);
		}

		[Fact]
		public void GetChatTurnsForConversationListsTheTurnsOfThatConversation()
		{
			var conversation = VaultConversationOperations.UpsertConversation(vault, new ConversationData { Id = "new-1", Title = "Contracts" });
			var other = VaultConversationOperations.UpsertConversation(vault, new ConversationData { Id = "new-2", Title = "Invoices" });
			var turn = VaultConversationOperations.UpsertChatTurn(vault, new ChatTurnData { Id = "t-1", ConversationId = conversation.Id, Type = "question" });
			// The turn of the other conversation must not be listed.
			VaultConversationOperations.UpsertChatTurn(vault, new ChatTurnData { Id = "t-2", ConversationId = other.Id });

			var turns = Call(AinoVaultExtensionMethods.GetChatTurnsForConversation, conversation.Id, "")["ChatTurns"];

			Assert.Equal((string)turn["id"], (string)turns.Single()["id"]);
			Assert.Equal("question", (string)turns.Single()["type"]);
		}

		[Fact]
		public void GetConversationByIdAnswersWithTheConversation()
		{
			var conversation = VaultConversationOperations.UpsertConversation(vault, new ConversationData { Id = "new-1", Title = "Contracts" });

			Assert.Equal("Contracts", (string)Call(AinoVaultExtensionMethods.GetConversationById, conversation.Id)["Title"]);
		}

		[Fact]
		public void DeleteConversationTakesItOutOfTheHistory()
		{
			var conversation = VaultConversationOperations.UpsertConversation(vault, new ConversationData { Id = "new-1", Title = "Contracts" });
			VaultConversationOperations.UpsertConversation(vault, new ConversationData { Id = "new-2", Title = "Invoices" });

			Call(AinoVaultExtensionMethods.DeleteConversation, conversation.Id);

			Assert.Equal("Invoices", VaultConversationOperations.GetConversationHistory(vault, 0, out _).Single().Title);
		}

		[Fact]
		public void UpdateConversationAddsANewConversationWithItsTurnsAndRenamesOne()
		{
			// "new-1" is not a stored conversation, so the first call adds a new one and answers
			// with the ID it got. That ID parses as a uint below.
			var turns = new[] { new ChatTurnData { Id = "t-1", ConversationId = "new-1" }, new ChatTurnData { Id = "t-2", ConversationId = "new-1" } };

			var added = Call(AinoVaultExtensionMethods.UpdateConversation, turns, "Contracts");
			string id = (string)added["Conversation"]["Id"];
			// The second call uses the stored ID. It renames the conversation and adds one turn,
			// so there are three turns in a single conversation.
			Call(AinoVaultExtensionMethods.UpdateConversation, new[] { new ChatTurnData { Id = "t-3", ConversationId = id } }, "Contracts 2026");

			Assert.Equal("Contracts 2026", VaultConversationOperations.GetConversationHistory(vault, 0, out _).Single().Title);
			Assert.Equal(3, VaultConversationOperations.GetChatTurnsForConversation(vault, uint.Parse(id), 0, out _).Count);
		}

		[Fact]
		public void GetStatsAnswersWithTheUsageTheSubscriptionServiceCounted()
		{
			Entitle();
			var answer = Call(AinoVaultExtensionMethods.Ask, Document("Invoice", "Payment is due in May."), new AskData { Query = "When is payment due?" });

			var stats = Call(AinoVaultExtensionMethods.GetStats);

			// The usage is exactly the prompt and completion tokens of the single Ask.
			Assert.Equal((long)answer["PromptTokens"] + (long)answer["CompletionTokens"], (long)stats["used"]);
			Assert.Equal(1000, (long)stats["limit"]);
			Assert.Equal("Allowed", (string)stats["status"]);
		}

		[Fact]
		public void AVaultWithNoSubscriptionThatIncludesTheAssistantGetsNoAnswer()
		{
			// The application's own methods, made by its CreateServices behind the licence check: no licence is given.
			var settings = new NamedValues();
			settings["configuration"] = new JObject { { "MFServer", new JObject { { "AIServices", new JObject {
				{ "AinoCustomChatUri", llm.Endpoint }, { "AinoCustomSearchUri", index.Endpoint }, { "AinoApiKey", Key } } } } } }.ToString();
			vault.NamedValueStorageOperations.SetNamedValues(MFNamedValueType.MFNamedValueTypeVaultApplication, "M-Files.Settings", settings);
			var application = new AinoVaultApplication { Configuration = configuration };
			var operation = new HostOperationContext(vault);
			var context = new HostApplicationContext(vault, Guid.NewGuid(), "AI assistant", null, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
			application.Initialize(operation, context);
			// CreateServices is not public, so it is called by reflection with the operation
			// context.
			typeof(AinoVaultApplication).GetMethod("CreateServices", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(application, new object[] { operation });
			// The application's own methods replace the ones made by Methods, so Call uses them.
			methods = application.ExtensionMethods;

			var response = Call(AinoVaultExtensionMethods.Ask, Document("Invoice", "Payment is due in May."), new AskData { Query = "When is payment due?" });

			// There is no Entitle here, so no subscription includes the assistant. The answer is
			// RateLimit, and the language model service counts no inquiry.
			Assert.Equal(ErrorCode.RateLimit, (ErrorCode)(int)response["ErrorCode"]);
			Assert.Equal(0, (int)JObject.Parse(JsonConvert.SerializeObject(application.LlmClient.GetStatsAsync("1", default).Result))["CurrentInquiryCount"]);
			Assert.Equal("NotEntitled", (string)Call(AinoVaultExtensionMethods.GetStats)["status"]);
			application.Uninitialize(operation, context);
		}

		[Fact]
		public void AUserOutsideTheConfiguredGroupMayCallNoMethod()
		{
			var group = vault.UserGroupOperations.AddUserGroupAdmin(new UserGroupAdmin { UserGroup = new UserGroup { Name = "Assistant users" } }).UserGroup;
			// The new group has no members, so the session user is outside it.
			configuration.UserGroupData = new MFIdentifier(group.ID);

			Assert.False(Methods().CheckExtensionMethodAccess(new HostOperationContext(vault), "", AinoVaultExtensionMethods.Ask));
		}
	}
}
