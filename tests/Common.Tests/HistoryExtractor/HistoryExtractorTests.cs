using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.AIVaultAppFramework.Models;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.IntelligenceServices.Libs;
using MFilesAPI;
using Xunit;
using Policy = CyviRel.IntelligenceServices.Libs.HistoryExtractorLibConfiguration.ClassRestrictionPolicy;
using SortKey = CyviRel.IntelligenceServices.Libs.HistoryExtractorLibConfiguration.SortKey;

namespace CyviRel.Tests.Common.HistoryExtractor
{
    /// <summary>Suggestions from the current user's object history, over the stand-in vault.</summary>
    public class HistoryExtractorTests
    {
        /// <summary>The request the server hands to an intelligence service: the metadata of the object being edited.</summary>
        class Request : MetadataRequest
        {
            public Request(PropertyValues existing) : base(existing, null, null) { }
        }

        /// <summary>
        /// This is the session user. Objects created by Colleague must never count as this user's
        /// history.
        /// </summary>
        const int Me = 7;
        const int Colleague = 8;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from an empty vault.
        /// </summary>
        readonly Vault vault = new Vault();
        readonly int customer, project, contract, memo;
        readonly ValueListItem alpha, beta;
        readonly CyviRel.IntelligenceServices.Libs.HistoryExtractor extractor =
            new CyviRel.IntelligenceServices.Libs.HistoryExtractor(new LoggableDashboardMessageData());

        public HistoryExtractorTests()
        {
            vault.SessionInfo.UserID = Me;
            customer = vault.PropertyDefOperations.AddPropertyDefAdmin(new PropertyDefAdmin
            {
                PropertyDef = new PropertyDef { Name = "Customer", DataType = MFDataType.MFDatatypeText }
            }).PropertyDef.ID;
            var projects = vault.ObjectTypeOperations.AddObjectTypeAdmin(new ObjTypeAdmin
            {
                ObjectType = new ObjType { NameSingular = "Project", NamePlural = "Projects" }
            }).ObjectType.ID;
            alpha = vault.ValueListItemOperations.AddValueListItem(projects, new ValueListItem { Name = "Alpha" });
            beta = vault.ValueListItemOperations.AddValueListItem(projects, new ValueListItem { Name = "Beta" });
            project = vault.PropertyDefOperations.AddPropertyDefAdmin(new PropertyDefAdmin
            {
                PropertyDef = new PropertyDef { Name = "Project", DataType = MFDataType.MFDatatypeLookup, BasedOnValueList = true, ValueList = projects }
            }).PropertyDef.ID;
            contract = vault.ClassOperations.AddObjectClassAdmin(new ObjectClassAdmin { Name = "Contract" }).ID;
            memo = vault.ClassOperations.AddObjectClassAdmin(new ObjectClassAdmin { Name = "Memo" }).ID;
        }

        static PropertyValue Value(int propertyDef, MFDataType type, object value)
        {
            var pv = new PropertyValue { PropertyDef = propertyDef };
            pv.Value.SetValue(type, value);
            return pv;
        }

