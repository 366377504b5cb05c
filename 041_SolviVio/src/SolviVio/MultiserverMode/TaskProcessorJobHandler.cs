namespace SolviVio.MultiserverMode
{
    /// <summary>
    /// Provides handler for <see cref="TaskProcessor"/> class based jobs.
    /// </summary>
    /// <param name="job">Task processing job.</param>
    public delegate void TaskProcessorJobHandler(TaskProcessorJob job);
}
