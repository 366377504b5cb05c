/*
 * Wraps Microsoft Graph directory objects (users, groups and directory roles) as IPrincipalAdaptor
 * principals, and turns Graph and MSAL failures into one exception type. AzureADObjectAdaptor
 * holds one DirectoryObject, an owners flag and an optional member list. Id, GetName and
 * GetSubject build identifiers and names from these, and ExtractId parses an Id back. An owners
 * group gets "_o" on its Id and " - Owners" on its name, so one Azure AD group can give two
 * distinct principals.
 */
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.AzureAD
{
    /// <summary>
    /// Turns an exception chain from Graph or MSAL calls into plain properties. The base message
    /// comes from the outer exception. ErrorMessage, ErrorTypeName, the stack trace and the source
    /// come from the innermost exception.
    /// </summary>
    [Serializable]
    internal class GraphException : Exception
    {
        public bool InvalidClientSecret { get; }
        public int ErrorCode { get; }
        public object ErrorDetails { get; }
        public string ErrorTypeName { get; }
        public string ErrorValue { get; }
        public string ErrorMessage { get; }

        private string _exceptionStackTrace;
        public override string StackTrace => _exceptionStackTrace;

        public GraphException(Exception originalException) : base(originalException.Message)
        {
            ServiceException serviceException = originalException as ServiceException;
            Exception exception = originalException;
            // Walks to the innermost exception. serviceException ends up as the deepest
            // ServiceException in the chain, or as the outer exception itself when that is one and
            // no inner one is.
            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
                if (exception is ServiceException) serviceException = exception as ServiceException;
            }

            if (serviceException != null)
            {
                _exceptionStackTrace = serviceException.StackTrace;
                ErrorCode = (int)serviceException.StatusCode;
                ErrorDetails = serviceException.Error.Details;
                ErrorValue = serviceException.Error.Code;
                Source = serviceException.Source;
            }

            // When the innermost exception is an MsalException, it overrides the ErrorCode and
            // ErrorValue taken from a ServiceException. In either branch, the stack trace and
            // source end up as those of the innermost exception.
            if (exception is MsalException)
            {
                MsalException msalException = exception as MsalException;
                _exceptionStackTrace = msalException.StackTrace;
                // A non-numeric code such as "invalid_client" leaves result at 0, so ErrorCode
                // becomes 0 while ErrorValue keeps the text.
                int.TryParse(msalException.ErrorCode, out int result);
                ErrorCode = result;
                ErrorValue = msalException.ErrorCode;
                Source = msalException.Source;
                // Only the "invalid_client" code sets this flag. The flag switches ErrorMessage to
                // the longer administrator guidance, with the MSAL message appended.
                InvalidClientSecret = msalException.ErrorCode == "invalid_client";
            }
            else
            {
                _exceptionStackTrace = exception.StackTrace;
                Source = exception.Source;
                InvalidClientSecret = false;
            }

            ErrorTypeName = exception.GetType().Name;
            ErrorMessage = InvalidClientSecret ? $"GraphServiceClient couldn't be used. Contact your M-Files administrator.\n\nCheck the configuration of \"Azure AD Application for User Group Synchronization\" in M-Files, and the status of the application principal's client secret in the Azure portal.\n\n{exception.Message}" : exception.Message;
        }
    }

    /// <summary>
    /// Adapts one Graph directory object to IPrincipalAdaptor. Objects of other types still
    /// construct, but GetSubject throws NotSupportedException and GetName throws
    /// InvalidOperationException for them. Memberships always throws, and the SharePoint-only
    /// members return fixed null or false values.
    /// </summary>
    internal class AzureADObjectAdaptor : IPrincipalAdaptor
    {
        #region Constructors
        /// <summary>
        /// Wraps an object fetched from Graph. The member sequence is copied into a new list, so
        /// later changes to the caller's collection don't reach Members. Null means there is no
        /// member data.
        /// </summary>
        public AzureADObjectAdaptor(DirectoryObject directoryObject, bool ownersGroup = false, IEnumerable<DirectoryObject> members = null)
        {
            _directoryObject = directoryObject;
            _ownersGroup = ownersGroup;
            _members = members != null ? new List<DirectoryObject>(members) : null;
        }

        /// <summary>
        /// Builds a Graph object of the requested type that carries only the display name, the mail
        /// (not for directory roles) and the Id. Members of such an adaptor is always empty because
        /// _members is null.
        /// </summary>
        public AzureADObjectAdaptor(string directoryObjectId, string displayName, string mail, Type type, bool ownersGroup = false)
        {
            if (type == typeof(Group))
            {
                _directoryObject = new Group
                {
                    DisplayName = displayName,
                    Mail = mail
                };
            }
            else if (type == typeof(DirectoryRole))
            {
                _directoryObject = new DirectoryRole
                {
                    DisplayName = displayName
                };
            }
            else if (type == typeof(User))
            {
                _directoryObject = new User
                {
                    DisplayName = displayName,
                    Mail = mail
                };
            }

            _directoryObject.Id = directoryObjectId;
            _ownersGroup = ownersGroup;
            _members = null;            
        }
        #endregion Constructors


        #region Properties
        public bool IsUser => _directoryObject is User;
        /// <summary>
        /// Directory roles count as domain groups together with Groups, so both go through
        /// GetGroupName and Subject.Group.
        /// </summary>
        public bool IsDomainGroup => IsGroup || IsDirectoryRole;
        private bool IsGroup => _directoryObject is Group;
        private bool IsDirectoryRole => _directoryObject is DirectoryRole;
        public bool IsSharePointGroup => false;
        public string GetSecurityGroupNameForAssociation(Dictionary<string, string> knownSecurityGroups) => null;
        /// <summary>
        /// Users and groups return their stored Graph Mail value. Directory roles and any other
        /// type return an empty string.
        /// </summary>
        public string Email
        {
            get
            {
                if (this.IsUser)
                {
                    return (_directoryObject as User).Mail;
                }
                else if (this.IsGroup)
                {
                    return (_directoryObject as Group).Mail;
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        public bool? IsSiteAdmin => null;
        /// <summary>
        /// Owners groups get "_o" appended to the object id: id G with _ownersGroup set becomes
        /// "G_o". The flag is ignored for users and directory roles. ExtractId reverses this.
        /// </summary>
        public string Id => _directoryObject.Id + ((_directoryObject is Group && _ownersGroup) ? "_o" : string.Empty);
        public string LoginName => null;
        public IEnumerable<IPrincipalAdaptor> Memberships
        {
            get
            {
                throw new NotSupportedException("Memberships are not supported for Azure AD objects.");
            }
        }

        /// <summary>
        /// Yields nothing unless this is a group or role built with a member list. Each member is
        /// wrapped anew on every enumeration, with no owners flag and no members of its own, so
        /// nested membership is not expanded.
        /// </summary>
        public IEnumerable<IPrincipalAdaptor> Members
        {
            get
            {
                if (IsGroup || IsDirectoryRole)
                {
                    if (_members != null)
                    {
                        return _members.Select(d => new AzureADObjectAdaptor(d));
                    }
                }

                return Enumerable.Empty<IPrincipalAdaptor>();
            }
        }
        #endregion Properties


        #region public methods
        /// <summary>
        /// Users map to a user subject named by their Mail. Groups and directory roles map to a
        /// group subject whose name may carry a domain prefix and the owners suffix.
        /// </summary>
        public Subject GetSubject(string domain)
        {
            if (IsUser)
            {
                return Subject.User(Id, GetUserName());
            }
            else if (IsGroup || IsDirectoryRole)
            {
                return Subject.Group(Id, GetGroupName(domain));
            }
            else
            {
                throw new NotSupportedException($"The given Azure AD object type is not supported by M-Files. Azure AD object type: {_directoryObject.ODataType}");
            }
        }

        public bool ShouldGroupBeIgnored(bool disableSharingLinks)
        {
            return false;
        }

        public string GetName(string domain) => IsUser ? GetUserName() : GetGroupName(domain);

        /// <summary>
        /// The user name is the Mail value, so a user whose Mail is null gets a null name.
        /// </summary>
        private string GetUserName()
        {
            if (!IsUser)
                throw new InvalidOperationException("The Azure AD object is not of the user type.");

            return (_directoryObject as User).Mail;
        }

        /// <summary>
        /// Example: display name "Sales", domain "D" and the owners flag set give "D\Sales -
        /// Owners". With an empty domain the result is "Sales - Owners". Directory roles never get
        /// the owners suffix.
        /// </summary>
        private string GetGroupName(string domain)
        {
            string group;

            if (IsGroup)
            {
                if (string.IsNullOrEmpty(domain))
                {
                    group = (_directoryObject as Group).DisplayName + (_ownersGroup ? " - Owners" : "");
                }
                else
                {
                    group = $"{domain}\\{(_directoryObject as Group).DisplayName}" + (_ownersGroup ? " - Owners" : "");
                }
            }
            else if (IsDirectoryRole)
            {
                if (string.IsNullOrEmpty(domain))
                {
                    group = (_directoryObject as DirectoryRole).DisplayName;
                }
                else
                {
                    group = $"{domain}\\{(_directoryObject as DirectoryRole).DisplayName}";
                }
            }
            else
            {
                throw new InvalidOperationException("The Azure AD object is not of the group or directory role type.");
            }

            return group;
        }

        /// <summary>
        /// Check if the given string's format is a valid principal id format.
        /// </summary>
        /// <param name="id">String to use</param>
        /// <returns>True if the string's format is valid, false otherwise</returns>
        public static bool IsValidIdFormat(string id) => ExtractId(id, out string objectId, out bool ownersGroup);

        /// <summary>
        /// Extract the Azure AD directoryobject id and whether it is an owner group id.
        /// </summary>
        /// <param name="id">Id to extract data from</param>
        /// <param name="objectId">Object id that is extracted</param>
        /// <returns>True if data was succesfully extracted, false otherwise</returns>
        public static bool ExtractId(string id, out string objectId, out bool ownersGroup)
        {
            ownersGroup = false;

            // Strips one trailing "_o" and records it as the owners flag; the rest must parse as a
            // GUID. objectId is set even when parsing fails: "abc_o" gives objectId "abc",
            // ownersGroup true, and a false result.
            if (id.EndsWith("_o"))
            {
                ownersGroup = true;
                id = id.Substring(0, id.LastIndexOf("_o"));
            }
            bool success = Guid.TryParse(id, out Guid guid);

            objectId = id;

            return success;
        }
        #endregion public methods

        #region Private variables

        /// <summary>
        /// The wrapped Graph object. Its runtime type (User, Group or DirectoryRole) decides every
        /// Is* property.
        /// </summary>
        private DirectoryObject _directoryObject;
        private IEnumerable<DirectoryObject> _members;
        /// <summary>
        /// True when this adaptor stands for the owners of a group. It changes the Id and the name
        /// only for Group objects.
        /// </summary>
        private bool _ownersGroup;

        #endregion Private variables
    }
}
