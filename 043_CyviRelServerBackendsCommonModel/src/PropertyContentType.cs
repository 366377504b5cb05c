namespace CyviRel.ServerBackends.Common.Model
{
    /// <summary>
    /// Without explicit values Person is 0 and Organization 1; inserting a member earlier shifts
    /// them.
    /// </summary>
    public enum PropertyContentType
    {
        //
        // Summary:
        // This property represents a person.
        Person,
        //
        // Summary:
        // This property represents an organization.
        Organization
    }
}
