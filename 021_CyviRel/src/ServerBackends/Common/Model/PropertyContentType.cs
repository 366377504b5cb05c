/*
 * Lists the content kinds a property can show, either a person or an organization.
 */
namespace CyviRel.ServerBackends.Common.Model
{
    public enum PropertyContentType
    {
        Person = 0,
        Organization = 1,
    }
}
