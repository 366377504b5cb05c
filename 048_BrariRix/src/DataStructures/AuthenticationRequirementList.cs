/*
 * Bit flags, combined with |, that state which user authentications a connector requires;
 * ConnectionStatus reads only the first three.
 */
using System;

namespace BrariRix.DataStructures
{
    [Flags]
    public enum AuthenticationRequirementList : uint
    {
        None = 0b0,
        CommonUserAuthenticationRequired = 0b1,
        PermissionsRetrieverAuthenticationRequired = 0b10,
        IndexerUserAuthenticationRequired = 0b100,
        /// <summary>
        /// An alias for the same bit, so testing Common is identical to testing
        /// CommonUserAuthenticationRequired.
        /// </summary>
        Common = CommonUserAuthenticationRequired,
        Personal = 0b1000,
        OnlinePersonal = 0b10000
    }
}
