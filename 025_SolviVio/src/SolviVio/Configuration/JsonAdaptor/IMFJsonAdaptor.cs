/*
 * Adapts an API object of type T: loads it, rebuilds it, validates it against a vault under a
 * path, and writes it as JSON.
 */
using System.Collections.Generic;

namespace SolviVio.Configuration.JsonAdaptor
{
	public interface IMFJsonAdaptor<T>
	{
		void LoadApiObject(T apiObject);

		T ToApiObject(MFilesAPI.Vault vault = null);

		IEnumerable<ValidationFinding> Validate(MFilesAPI.Vault vault, string path);

		string ToJson(bool format = false);
	}
}
