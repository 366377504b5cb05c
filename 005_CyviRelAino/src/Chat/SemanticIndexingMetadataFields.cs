namespace CyviRel.Aino.Chat
{
    /// <summary>
    /// Names of the top-level fields of a semantic index document that the filters refer to.
    /// </summary>
    public static class SemanticIndexingMetadataFields
    {
        public enum Fields
        {
            object_type,
            object_id,
            external_repository,
            external_repository_object_id,
            acl
        }
    }
}
