namespace SolviVio.Module.ConfigurationUpgrader
{
    /// <summary>
    /// Represents configuration upgrade detail.
    /// </summary>
    public class UpgradeDetail
    {
        /// <summary>
        /// Represents applied upgrade configuration js path.
        /// </summary>
        public string JSPath { get; set; }

        /// <summary>
        /// Represents applied upgrade source like generic, metadatastructure.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Represents applied upgrade key.
        /// </summary>
        public string UpgradeKey { get; set; }

        /// <summary>
        /// Represent status message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Represent status of upgrade action.
        /// </summary>
        public UpgradeState Status { get; set; }
        
        /// <summary>
        /// Initilized new instance of <see cref="UpgradeDetail"/>.
        /// </summary>
        /// <param name="jsPath">js path for upgrade resource.</param>
        /// <param name="source">upgrade source like generic, metadatastructure.</param>
        /// <param name="upgradeKey">upgrade key name.</param>
        /// <param name="message">status message.</param>
        /// <param name="status">upgrade action status type like Success, failed or Canceled.</param>
        public UpgradeDetail(string jsPath, string source, string upgradeKey, string message, UpgradeState status)
        {
            // All five values are stored as given, with no null checks or trimming. There is no
            // parameterless constructor, so each value must be supplied up front, although every
            // property stays publicly settable afterwards.
            JSPath = jsPath;
            Source = source;
            UpgradeKey = upgradeKey;
            Message = message;
            Status = status;
        }
    }
}
