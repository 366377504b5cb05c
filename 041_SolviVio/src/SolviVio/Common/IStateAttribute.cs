namespace SolviVio.Common
{
    using MFilesAPI;

    /// <summary>
    /// Provides a contract that a .NET method can fulfill to be
    /// considered an <see cref="IStateAttribute"/>.
    /// </summary>
    public interface IStateAttribute
    {
        /// <summary>
        /// Some state attributes may be mapped to multiple
        /// M-Files state events. This method is called with
        /// the current state context to ensure that the
        /// property attribute is compatible.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <returns>True if matches, false otherwise.</returns>
        bool MatchesEnvironment(IStateEnvironment context);
    }
}
