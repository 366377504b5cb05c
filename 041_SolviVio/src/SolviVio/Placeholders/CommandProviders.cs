/*
 * Maps command strings to the providers that create their handlers, so a command name found in a
 * template can be looked up to get a handler. The static factory methods return ready-made sets: a
 * broad default set, a small set of four commands, and a notification set that also adds fixed
 * values through static context providers built from the given typed values. Every constructor and
 * AddRange overload ends up calling Add(provider), which keys each entry by the provider's own
 * Command. One handler type can sit under several keys, as ObjTypePlaceholder does when created
 * with both OBJTYPE and OBJNAME.
 */
using SolviVio.Common;
using SolviVio.Placeholders.Commands;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Dictionary of custom placeholder command definitions.
    /// </summary>
    public class CommandProviders : Dictionary<string, IPlaceholderCommandProvider>
    {
		#region Facilities for quickly constructing sets of custom commands

		/// <summary>
		/// Retrieve the default set of command providers.
		/// </summary>
		public static CommandProviders GetDefaultProviders() =>
            new CommandProviders(
                new PlaceholderCommandProvider<VaultNamePlaceholder>("VAULTNAME", "VaultName"),
                new PlaceholderCommandProvider<VaultGuidPlaceholder>("VAULTGUID", "VaultGuid"),
                new PlaceholderCommandProvider<ObjTitlePlaceholder>("OBJTITLE", "ObjTitle"),
                new PlaceholderCommandProvider<PropertyPlaceholder>("PROPERTY", "Property"),
                new PlaceholderCommandProvider<OldPropertyPlaceholder>("OLDPROPERTY", "OldProperty"),
                new PlaceholderCommandProvider<ObjTypePlaceholder>("OBJTYPE", "ObjType"),
                new PlaceholderCommandProvider<ObjIDPlaceholder>("OBJID", "ID"),
                new PlaceholderCommandProvider<ObjVerPlaceholder>("OBJVER", "Version"),
                new PlaceholderCommandProvider<InternalIDPlaceholder>("INTERNALID", "InternalID"),
                new PlaceholderCommandProvider<UserCausedWorkflowStatePlaceholder>("USERCAUSEDWORKFLOWSTATE", "UserCausedState"),
                new PlaceholderCommandProvider<HyperlinkFragmentHtmlPlaceholder>("HYPERLINKFRAGMENTHTML", "NameAndLinksHtml"),
                new PlaceholderCommandProvider<HyperlinkFragmentPlainPlaceholder>("HYPERLINKFRAGMENTPLAIN", "NameAndLinks"),
                MFilesUrlPlaceholder.GetProvider("MFILESURL", "URL", UrlTargetPlatform.Desktop, false, MFilesAPI.MFilesURLType.MFilesURLTypeDefault),
                MFilesUrlPlaceholder.GetProvider("MFILESURLTOVERSION", "UrlToVersion", UrlTargetPlatform.Desktop, true, MFilesAPI.MFilesURLType.MFilesURLTypeDefault),
                MFilesUrlPlaceholder.GetProvider("MOBILEURL", "UrlToLatestMobile", UrlTargetPlatform.Mobile, false, MFilesAPI.MFilesURLType.MFilesURLTypeDefault),
                MFilesUrlPlaceholder.GetProvider("MOBILEURLTOVERSION", "UrlToVersionMobile", UrlTargetPlatform.Mobile, true, MFilesAPI.MFilesURLType.MFilesURLTypeDefault),
                MFilesUrlPlaceholder.GetProvider("WEBURL", "UrlToLatestClassicWeb", UrlTargetPlatform.Web, false, MFilesAPI.MFilesURLType.MFilesURLTypeDefault),
                MFilesUrlPlaceholder.GetProvider("WEBURLTOVERSION", "UrlToVersionWeb", UrlTargetPlatform.Web, true, MFilesAPI.MFilesURLType.MFilesURLTypeDefault),
                MFilesUrlPlaceholder.GetProvider("VNEXTWEBURL", "UrlToLatestWeb", UrlTargetPlatform.VnextWeb, false, MFilesAPI.MFilesURLType.MFilesURLTypeDefault),
                MFilesUrlPlaceholder.GetProvider("VNEXTWEBURLTOVERSION", "UrlToVersionWeb", UrlTargetPlatform.VnextWeb, true, MFilesAPI.MFilesURLType.MFilesURLTypeDefault),
                new PlaceholderCommandProvider<NameWithHtmlLink>("NAMEWITHLINKHTML", "NameWithHtmlLink"),
                new PlaceholderCommandProvider<NameAndSeparateLink>("NAMEWITHLINKPLAIN", "NameAndSeparateLink"),
                new PlaceholderCommandProvider<ObjTypeIDPlaceholder>("OBJTYPEID", "ObjTypeID"),
                new PlaceholderCommandProvider<ObjIDStrPlaceholder>("OBJIDSTR", "ObjIDString"),
                new PlaceholderCommandProvider<ObjVerStrPlaceholder>("OBJVERSTR", "ObjVerString"),
                new PlaceholderCommandProvider<ParentPlaceholder>("PARENT", "Parent"),
                new PlaceholderCommandProvider<PreviousVersionPlaceholder>("PREVIOUSVERSION", "PreviousVersion"),
                new PlaceholderCommandProvider<FirstVersionPlaceholder>("FIRSTVERSION", "FirstVersion"),
                new PlaceholderCommandProvider<ObjTypePlaceholder>("OBJNAME", "ObjType"),
                new PlaceholderCommandProvider<FileNamesPlaceholder>("FILENAMES", "FileNames"),
                MFilesUrlPlaceholder.GetProvider("MFILESURL_SHOW", "UrlToLatestShow", UrlTargetPlatform.Desktop, false, MFilesAPI.MFilesURLType.MFilesURLTypeDefault),
                MFilesUrlPlaceholder.GetProvider("MFILESURL_VIEW", "UrlToLatestView", UrlTargetPlatform.Desktop, false, MFilesAPI.MFilesURLType.MFilesURLTypeView),
                MFilesUrlPlaceholder.GetProvider("MFILESURL_EDIT", "UrlToLatestEdit", UrlTargetPlatform.Desktop, false, MFilesAPI.MFilesURLType.MFilesURLTypeEdit),
                MFilesUrlPlaceholder.GetProvider("MFILESURL_OPEN", "UrlToLatestOpen", UrlTargetPlatform.Desktop, false, MFilesAPI.MFilesURLType.MFilesURLTypeOpen),
                MFilesUrlPlaceholder.GetProvider("MFILESURL_METADATA", "UrlToLatestMetadata", UrlTargetPlatform.Desktop, false, MFilesAPI.MFilesURLType.MFilesURLTypeMetadataCard),
                MFilesUrlPlaceholder.GetProvider("MFILESURLTOVERSION_SHOW", "UrlToVersionShow", UrlTargetPlatform.Desktop, true, MFilesAPI.MFilesURLType.MFilesURLTypeDefault),
                MFilesUrlPlaceholder.GetProvider("MFILESURLTOVERSION_VIEW", "UrlToVersionView", UrlTargetPlatform.Desktop, true, MFilesAPI.MFilesURLType.MFilesURLTypeView),
                MFilesUrlPlaceholder.GetProvider("MFILESURLTOVERSION_EDIT", "UrlToVersionEdit", UrlTargetPlatform.Desktop, true, MFilesAPI.MFilesURLType.MFilesURLTypeEdit),
                MFilesUrlPlaceholder.GetProvider("MFILESURLTOVERSION_OPEN", "UrlToVersionOpen", UrlTargetPlatform.Desktop, true, MFilesAPI.MFilesURLType.MFilesURLTypeOpen),
                MFilesUrlPlaceholder.GetProvider("MFILESURLTOVERSION_METADATA", "UrlToVersionMetadata", UrlTargetPlatform.Desktop, true, MFilesAPI.MFilesURLType.MFilesURLTypeMetadataCard),
                RelationshipPlaceholder.GetProvider("RELATEDALL", "Related", MFRelationshipsMode.MFRelationshipsModeFull),
                RelationshipPlaceholder.GetProvider("RELATEDTO", "RelatedTo", MFRelationshipsMode.MFRelationshipsModeTo),
                RelationshipPlaceholder.GetProvider("RELATEDFROM", "RelatedFrom", MFRelationshipsMode.MFRelationshipsModeFrom),
                RelationshipPlaceholder.GetProvider("RELATEDALLOBJTYPE", "RelatedObjType", MFRelationshipsMode.MFRelationshipsModeFull, typeof(ObjType)),
                RelationshipPlaceholder.GetProvider("RELATEDTOOBJTYPE", "RelatedToObjType", MFRelationshipsMode.MFRelationshipsModeTo, typeof(ObjType)),
                RelationshipPlaceholder.GetProvider("RELATEDFROMOBJTYPE", "RelatedFromObjType", MFRelationshipsMode.MFRelationshipsModeFrom, typeof(ObjType)),
                RelationshipPlaceholder.GetProvider("RELATEDALLCLASS", "RelatedClass", MFRelationshipsMode.MFRelationshipsModeFull, typeof(ObjectClass)),
                RelationshipPlaceholder.GetProvider("RELATEDTOCLASS", "RelatedToClass", MFRelationshipsMode.MFRelationshipsModeTo, typeof(ObjectClass)),
                RelationshipPlaceholder.GetProvider("RELATEDFROMCLASS", "RelatedFromClass", MFRelationshipsMode.MFRelationshipsModeFrom, typeof(ObjectClass)),

                new PlaceholderCommandProvider<TodayPlaceholder>("TODAY", "Today"),
                new PlaceholderCommandProvider<DaysUntilPlaceholder>("DAYSUNTIL", "DaysUntil"),
                new PlaceholderCommandProvider<DaysAgoPlaceholder>("DAYSAGO", "DaysAgo"),
                new PlaceholderCommandProvider<ToDatePlaceholder>("TODATE", "ToDate"),
                new PlaceholderCommandProvider<CountPlaceholder>("COUNT", "Count"),
                new PlaceholderCommandProvider<UniquePlaceholder>("UNIQUE", "Unique"),
                new PlaceholderCommandProvider<ForEachPlaceholder>("FOREACH", "ForEach"),
				new PlaceholderCommandProvider<NextPlaceholder>("NEXT", "Next"),

				new PlaceholderCommandProvider<EncodeNonePlaceholder>("ENCODENONE", "EncodeNone"),
                new PlaceholderCommandProvider<EncodeHtmlPlaceholder>("ENCODEHTML", "EncodeHtml"),
                new PlaceholderCommandProvider<EncodeUrlPlaceholder>("ENCODEURL", "EncodeUrl")
			);

        /// <summary>
        /// Retrieve the set that we use for computing concatenated property values.
        /// </summary>
        public static CommandProviders GetMFilesConcatenatingPropertyCommands() =>
            new CommandProviders
            (
                new PlaceholderCommandProvider<PropertyPlaceholder>("PROPERTY"),
                new PlaceholderCommandProvider<ObjTypePlaceholder>("OBJTYPE"),
                new PlaceholderCommandProvider<ObjIDPlaceholder>("OBJID"),
                new PlaceholderCommandProvider<ObjVerPlaceholder>("OBJVER")
            );


        /// <summary>
        /// Retrieve a basic set of commands supporting the execution context of a notification rule.
        /// </summary>
        public static CommandProviders GetMFilesNotificationContext(TypedValue rulename = null, TypedValue causedBy = null, TypedValue causedByAccount = null, TypedValue rolledBacktoVersion = null, TypedValue timestamp = null) =>
            new CommandProviders
            (
                new StaticContextPlaceholderProvider("NOTIFICATIONRULENAME", new TextContext() { rulename }),
                new StaticContextPlaceholderProvider("CAUSEDBY", new TextContext() { causedBy }),
                new StaticContextPlaceholderProvider("CAUSEDBYACCOUNT", new UserAccountContext() { causedByAccount }),
                new StaticContextPlaceholderProvider("ROLLEDBACKTOVERSION", new IntegerContext() { rolledBacktoVersion }),
                new StaticContextPlaceholderProvider("TIMESTAMP", new TimestampContext() { timestamp }),

                new PlaceholderCommandProvider<VaultNamePlaceholder>("VAULTNAME"),
                new PlaceholderCommandProvider<VaultGuidPlaceholder>("VAULTGUID"),
                new PlaceholderCommandProvider<PropertyPlaceholder>("PROPERTY"),
                new PlaceholderCommandProvider<ObjTypePlaceholder>("OBJTYPE"),
                new PlaceholderCommandProvider<ObjIDPlaceholder>("OBJID"),
                new PlaceholderCommandProvider<ObjVerPlaceholder>("OBJVER"),
                new PlaceholderCommandProvider<InternalIDPlaceholder>("INTERNALID"),
                new PlaceholderCommandProvider<ObjTypeIDPlaceholder>("OBJTYPEID"),
                new PlaceholderCommandProvider<ForEachPlaceholder>("FOREACH"),
                new PlaceholderCommandProvider<NextPlaceholder>("NEXT")
            );
        #endregion

        /// <summary>
        /// Adds the given command handle to the set.
        /// </summary>
        public void Add(IPlaceholderCommandProvider provider)
        {
            // Setting through the indexer replaces an existing entry instead of throwing as
            // Dictionary.Add(key, value) would, so the last provider with a given Command wins.
            // For example, adding two providers whose Command is "PROPERTY" leaves only the
            // second. No comparer is passed to the base dictionary, so keys use the default string
            // comparison, which is case-sensitive: "property" and "PROPERTY" are separate entries.
            // A null provider fails when Command is read, and a null Command makes the indexer
            // throw ArgumentNullException. Because this one-argument Add exists, a collection
            // initializer such as new CommandProviders { a, b } also adds through this method.
            this[provider.Command] = provider;
        }

        /// <summary>
        /// Constructs a new collection.
        /// </summary>
        public CommandProviders()
        : base()
        {
        }

        /// <summary>
        /// Adds all items from the provided collection.
        /// </summary>
        public void AddRange(IEnumerable<IPlaceholderCommandProvider> providers)
        {
            // Walks the sequence once, in order, and passes each item to Add, so later duplicates
            // replace earlier ones. A null sequence throws at the foreach. If one item fails
            // partway through, the items already added stay in the collection, because nothing is
            // rolled back.
            foreach (var provider in providers)
                this.Add(provider);
        }

        /// <summary>
        /// Adds all provided providers.
        /// </summary>
        public void AddRange(params IPlaceholderCommandProvider[] providers)
        {
            // Lets callers pass providers as separate arguments, or as an array, which binds here
            // rather than to the IEnumerable overload. Calling it with no arguments passes an
            // empty array and adds nothing. An explicit null array throws at the foreach.
            // Duplicates follow the same last-one-wins rule as Add.
            foreach (var provider in providers)
                this.Add(provider);
        }

        /// <summary>
        /// Constructs a new collection from the provided providers.
        /// </summary>
        public CommandProviders(IEnumerable<IPlaceholderCommandProvider> providers)
        {
            // The base Dictionary is built with its parameterless constructor, as in the empty
            // constructor above, so key comparison is the same for every construction path. The
            // entries are then added in the order the sequence yields them.
            this.AddRange(providers);
        }


        /// <summary>
        /// Constructs a new collection from the provided providers.
        /// </summary>
        public CommandProviders(params IPlaceholderCommandProvider[] providers)
        {
            // The static factory methods use this overload, so the order of their arguments
            // decides which provider stays whenever two providers share a Command. Passing no
            // providers gives an empty collection, the same as the parameterless constructor.
            this.AddRange(providers);
        }
    }
}
