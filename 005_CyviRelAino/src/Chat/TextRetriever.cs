using CyviRel.Aino.Helpers;
using MFilesAPI;
using System.Collections.Generic;
using System.Linq;
using ObjVer = CyviRel.ServerBackends.Common.Model.ObjVer;
using ObjectFile = CyviRel.ServerBackends.Common.Model.ObjectFile;

namespace CyviRel.Aino.Chat
{
    /// <summary>
    /// Class for retrieving texts from the vault.
    /// </summary>
    public class TextRetriever
    {
        /// <summary>
        /// Private vault instance
        /// </summary>
        private readonly IVault vault;

        /// <summary>
        /// Private field for the permanent vault instance.
        /// </summary>
        private readonly IVault permanentVault;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="permanentVault"></param>
        public TextRetriever(IVault vault, IVault permanentVault)
        {
            this.vault = vault;
            this.permanentVault = permanentVault;
        }

        /// <summary>
        /// Retrieve the text for an object.
        /// </summary>
        /// <param name="objVer"></param>
        /// <returns></returns>
        public List<ObjectFile> GetText(ObjVer objVer)
        {
            // A null version gives an empty list rather than an error, so callers can pass search
            // results that carry no ObjVer.
            if (objVer == null)
            {
                return new List<ObjectFile>();
            }

            MFilesAPI.ObjVer convertedObjVer = ObjVerBuilder.FromObjVer(objVer)
                .Build();

            // Only the object id is used, so the text always comes from the latest version, not
            // the version passed in.
            return this.GetText(convertedObjVer.ObjID);
        }

        /// <summary>
        /// Retrieve the text for an object.
        /// </summary>
        /// <param name="objId"></param>
        /// <returns></returns>
        public List<ObjectFile> GetText(ObjID objId)
        {
            // Resolves the newest version of the object through the per-call vault, with both
            // flags false.
            MFilesAPI.ObjVer latestObjVer = this.vault.ObjectOperations.GetLatestObjVer(objId, false, false);

            // Files are listed through the per-call vault while both vault connections are handed
            // on for building the file list.
            return TypeConversionUtils.CreateObjectFileList(VaultOperations.GetFiles(this.vault, latestObjVer), this.vault, this.permanentVault, latestObjVer, -1, true);
        }
    }
}
