using System;
using System.Collections.Generic;
using System.IO;
using MFilesAPI;

namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// Interface to the object operation provider, which handles the single-object operations (check in, checkout, delete, et cetera).
	/// </summary>
	public interface IObjectController
	{
		/// <summary>
		/// Deletes a number of external objects.
		/// </summary>
		/// <param name="objectIdentifiers">The identifiers of the objects to delete.</param>
		/// <param name="cancellable">Whether the operation can be cancelled.</param>
		/// <param name="request">Indicates what should be included in the results of the operation.</param>
		/// <returns>The result of the object operation.</returns>
		ObjectOperationResult DeleteObjects(IReadOnlyList<ObjectVersionIdentity> objectIdentifiers, bool cancellable, ObjectVersionDataRequest request);

		/// <summary>
		/// Undelete a repository object.
		/// </summary>
		/// <param name="objectIdentifiers">The object to undelete</param>
		/// <param name="cancellable">Whether the operation can be cancelled.</param>
		/// <param name="request">Indicates what should be included in the results of the operation.</param>
		/// <returns>The result of the object operation.</returns>
		ObjectOperationResult UndeleteObjects(IReadOnlyList<ObjectVersionIdentity> objectIdentifiers, bool cancellable, ObjectVersionDataRequest request);

		/// <summary>
		/// Destroys a repository object.  This is an irreversible operation.
		/// </summary>
		/// <param name="objectIdentifiers">The object to destroy</param>
		/// <param name="cancellable">Whether the operation can be cancelled.</param>
		/// <param name="request">Indicates what should be included in the results of the operation.</param>
		/// <returns>The result of the object operation.</returns>
		ObjectOperationResult DestroyObjects(IReadOnlyList<ObjectVersionIdentity> objectIdentifiers, bool cancellable, ObjectVersionDataRequest request);

		/// <summary>
		/// Checks out a repository object.
		/// </summary>
		/// <param name="objectIdentifiersToLock">The identifier of the object to check out.</param>
		/// <param name="cancellable">Whether the operation can be cancelled.</param>
		/// <param name="request">Indicates what should be included in the results of the operation.</param>
		/// <returns>The result of the object operation.</returns>
		ObjectOperationResult CheckOut(IReadOnlyList<ObjectVersionIdentity> objectIdentifiersToLock, bool cancellable, ObjectVersionDataRequest request);

		/// <summary>
		/// Checks in a repository object.
		/// </summary>
		/// <param name="objectIdentifiersToRelease">The identifier of the object to check in.</param>
		/// <param name="cancellable">Whether the operation can be cancelled.</param>
		/// <param name="request">Indicates what should be included in the results of the operation.</param>
		/// <returns>The result of the object operation.</returns>
		ObjectOperationResult CheckIn(IReadOnlyList<ObjectVersionIdentity> objectIdentifiersToRelease, bool cancellable, ObjectVersionDataRequest request);

		/// <summary>
		/// Undo the checkout of a repository object.
		/// </summary>
		/// <param name="objectIdentifiersToDiscard">The object on which to undo the check out</param>
		/// <param name="force">Whether to force the undo checkout operation</param>
		/// <param name="cancellable">Whether the operation can be cancelled.</param>
		/// <param name="request">Indicates what should be included in the results of the operation.</param>
		/// <returns>The result of the object operation.</returns>
		ObjectOperationResult UndoCheckout(IReadOnlyList<ObjectVersionIdentity> objectIdentifiersToDiscard, bool force, bool cancellable, ObjectVersionDataRequest request);

		/// <summary>
		/// Verifies that the given objects are checked out to the current user/session.
		/// </summary>
		/// <param name="objectsToCheck">The objects to verify.</param>
		/// <returns>Whether all of the specified objects are checked out to the current user/session.</returns>
		/// <remarks>The object version information being null is used to signify whether the object is checked out.</remarks>
		bool VerifyCheckedOut(IReadOnlyList<ObjectVersionIdentity> objectsToCheck);

		/// <summary>
		/// Uploads content to repository.
		/// </summary>
		/// <param name="objectId">Identifier of the object version to which the file should be uploaded.</param>
		/// <param name="fileId">Identifier of the file version to which the content should be uploaded.</param>
		/// <param name="content">The uploaded content.</param>
		/// <returns>The identifier of the object version.</returns>
		ObjectVersionIdentity UploadFile(ObjectVersionIdentity objectId, FileVersionIdentity fileId, Stream content);

		/// <summary>
		/// Renames the external object given.
		/// </summary>
		/// <param name="identity">External object to rename.</param>
		/// <param name="newName">New name for the object.</param>
		/// <param name="request">Indicates what should be included in the results of the operation.</param>
		/// <returns>The new object version data.</returns>
		ObjectVersionData RenameObject(ObjectVersionIdentity identity, string newName, ObjectVersionDataRequest request);

		/// <summary>
		/// Renames the file given.
		/// </summary>
		/// <param name="objectId">Object containing the file.</param>
		/// <param name="fileId">File to rename.</param>
		/// <param name="newName">New name for the object.</param>
		/// <param name="newExtension">New extension for the object.</param>
		/// <param name="request">Indicates what should be included in the results of the operation.</param>
		/// <returns>The new object version data.</returns>
		ObjectVersionData RenameFile(ObjectVersionIdentity objectId, FileVersionIdentity fileId, string newName, string newExtension, ObjectVersionDataRequest request);
	}
}
