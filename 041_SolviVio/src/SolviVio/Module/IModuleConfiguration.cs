namespace SolviVio.Module
{
    using Configuration;

    /// <summary>
    /// Standard module configuration class.
    /// </summary>
    public interface IModuleConfiguration : IConfiguration
    {
        /// <summary>
        /// Was the module enabled when the configuration was written?
        /// </summary>
        bool Enabled { get; set; }

        /// <summary>
        /// Records whether the configuration passed validation.
        /// </summary>
        void SetValidity(bool isValid);
    }
}
