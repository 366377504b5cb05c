/*
 * Mutable record naming an object by type, id and version, plus optional external repository name
 * and object id.
 */
using System;

namespace CyviRel.ServerBackends.Common.Model
{
    public class ObjVer
    {
        public int Type { get; set; }
        public int Id { get; set; }
        public int Version { get; set; }
        public string ExternalRepositoryName { get; set; }
        public string ExternalRepositoryObjectId { get; set; }
    }
}
