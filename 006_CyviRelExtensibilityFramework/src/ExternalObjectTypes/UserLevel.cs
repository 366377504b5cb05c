namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
    /// <summary>
    /// Which users may set up the external object type configuration; single and named user levels
    /// need a system administrator.
    /// </summary>
    public enum UserLevel
    {
        NamedUser,
        SingleUser
    }
}
