using System;
using System.Linq;
using CyviRel.Aino.Helpers;
using CyviRel.Aino.Model.VaultExtensions;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using SolviVio.Configuration;
using Xunit;
using VaultConversationOperations = CyviRel.Aino.Helpers.VaultConversationOperations;

namespace Aino.Tests
{
	public class VaultTests
	{
		private readonly Vault vault = HostVault.Create();

		[Fact]
		public void ChatHistoryKeepsConversationsWithTheirTurnsUntilDeleted()
		{
			var conversation = VaultConversationOperations.UpsertConversation(vault, new ConversationData { Id = "temp-1", Title = "Contracts" });
			var turn = VaultConversationOperations.UpsertChatTurn(vault, new ChatTurnData { Id = "temp-2", ConversationId = conversation.Id });
			VaultConversationOperations.UpsertConversation(vault, new ConversationData { Id = conversation.Id, Title = "Contracts 2026" });

			var history = VaultConversationOperations.GetConversationHistory(vault, 0, out bool more);
			Assert.Equal("Contracts 2026", history.Single().Title);
			Assert.False(more);
			var turns = VaultConversationOperations.GetChatTurnsForConversation(vault, uint.Parse(conversation.Id), 0, out more);
			Assert.Equal((string)turn["id"], (string)turns.Single()["id"]);
			Assert.True((bool)turns.Single()["persisted"]);

			VaultConversationOperations.DeleteConversation(vault, uint.Parse(conversation.Id));
			Assert.Empty(VaultConversationOperations.GetConversationHistory(vault, 0, out more));
		}

		private int ValueList(params string[] names)
		{
			var list = vault.ValueListOperations.AddValueListAdmin(new ObjTypeAdmin { ObjectType = new ObjType { NameSingular = "Customer", NamePlural = "Customers" } });
			foreach (var name in names)
				vault.ValueListItemOperations.AddValueListItem(list.ObjectType.ID, new ValueListItem { Name = name });
			return vault.PropertyDefOperations.AddPropertyDefAdmin(new PropertyDefAdmin { PropertyDef = new PropertyDef { Name = "Customer", DataType = MFDataType.MFDatatypeLookup, BasedOnValueList = true, ValueList = list.ObjectType.ID } }).PropertyDef.ID;
		}

		[Fact]
		public void AnAnswerSavedAsMetadataLooksUpTheValueListItemByName()
		{
			int customer = ValueList("ACME Corp", "Globex");
			int globex = vault.ValueListItemOperations.GetValueListItems(vault.PropertyDefOperations.GetPropertyDef(customer).ValueList).Cast<ValueListItem>().Single(i => i.Name == "Globex").ID;

			Assert.Equal(globex, PropertyValueUtils.GetPropertyValue(vault, "\"Globex\"", customer, PropertyValueUtils.ValueListItemMode.FullName, false).TypedValue.Value);
			Assert.Equal(globex, PropertyValueUtils.GetPropertyValue(vault, "Glo", customer, PropertyValueUtils.ValueListItemMode.NameStarts, false).TypedValue.Value);
			Assert.Equal(globex, PropertyValueUtils.GetPropertyValue(vault, "bex", customer, PropertyValueUtils.ValueListItemMode.NameEnds, false).TypedValue.Value);
			Assert.Throws<FormatException>(() => PropertyValueUtils.GetPropertyValue(vault, "Initech", customer, PropertyValueUtils.ValueListItemMode.FullName, false));
		}

		[Fact]
		public void AnAnswerSavedAsAnIntegerMayBeNegative()
		{
			int count = vault.PropertyDefOperations.AddPropertyDefAdmin(new PropertyDefAdmin { PropertyDef = new PropertyDef { Name = "Count", DataType = MFDataType.MFDatatypeInteger } }).PropertyDef.ID;

			Assert.Equal(-12, PropertyValueUtils.GetPropertyValue(vault, "-12", count, PropertyValueUtils.ValueListItemMode.FullName, false).TypedValue.Value);
		}

		[Fact]
		public void AnUnknownNameBecomesANewItemOnlyWhenAskedTo()
		{
			int customer = ValueList("ACME Corp");
			var value = PropertyValueUtils.GetPropertyValue(vault, "Initech", customer, PropertyValueUtils.ValueListItemMode.FullName, true);

			var items = vault.ValueListItemOperations.GetValueListItems(vault.PropertyDefOperations.GetPropertyDef(customer).ValueList).Cast<ValueListItem>();
			Assert.Equal(items.Single(i => i.Name == "Initech").ID, value.TypedValue.Value);

			// By name ending, the new item takes the name as given.
			value = PropertyValueUtils.GetPropertyValue(vault, "Umbrella", customer, PropertyValueUtils.ValueListItemMode.NameEnds, true);
			items = vault.ValueListItemOperations.GetValueListItems(vault.PropertyDefOperations.GetPropertyDef(customer).ValueList).Cast<ValueListItem>();
			Assert.Equal(items.Single(i => i.Name == "Umbrella").ID, value.TypedValue.Value);
		}

		[Fact]
		public void OnlyTheConfiguredGroupAndNoReadOnlyUserMayUseTheAssistant()
		{
			int user = vault.SessionInfo.UserID;
			var group = vault.UserGroupOperations.AddUserGroupAdmin(new UserGroupAdmin { UserGroup = new UserGroup { Name = "Assistant users" } }).UserGroup;
			var other = vault.UserGroupOperations.AddUserGroupAdmin(new UserGroupAdmin { UserGroup = new UserGroup { Name = "Others" } }).UserGroup;
			group.Members.Add(-1, user);

			Assert.True(VaultOperations.IsUserAuthorized(vault, new MFIdentifier(), user, false));
			Assert.True(VaultOperations.IsUserAuthorized(vault, new MFIdentifier(group.ID), user, false));
			Assert.False(VaultOperations.IsUserAuthorized(vault, new MFIdentifier(other.ID), user, false));

			vault.UserOperations.GetLoginAccountOfUser(user).LicenseType = MFLicenseType.MFLicenseTypeReadOnlyLicense;
			Assert.False(VaultOperations.IsUserAuthorized(vault, new MFIdentifier(), user, false));
			Assert.True(VaultOperations.IsUserAuthorized(vault, new MFIdentifier(), user, true));
		}
	}
}
