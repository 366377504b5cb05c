namespace SolviVio.Configuration.Domain.Dashboards
{
    /// <summary>
    /// A single command to be applied to elements in the dashboard.
    /// </summary>
    public class SelectTreeNodeCommand
        : DashboardCommand
    {
        /// <summary>
        /// The ID for selecting the element.
        /// </summary>
        public string NodePath
        {
            // The node path is stored in the command's attribute dictionary under the
            // select-tree-node key, so it is emitted with the other attributes.
            get => base.GetAttributeSafe(DashboardHelper.CustomAttributes.SelectTreeNode);
            set => base.Attributes[DashboardHelper.CustomAttributes.SelectTreeNode] = value;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SelectTreeNodeCommand()
        {
        }
    }
}
