/*
 * Plain list that accepts any Identity subtype.
 */
using System;
using System.Collections.ObjectModel;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class IdentityCollection : Collection<Identity>
    {
    }
}
