/*
 * Named integer ids grouped in one place: built-in property definitions, two built-in value lists,
 * and a "class not set" marker of -2.
 */
namespace CyviRel.ServerBackends.Common.Model
{
    public static class MFConstants
    {
        /// <summary>
        /// Being const, these values are copied into calling assemblies at compile time, so
        /// changing one needs those callers rebuilt.
        /// </summary>
        public const int MFBuiltInPropertyDefClass = 100;
        public const int MFBuiltInPropertyDefNameOrTitle = 0;
        public const int MFBuiltInPropertyDefCreated = 20;
        public const int MFBuiltInPropertyDefLastModified = 21;
        public const int MFBuiltInPropertyDefSingleFile = 22;
        public const int MFBuiltInPropertyDefLastModifiedBy = 23;
        public const int MFBuiltInPropertyDefCreatedBy = 25;
        public const int MFBuiltInPropertyDefDeleted = 27;
        public const int MFBuiltInObjectClassNotSet = -2;
        public const int MFBuiltInValueListClass = 1;
        public const int MFBuiltInValueListUsers = 6;
    }
}
