using System;
using System.Collections.Generic;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Terminologies;
using MFilesAPI;

namespace CyviRel.Extensibility.ExternalObjectTypes
{
	/// <summary>
	/// The object type connection interface.
	/// </summary>
	public interface IExternalObjectTypeConnectionV2
		: IExternalObjectTypeConnection
		, IDisposable
	{
		/// <summary>
		/// Inserts an item into the object type instance.
		/// </summary>
		/// <param name="values">The values for the external object.</param>
		/// <param name="title">Title of the external object.</param>
		/// <returns>The identifier of the newly created item.</returns>
		string InsertItem(List<ColumnValue> values, string title);
	}
}
