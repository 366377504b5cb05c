/*
 * Choices for how metadata is extracted, each with an editor label; None is first and has value 0,
 * so a field that is never set reads as None.
 */
using CyviRel.BatchProcessor.Configuration;
using SolviVio.Configuration;
using SolviVio.Core;
using MFilesAPI;
using System;

namespace CyviRel.BatchProcessor.Scenarios
{
    [Serializable]
    public enum ExtractMetadataScenario
    {
        [JsonConfEditor(Label = "None Selected (Please Select One)")]
        None,

        [JsonConfEditor(Label = "Property")]
        Property,

        [JsonConfEditor(Label = "Vault Application")]
        VaultApplication
    }
}
