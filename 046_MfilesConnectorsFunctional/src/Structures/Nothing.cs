namespace Mfiles.Connectors.Functional.Structures
{
    /// <summary>
    /// The absence of a value; converts to an empty Maybe, Result or StepResult side.
    /// </summary>
    public struct Nothing
    {
    }
}
