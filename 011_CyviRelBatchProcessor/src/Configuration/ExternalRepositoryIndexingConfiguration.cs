/*
 * Indexing settings for one external repository, crawled outside the vault. The base-class members
 * Enabled and CrawlerFilterCriteria are mapped onto the serialized ScanEnabled and
 * RepositoryFilterCriteria. The repository is named by a single connection id, and vault search
 * filtering stays at an empty default. RunCustomValidation first passes on every finding from the
 * filter criteria and then calls ValidateRepositoryIds. That method checks, in order, that the id
 * matches a repository root folder, that the connection state is the default one, and that an
 * object indexer is available. Only the first failing check is reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.BatchProcessor.Configuration.Interfaces;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using Identity = CyviRel.Extensibility.ExternalRepositories.Identity;

namespace CyviRel.BatchProcessor.Configuration;

[System.Serializable]
[DataContract]
[JsonConfEditor]
public class ExternalRepositoryIndexingConfiguration : IndexingConfiguration
{
    /// <summary>
    /// Enabled has no stored key of its own: it reads and writes ScanEnabled, so "scanEnabled" is
    /// the only persisted switch.
    /// </summary>
    public override bool Enabled
    {
        get => ScanEnabled;
        set
        {
            // Assigns only when the value differs; the resulting state is the same either way.
            if (ScanEnabled != value)
            {
                ScanEnabled = value;
            }
        }
    }

    /// <summary>
    /// Whether to enable scanning of the external repository.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "scanEnabled")]
    [JsonConfEditor(Label = "Enabled", DefaultValue = false)]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public bool ScanEnabled { get; set; } = false;

    /// <summary>
    /// Always false here. It is virtual so a derived class can return true.
    /// </summary>
    public virtual bool IndexDocumentVault => false;

    /// <summary>
    /// Connection id of an external repository, applicable only when identifying an external repository.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "repositoryConnectionId")]
    [JsonConfEditor(Label = "External Repository", TypeEditor = "options")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public string RepositoryConnectionId { get; set; } = "";

    /// <summary>
    /// Builds a new one-item list on every read, so changing the returned list never changes the
    /// configuration. An empty connection id still gives a list holding one empty string.
    /// </summary>
    public override List<string> IndexedRepositoryIds => new List<string> { RepositoryConnectionId };

    /// <summary>
    /// An outside repository is crawled, not searched in the vault: no vault search filter, default segment size.
    /// </summary>
    public override VaultSearchFilterCriteria VaultSearchFilterCriteria { get; set; } = new VaultSearchFilterCriteria();

    /// <summary>
    /// Defaults to 100 in this class.
    /// </summary>
    public override uint SegmentSize { get; set; } = 100;

    /// <summary>
    /// Crawler filtering criteria for an external repository.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "repositoryFilterCriteria")]
    [JsonConfEditor(Label = "Filtering Criteria")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public CrawlerFilterCriteria RepositoryFilterCriteria { get; set; } = new CrawlerFilterCriteria();

    /// <summary>
    /// Aliases the serialized RepositoryFilterCriteria, so code that works through the base type
    /// sees the same object. The inequality test is a reference comparison unless
    /// CrawlerFilterCriteria overrides the operator.
    /// </summary>
    public override CrawlerFilterCriteria CrawlerFilterCriteria
    {
        get => RepositoryFilterCriteria;
        set
        {
            if (RepositoryFilterCriteria != value)
            {
                RepositoryFilterCriteria = value;
            }
        }
    }

    /// <summary>
    /// Interval at which to check for changes in hours.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "changeCheckIntervalInHours")]
    [JsonConfEditor(Label = "Interval to Check for Changes (Hours)", HelpText = "Specify the number of hours after which changes will be checked.", DefaultValue = 22, IsRequired = false, ShowWhen = ".parent._children{ (.key == 'managedChange' && .value == true)}")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public override uint ChangeCheckIntervalInHours { get; set; } = 22;

    /// <summary>
    /// Interval to fully re-evaluate external repository indexing in hours.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "fullReEvaluationIntervalInHours")]
    [JsonConfEditor(Label = "Interval to Reprocess the Entire Repository (Hours)", HelpText = "Specify the number of hours after which the entire repository will be reprocessed.", DefaultValue = 300, IsRequired = false, ShowWhen = ".parent._children{ (.key == 'managedChange' && .value == true)}")]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public override uint FullReEvaluationIntervalInHours { get; set; } = 300;

    /// <summary>
    /// Whether to skip object versions made by the server account.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "skipObjectVersionsCreatedByServer")]
    [JsonConfEditor(Label = "Skip Server Generated Object Versions", HelpText = "Specify whether to process server generated object versions", DefaultValue = true)]
    [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
    public override bool SkipObjectVersionsCreatedByServer { get; set; } = true;

    /// <summary>
    /// An iterator, so no check runs until the result is enumerated. Filter findings always come
    /// before the repository finding.
    /// </summary>
    public IEnumerable<ValidationFinding> RunCustomValidation(VaultApplication application, IOperationContext operationContext)
    {
        foreach (var filterFinding in RepositoryFilterCriteria.RunCustomValidation(application, operationContext))
        {
            yield return filterFinding;
        }
        
        // The check runs in a try with a catch, and C# does not allow yield return inside such a
        // block. The result is therefore kept in a local and yielded afterwards. Any exception
        // from the server calls is dropped and treated as no finding.
        ValidationFinding? finding = null;
        try
        {
            finding = this.ValidateRepositoryIds(application);
        }
        catch (Exception)
        { }

        if (finding != null)
        {
            yield return finding;
        }
    }

    /// <summary>
    /// Returns at most one error, from the first check that fails, or null when all three pass.
    /// Later server calls are skipped once a check fails.
    /// </summary>
    public ValidationFinding? ValidateRepositoryIds(VaultApplication application)
    {
        // check that connection id is valid
        if (!application.ApplicationContext.ServerAccess.RepositoryConnectors.GetRepositoryRootFolders().Any(p => ((Identity)p.RepositoryConnectionId).Id == RepositoryConnectionId))
        {
            // Reached when no root folder's connection id, cast to Identity, has an Id equal to
            // RepositoryConnectionId.
            return new ValidationFinding(ValidationFindingType.Error, "External Repository Connection ID", "External repository connection is not valid.");
        }

        // check connection is ok
        if (application.ApplicationContext.ServerAccess.RepositoryConnectors.GetConnectionStatus(RepositoryConnectionId).State != default(ConnectionState))
        {
            // Any connection state other than the enum's default value counts as unavailable.
            return new ValidationFinding(ValidationFindingType.Error, "External Repository Connection ID", "The external repository connection \"" + RepositoryConnectionId + "\" is unavailable.");
        }

        // check credentials are verified
        if (!application.ApplicationContext.ServerAccess.ObjectIndexes.IsObjectIndexerAvailableForRepository(RepositoryConnectionId))
        {
            // Indexer availability is looked up per connection id through the object index
            // service.
            return new ValidationFinding(ValidationFindingType.Error, "External Repository Connection ID", "No content could be found with the external repository connection \"" + RepositoryConnectionId + "\". Verify that the indexer user has been authenticated with a valid user account.");
        }

        // Null tells RunCustomValidation to add no further finding.
        return null;
    }
}