        /// <summary>Creates a document the way a user saves one: class, created and modified dates, creator and the given value.</summary>
        void Create(int objectClass, int daysAgo, PropertyValue value, int createdBy = Me)
        {
            // Created and last modified share the same past date, which the age filter reads.
            var when = DateTime.Now.AddDays(-daysAgo);
            var props = new PropertyValues();
            props.Add(-1, Value((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, objectClass));
            props.Add(-1, Value((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated, MFDataType.MFDatatypeTimestamp, when));
            props.Add(-1, Value((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified, MFDataType.MFDatatypeTimestamp, when));
            props.Add(-1, Value((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy, MFDataType.MFDatatypeLookup, createdBy));
            props.Add(-1, value);
            vault.ObjectOperations.CreateNewObjectEx(0, props, null, false, true);
        }

        void CreateCustomer(int objectClass, int daysAgo, string name, int createdBy = Me) =>
            Create(objectClass, daysAgo, Value(customer, MFDataType.MFDatatypeText, name), createdBy);

        Request Editing(int? objectClass, PropertyValue existing = null)
        {
            var props = new PropertyValues();
            if (objectClass.HasValue)
                props.Add(-1, Value((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, objectClass.Value));
            if (existing != null)
                props.Add(-1, existing);
            return new Request(props);
        }

        /// <summary>
        /// The defaults are: enabled, at least 2 uses, sorted by created date, and at most 365 days
        /// old.
        /// </summary>
        static HistoryExtractorLibConfiguration Config(Policy policy = Policy.SameClassOnly, int minFrequency = 2, int maxAge = 365) =>
            new HistoryExtractorLibConfiguration(true, minFrequency, SortKey.CreatedDate, true, policy, maxAge);

        [Fact]
        public void SuggestsFrequentAndRecentValuesFirstAndDropsRareOnes()
        {
            CreateCustomer(contract, 1, "Acme");
            CreateCustomer(contract, 2, "Acme");
            CreateCustomer(contract, 3, "Acme");
            CreateCustomer(contract, 200, "Globex");
            CreateCustomer(contract, 220, "Globex");
            CreateCustomer(contract, 5, "Initech");

            // Acme appears 3 times and Globex twice, at 200 and 220 days, within the 365-day
            // limit. Initech appears once, below the minimum of 2, and is dropped.
            var suggestions = extractor.GetUserHistorySuggestions(Editing(contract), vault, customer, Config());

            Assert.Equal(new[] { "Acme", "Globex" }, suggestions.Select(s => s.GetStringValue()));
            Assert.Equal(new[] { 3, 2 }, suggestions.Select(s => s.Frequency));
            // Of the two, Acme is both more frequent and more recent, and it must rank with the
            // higher confidence.
            Assert.True(suggestions[0].Confidence > suggestions[1].Confidence);
            // A text property yields a text suggestion.
            Assert.IsType<TextValueMetadataSuggestion>(suggestions[0].ConvertToMetadataSuggestion("history", false));
        }

        [Fact]
        public void ClassRestrictionDecidesWhichObjectsCount()
        {
            CreateCustomer(contract, 1, "Acme");
            CreateCustomer(contract, 2, "Acme");
            CreateCustomer(memo, 1, "Globex");
            CreateCustomer(memo, 2, "Globex");

            // Only the Contract objects count when the edited object is a Contract.
            Assert.Equal(new[] { "Acme" }, extractor.GetUserHistorySuggestions(Editing(contract), vault, customer, Config(Policy.SameClassOnly)).Select(s => s.GetStringValue()));
            // Without a class on the edited object, "same class only" suggests nothing and "if available" looks at every class.
            Assert.Empty(extractor.GetUserHistorySuggestions(Editing(null), vault, customer, Config(Policy.SameClassOnly)));
            // "If available" falls back to every class, which gives both values.
            Assert.Equal(2, extractor.GetUserHistorySuggestions(Editing(null), vault, customer, Config(Policy.SameClassIfAvailable)).Count);
            Assert.Equal(2, extractor.GetUserHistorySuggestions(Editing(contract), vault, customer, Config(Policy.AnyClass)).Count);
        }

        [Fact]
        public void OldObjectsOtherUsersObjectsAndFilledPropertiesGiveNoSuggestions()
        {
            CreateCustomer(contract, 40, "Acme");
            CreateCustomer(contract, 50, "Acme");
            CreateCustomer(contract, 1, "Globex", Colleague);
            CreateCustomer(contract, 2, "Globex", Colleague);

            // At 40 and 50 days both Acme objects are older than 30. The colleague's Globex
            // objects never count.
            Assert.Empty(extractor.GetUserHistorySuggestions(Editing(contract), vault, customer, Config(maxAge: 30)));
            // At 60 days both Acme objects qualify, reaching the minimum of 2.
            Assert.Equal(new[] { "Acme" }, extractor.GetUserHistorySuggestions(Editing(contract), vault, customer, Config(maxAge: 60)).Select(s => s.GetStringValue()));

            // The edited object already names a customer: only empty properties are served.
            var filled = Editing(contract, Value(customer, MFDataType.MFDatatypeText, "Initech"));
            Assert.Empty(extractor.GetUserHistorySuggestions(filled, vault, customer, Config(maxAge: 60)));
        }

        [Fact]
        public void LookupValuesAreSuggestedAsObjectsAndRecognisedAsRecentlyUsed()
        {
            Create(contract, 1, Value(project, MFDataType.MFDatatypeLookup, alpha.ID));
            Create(contract, 2, Value(project, MFDataType.MFDatatypeLookup, alpha.ID));
            Create(contract, 3, Value(project, MFDataType.MFDatatypeLookup, beta.ID));

            // A minimum of 1 lets Beta's single use count; Alpha ranks first with 2 uses.
            var suggestions = extractor.GetUserHistorySuggestions(Editing(contract), vault, project, Config(minFrequency: 1));

            var top = Assert.IsType<UserHistoryVaultReferenceSuggestion>(suggestions[0]);
            Assert.Equal(alpha.ID, top.ObjId.ID);
            Assert.Equal(2, top.Frequency);
            Assert.Equal(2, suggestions.Count);

            var config = Config(minFrequency: 1);
            // A candidate that is not ObjID JSON is passed over, and the matching candidate is
            // returned in match.
            Assert.True(extractor.IsRecentlyUsed(Editing(contract), vault, project, config, out var match, "not an object", beta.ObjID.ToJSON()));
            Assert.Equal(beta.ObjID.ToJSON(), match);
            // A Memo has no Project history under "same class only", so nothing matches and match
            // stays null.
            Assert.False(extractor.IsRecentlyUsed(Editing(memo), vault, project, config, out match, alpha.ObjID.ToJSON()));
            Assert.Null(match);
        }
    }
}
