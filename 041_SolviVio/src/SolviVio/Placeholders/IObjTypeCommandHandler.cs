namespace SolviVio.Placeholders
{
    using MFilesAPI;

    /// <summary>
    /// <see cref="IPlaceholderCommandHandler.ContextType"/> is determined by
    /// <see cref="ObjType.NameSingular"/>. This is provided for commands
    /// that need object type type parameter resolution. For example,
    /// they are used by view property lookup.
    /// </summary>
    public interface IObjTypeCommandHandler : IPlaceholderCommandHandler
    {
        /// <summary>
        /// Object type affected by the command handler.
        /// </summary>
        ObjType ObjType { get; }
    }
}
