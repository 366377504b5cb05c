using NLog;
using NLog.Config;
using NLog.Targets;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging.NLog.Resources;

namespace SolviVio.Configuration.Logging.Targets
{
    /// <summary>
    /// Authentication types.
    /// </summary>
    [UsesNLogResourceManager]
    public enum AuthenticationType
    {
        /// <summary>
        /// Username and password authentication.
        /// </summary>
        [JsonConfEditor(Label = "$$NLog_Targets_DatabaseTarget_AuthenticationType_UsernameAndPassword_Label")]
        UsernameAndPassword = 0,
        /// <summary>
        /// Integrated security.
        /// </summary>
        [JsonConfEditor(
            Label = "$$NLog_Targets_DatabaseTarget_AuthenticationType_IntegratedSecurity_Label",
            HelpText = "$$NLog_Targets_DatabaseTarget_AuthenticationType_IntegratedSecurity_HelpText")]
        IntegratedSecurity = 1,
    }

    /// <summary>
    /// Command types.
    /// </summary>
    [UsesNLogResourceManager]
    public enum CommandType
    {
        /// <summary>
        /// Text.
        /// </summary>
        [JsonConfEditor(Label = "$$NLog_Targets_DatabaseTarget_CommandType_Text_Label")]
        Text = 0,
        /// <summary>
        /// Stored procedure.
        /// </summary>
        [JsonConfEditor(Label = "$$NLog_Targets_DatabaseTarget_CommandType_StoredProcedure_Label")]
        StoredProcedure = 1
    }
}
