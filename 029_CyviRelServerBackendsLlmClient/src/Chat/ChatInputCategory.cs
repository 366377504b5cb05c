using System.Runtime.Serialization;

namespace CyviRel.ServerBackends.Llm.Client.Chat
{
    /// <summary>
    /// Chat input categories.
    /// </summary>
    public enum ChatInputCategory
    {
        /// <summary>
        /// Other.
        /// </summary>
        [EnumMember(Value = "Other")]
        Other = 0,

        /// <summary>
        /// Document Retrieval.
        /// </summary>
        [EnumMember(Value = "Document Retrieval")]
        DocumentRetrieval = 1,

        /// <summary>
        /// Document Content Queries.
        /// </summary>
        [EnumMember(Value = "Document Content Queries")]
        DocumentContentQueries = 2,

        /// <summary>
        /// Summarization.
        /// </summary>
        [EnumMember(Value = "Summarization")]
        Summarization = 3,

        /// <summary>
        /// Data Analysis.
        /// </summary>
        [EnumMember(Value = "Data Analysis")]
        DataAnalysis = 4,

        /// <summary>
        /// Basic Calculation.
        /// </summary>
        [EnumMember(Value = "Basic Calculation")]
        BasicCalculation = 5,

        /// <summary>
        /// Operational Commands.
        /// </summary>
        [EnumMember(Value = "Operational Commands")]
        OperationalCommands = 6
    }
}
