namespace SolviVio.MultiserverMode
{
    /// <summary>
    /// Produces updated data from the given data.
    /// </summary>
    /// <typeparam name="T">Data type.</typeparam>
    /// <param name="data">Data to update.</param>
    /// <returns>Updated data.</returns>
    public delegate T DataUpdater<T>(T data);
}
