namespace SolviVio.MultiserverMode
{
    /// <summary>
    /// Handler for a task processing job.
    /// </summary>
    /// <param name="job">Task processing job.</param>
    public delegate void TaskHandler(TaskProcessorJob job);
}
