/*
 * Converts three kinds of object-version descriptions into an M-Files API ObjVer. The static
 * factories copy type, id, version and external-repository identifiers into private fields, and
 * Build then creates a new ObjVer from them. Build uses the internal IDs when either the id or the
 * version is nonzero, and otherwise falls back to the external repository name, object ID and
 * version ID. Only FromObjectData supplies an external version ID and a version type; the other
 * two factories leave both at their defaults.
 */
using CyviRel.ServerBackends.Llm.Client.Chat;
using MFilesAPI;

namespace CyviRel.Aino.Helpers
{
    public class ObjVerBuilder
    {
        private int objType;

        private int objId;

        private int objVersion;

        private string externalRepositoryName;

        private string externalRepositoryObjectId;

        private string externalRepositoryVersionId;

        private MFObjVerVersionType versionType;

        /// <summary>
        /// Private, so instances come only from the factories, each of which passes all seven
        /// values in this positional order.
        /// </summary>
        private ObjVerBuilder(
            int objType,
            int objId,
            int objVersion,
            string externalRepositoryName,
            string externalRepositoryObjectId,
            string externalRepositoryVersionId,
            MFObjVerVersionType versionType)
        {
            this.objType = objType;
            this.objId = objId;
            this.objVersion = objVersion;
            this.externalRepositoryName = externalRepositoryName;
            this.externalRepositoryObjectId = externalRepositoryObjectId;
            this.externalRepositoryVersionId = externalRepositoryVersionId;
            this.versionType = versionType;
        }

        /// <summary>
        /// The numeric VersionType is cast straight to MFObjVerVersionType, so the stored number
        /// must match that enum's values.
        /// </summary>
        public static ObjVerBuilder FromObjectData(Model.VaultExtensions.ObjectData objData)
        {
            return new ObjVerBuilder(
                objData.Type,
                objData.Id,
                objData.Version,
                objData.ExternalRepositoryName,
                objData.ExternalRepositoryObjectId,
                objData.ExternalRepositoryVersionId,
                (MFObjVerVersionType) objData.VersionType);
        }

        /// <summary>
        /// The external version ID and version type are left at their defaults, null and the enum's
        /// zero value.
        /// </summary>
        public static ObjVerBuilder FromObjVer(ServerBackends.Common.Model.ObjVer objVer)
        {
            return new ObjVerBuilder(
                objVer.Type,
                objVer.Id,
                objVer.Version,
                objVer.ExternalRepositoryName,
                objVer.ExternalRepositoryObjectId,
                default,
                default);
        }

        public static ObjVerBuilder FromObjectInformation(ObjectInformation objInfo)
        {
            return new ObjVerBuilder(
                objInfo.ObjVer.Type,
                objInfo.ObjVer.Id,
                objInfo.ObjVer.Version,
                objInfo.ObjVer.ExternalRepositoryName,
                objInfo.ObjVer.ExternalRepositoryObjectId,
                default,
                default);
        }

        public MFilesAPI.ObjVer Build()
        {
            MFilesAPI.ObjVer objVer = new ObjVerClass();
            // The version type is set before the branch so that it applies on both the internal
            // and the external path.
            objVer.VersionEx.Type = versionType;

            // Only zero id and zero version together count as having no internal identity; for
            // example, id 0 with version 3 still goes to SetIDs, and objType plays no part in the
            // choice.
            if (objVersion != 0 || objId != 0)
            {
                objVer.SetIDs(objType, objId, objVersion);                
            }
            else
            {
                // objType is never written on this path; the object is identified only by the
                // external repository values.
                objVer.ObjID.ExternalRepositoryObjectID = externalRepositoryObjectId;
                objVer.ObjID.ExternalRepositoryName = externalRepositoryName;
                objVer.VersionEx.ExternalRepositoryVersionID = externalRepositoryVersionId;
            }

            return objVer;
        }
    }
}
