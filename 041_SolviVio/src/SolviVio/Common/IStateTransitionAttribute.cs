namespace SolviVio.Common
{
    using MFilesAPI;
    
    /// <summary>
    /// Provides a contract that a .NET method can fulfill to be
    /// considered an <see cref="IStateTransitionAttribute"/>.
    /// </summary>
    public interface IStateTransitionAttribute
    {
        /// <summary>
        /// Some state transition attributes may be mapped to multiple
        /// M-Files state events. This method is called with
        /// the current stateTransition context to ensure that the
        /// property attribute is compatible.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <returns>True if matches, false otherwise.</returns>
        bool MatchesEnvironment(IStateTransitionEnvironment context);
    }
}
