using Org.BouncyCastle.OpenSsl;
using System;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers
{
    /// <summary>
    /// BouncyCastle uses IPasswordFinder interface to read the password of PFX files, where the interface has only the method GetPassword. 
    /// </summary>
    public class PasswordFinder: IPasswordFinder
    {
        /// <summary>
        /// Kept as a string and copied into a new char array on every request.
        /// </summary>
        private readonly string password;

        /// <summary>
        /// This function is invoked automatically by the BouncyCastle assembly only. 
        /// Not used anywhere from the SharepointConnector. 
        /// </summary>
        /// <returns></returns>
        public char[] GetPassword()
        {
            // ToCharArray throws when the password is null, so the constructor needs a non-null
            // value.
            return password.ToCharArray();
        }

        /// <summary>
        /// Construct the password finder.
        /// </summary>
        /// <param name="password">String holding the password.</param>
        public PasswordFinder(string password)
        {
            this.password = password;
        }
    }
}
