namespace SolviVio.Configuration.Logging
{
    /// <summary>
    /// A sensitviity flag that should be used when considering what data to log.
    /// </summary>
    public interface ISensitivityFlag
    {
        /// <include file='ProductionCommentsGlob.xml' path='extensionmethods/member[@name="P:SensitivityFlag.Id"]/*' />
        string Id { get; }

        /// <include file='ProductionCommentsGlob.xml' path='extensionmethods/member[@name="P:SensitivityFlag.Name"]/*' />
        string Name { get; }

        /// <include file='ProductionCommentsGlob.xml' path='extensionmethods/member[@name="P:SensitivityFlag.Description"]/*' />
        string Description { get; }
    }
}
