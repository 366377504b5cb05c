using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace SolviVio.Configuration.JsonAdaptor
{
	/// <summary>
	/// JSON adaptor for M-Files API <see cref="MFilesAPI.SearchConditions"/> collection.
	/// </summary>
	[Serializable]
	[JsonConfEditor(TypeEditor="searchConditions")]
	public class SearchConditionsJA : MFJsonCollectionAdaptor<MFilesAPI.SearchConditions, SearchConditionJA, MFilesAPI.SearchCondition>
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public SearchConditionsJA() : base()
		{}

		/// <summary>
		/// Creates an instance that holds the information in an API object.
		/// </summary>
		/// <param name="searchConditions">The SearchConditions object whose information to store in this app object.</param>
		public SearchConditionsJA(MFilesAPI.SearchConditions searchConditions)
			: base(searchConditions)
		{}

		/// <summary>
		/// Loads the information from the specified API object and stores it in this app object.
		/// </summary>
		/// <param name="searchConditions">The object whose values to load.</param>
		public override void LoadApiObject(MFilesAPI.SearchConditions searchConditions)
		{
			if(null == searchConditions)
				throw new ArgumentNullException(nameof(searchConditions));

			// Existing items are dropped, so loading replaces the contents instead of appending to
			// them.
			this.Clear();
			foreach(MFilesAPI.SearchCondition item in searchConditions)
			{
				this.Add(new SearchConditionJA(item));
			}
		}

		/// <summary>
		/// Converts from the app object class to the corresponding object class in the M-Files API.
		/// </summary>
		/// <param name="vault">The vault connection, if needed.</param>
		/// <returns>An API adaptor object.</returns>
		public override MFilesAPI.SearchConditions ToApiObject(MFilesAPI.Vault vault = null)
		{
			var apiObject = new MFilesAPI.SearchConditions();
			foreach(var item in this)
			{
				// An index of -1 appends each item, which keeps the order of this collection.
				apiObject.Add(-1, item.ToApiObject(vault));
			}
			return apiObject;
		}

		/// <summary>
		/// Builds the adaptor from an exported search string by way of the API's own parser, so
		/// parse failures come from AppendFromExportedSearchString.
		/// </summary>
		public static SearchConditionsJA Parse(string serializedString)
		{
			SearchConditions sc = new SearchConditions();
			// Appends to the empty collection created just above, so only the conditions in the
			// given string are loaded.
			sc.AppendFromExportedSearchString(serializedString);
			SearchConditionsJA scJA = new SearchConditionsJA();
			scJA.LoadApiObject(sc);
			return scJA;
		}
	}
}
