using System;
using MFilesAPI;

namespace SolviVio.Common
{
    public static class ObjIDExtensionMethods
    {
        /// <summary>
        /// Convert object ID to string
        /// </summary>
        /// <param name="objID"></param>
        /// <returns>String version of objID</returns>
        public static string ToString(this ObjID objID)
        {
            // Type 0 and ID 15 give "(0-15)", with the type first and then the ID.
            return String.Format("({0}-{1})", objID.Type, objID.ID);
        }

        /// <summary>
        /// Convert object ID to tuple object
        /// </summary>
        /// <param name="objID"></param>
        /// <returns>Versions as a tuple object</returns>
        public static Tuple<int, int> ToTuple(this ObjID objID)
        {
            // Item1 holds the type and Item2 the ID, in the same order as the text form.
            return new Tuple<int, int>(objID.Type, objID.ID);
        }
    }
}
