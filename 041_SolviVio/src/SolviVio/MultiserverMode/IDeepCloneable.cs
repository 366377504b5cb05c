namespace SolviVio.MultiserverMode
{
    /// <summary>
    /// Supports deep cloning.
    /// </summary>
    public interface IDeepCloneable
    {
        /// <summary>
        /// Creates a deep copy.
        /// </summary>
        /// <returns>Copy.</returns>
        object DeepClone();
    }
}
