using MFilesAPI;
using System;
using System.Collections.Generic;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Allows the easy paging of results from vault.
	/// </summary>
	public class TaskPager
	{
		/// <summary>
		/// Gets the vault from which the tasks are retrieved.
		/// </summary>
		public Vault Vault { get; }
		/// <summary>
		/// Gets all the IDs of all the tasks pertinent to this pager.
		/// </summary>
		public Strings TaskIds { get; }
		/// <summary>
		/// Gets the number of tasks to return per page.
		/// </summary>
		public int PageSize { get; }
		/// <summary>
		/// Gets the total number of pages available.
		/// </summary>
		public int PageCount => ( this.TaskIds.Count - 1 ) / this.PageSize + 1;

		/// <summary>
		/// Initializes a new instance of <see cref="TaskPager"/>.
		/// </summary>
		/// <param name="vault">The vault on which the tasks were retrived from.</param>
		/// <param name="taskIds">All the IDs of all the tasks pertinent to this pager.</param>
		/// <param name="pageSize">The number of tasks to return per page.</param>
		public TaskPager( Vault vault, Strings taskIds, int pageSize ) {
			if ( null == vault )
				throw new ArgumentNullException( nameof( vault ) );
			if ( null == taskIds )
				throw new ArgumentNullException( nameof( taskIds ) );
			// The page size is capped at 1500, so each page is fetched with at most 1500 IDs.
			if ( pageSize < 1 || pageSize > 1500 )
				throw new ArgumentOutOfRangeException( nameof( pageSize ) );

			this.Vault = vault;
			this.TaskIds = taskIds;
			this.PageSize = pageSize;
		}


		/// <summary>
		/// Gets all the results from all the pages.
		/// </summary>
		/// <returns>All the results from all the pages.</returns>
		public IEnumerable<ApplicationTaskInfo> GetAllTasks() {
			foreach ( var page in this.GetPages() ) {
				foreach ( var result in page )
					yield return result;
			}
		}
		/// <summary>
		/// Returns a set of enumerators that will go through all the tasks.
		/// </summary>
		/// <returns>A set of enumerators that will go through all the tasks.</returns>
		public IEnumerable<IEnumerable<ApplicationTaskInfo>> GetPages() {
			// Zero IDs gives no pages; GetPage would reject page 0 anyway because PageCount is 0.
			if ( this.TaskIds.Count < 1 )
				yield break;
			// Pages are fetched lazily, each as it is enumerated, so the vault is queried once per
			// page.
			for ( var page = 0; page < this.PageCount; page++ ) {
				yield return this.GetPage( page );
			}
		}

		/// <summary>
		/// Returns an enumerator that will go through all the tasks in a specific page.
		/// </summary>
		/// <param name="page">The index of the page to retrieve. (0-based)</param>
		public IEnumerable<ApplicationTaskInfo> GetPage( int page ) {
			if ( page < 0 || page >= this.PageCount )
				throw new ArgumentOutOfRangeException( nameof( page ) );

			var taskIds = new StringsClass();

			var startIndex = this.PageSize * page;
			// The last page may be short: 25 IDs with size 10 gives page 2 starting at 20 with 5
			// items.
			var count = Math.Min( this.PageSize, this.TaskIds.Count - startIndex );
			var endIndex = startIndex + count;

			for ( int index = startIndex; index < endIndex; index++ ) {
				// The Strings collection is 1-based, so index 0 reads element 1; -1 appends at the
				// end.
				taskIds.Add( -1, this.TaskIds[ index + 1 ] );
			}

			foreach ( ApplicationTaskInfo task in this.Vault.ApplicationTaskOperations.GetTasks( taskIds ) )
				yield return task;
		}
	}
}
