using System.Collections.Generic;
using MFilesAPI;

namespace SolviVio.Common
{
	/// <summary>
	/// Loads the objects of a search result in pages, one server call per page.
	/// </summary>
	public class SearchResultsPager
	{
		private readonly Vault vault;
		private readonly ObjectSearchResults results;
		private readonly int pageSize;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="vault">The vault the results come from.</param>
		/// <param name="results">The search results.</param>
		/// <param name="pageSize">How many objects one page loads.</param>
		public SearchResultsPager(Vault vault, ObjectSearchResults results, int pageSize)
		{
			this.vault = vault;
			this.results = results;
			this.pageSize = pageSize;
		}

		/// <summary>
		/// Returns every object of the results, with its properties.
		/// </summary>
		public IEnumerable<ObjVerEx> GetAllObjects()
		{
			ObjVers page = new ObjVersClass();
			foreach (ObjectVersion objectVersion in this.results)
			{
				page.Add(-1, objectVersion.ObjVer);
				if (page.Count == this.pageSize)
				{
					foreach (var objVerEx in this.LoadPage(page))
						yield return objVerEx;
					page = new ObjVersClass();
				}
			}
			if (page.Count > 0)
			{
				foreach (var objVerEx in this.LoadPage(page))
					yield return objVerEx;
			}
		}

		private IEnumerable<ObjVerEx> LoadPage(ObjVers page)
		{
			var loaded = this.vault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(page, false, true, false, false);
			foreach (ObjectVersionAndProperties objectVersionAndProperties in loaded)
				yield return new ObjVerEx(this.vault, objectVersionAndProperties);
		}
	}
}
