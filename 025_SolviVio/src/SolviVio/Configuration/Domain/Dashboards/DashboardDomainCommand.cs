namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// A dashboard command that links to a domain.
    /// </summary>
    public class DashboardDomainCommand
        :DashboardCommand
    {
        /// <summary>
        /// The domain command id. This is so that it doesn't clash with <see cref="DashboardCommand.GetAttributeSafe(string)"/>
        /// </summary>
        public string DomainCommandID
        {
            // Stored in Attributes under the data-command name so it is rendered as that HTML
            // attribute by Generate.
            get
            {
                return this.GetAttributeSafe(DashboardHelper.CustomAttributes.DomainCommand);
            }
            set
            {
                this.Attributes[DashboardHelper.CustomAttributes.DomainCommand] = value;
            }
        }
    }
}
