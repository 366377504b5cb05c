namespace SolviVio.Common
{
    using MFilesAPI;

    /// <summary>
    /// Provides a contract that a .NET method can fulfill to be
    /// considered an <see cref="IPropertyAttribute"/>.
    /// </summary>
    public interface IPropertyAttribute
    {
        /// <summary>
        /// Some property attributes may be mapped to multiple
        /// M-Files property events. This method is called with
        /// the current property context to ensure that the
        /// property attribute is compatible.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <returns>True if matches, false otherwise.</returns>
        bool MatchesEnvironment(IPropertyEnvironment context);
    }
}
