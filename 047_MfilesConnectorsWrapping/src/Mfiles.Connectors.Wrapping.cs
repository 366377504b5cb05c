/*
 * Forwards calls on connector crawler and repository session interfaces to a wrapped instance,
 * running each call through abstract Invoke methods that subclasses implement. The multi-argument
 * Invoke overloads chain Apply over their arguments and hand the result to the abstract Invoke.
 * Deriving from MarshalByRefObject lets the wrappers be used by reference across application
 * domain boundaries.
 */
using System;
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.Connectors.Functional.Utilities;

namespace Mfiles.Connectors.Wrapping
{
	public abstract class ClassWrapper : MarshalByRefObject
	{
		protected abstract void Invoke(Action a);
		protected abstract TResult Invoke<TResult>(Func<TResult> f);

		protected TResult Invoke<T1, TResult>(Func<T1, TResult> f, T1 t1) => Invoke(f.Apply(t1));
		protected TResult Invoke<T1, T2, TResult>(Func<T1, T2, TResult> f, T1 t1, T2 t2) => Invoke(f.Apply(t1).Apply(t2));
		protected TResult Invoke<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> f, T1 t1, T2 t2, T3 t3) => Invoke(f.Apply(t1).Apply(t2).Apply(t3));
		protected TR Invoke<T1, T2, T3, T4, TR>(System.Func<T1, T2, T3, T4, TR> f, T1 t1, T2 t2, T3 t3, T4 t4) => Invoke(f.Apply(t1).Apply(t2).Apply(t3).Apply(t4));
		protected TR Invoke<T1, T2, T3, T4, T5, TR>(System.Func<T1, T2, T3, T4, T5, TR> f, T1 t1, T2 t2, T3 t3, T4 t4, T5 t5) => Invoke(f.Apply(t1).Apply(t2).Apply(t3).Apply(t4).Apply(t5));
	}

	public abstract partial class ConnectorCrawlerWrapper : ClassWrapper, IConnectorCrawler
	{
		protected IConnectorCrawler instance;
		protected ConnectorCrawlerWrapper(IConnectorCrawler instance)
		{
			this.instance = instance;
		}

		/// <summary>
		/// A property cannot be passed as a method group, so the getter goes through a private
		/// method that Invoke can take as a Func&lt;bool&gt;.
		/// </summary>
		public bool HasMoreObjects => Invoke(GetHasMoreObjects);

		private bool GetHasMoreObjects()
		{
			return instance.HasMoreObjects;
		}

		public bool CanReturnRemovedObjects => Invoke(GetCanReturnRemovedObjects);

		private bool GetCanReturnRemovedObjects()
		{
			return instance.CanReturnRemovedObjects;
		}

		public bool MoveToPosition(string position) => Invoke(instance.MoveToPosition, position);

		public string GetCurrentPositionAsString() => Invoke(instance.GetCurrentPositionAsString);

		/// <summary>
		/// Uses the two-argument Invoke overload, which binds preferredBatchSize with Apply before
		/// the subclass's Invoke runs the call.
		/// </summary>
		public CrawlerResponse GetNextBatch(int preferredBatchSize) => Invoke(instance.GetNextBatch, preferredBatchSize);
	}

	public abstract partial class ConnectorGroupCollectingRepositorySessionWrapper : ConnectorRepositorySessionWrapper, IConnectorGroupCollectingRepositorySession
	{
		/// <summary>
		/// Passes the instance to the session base, so it is kept in that class's instance field
		/// rather than in a field of its own.
		/// </summary>
		protected ConnectorGroupCollectingRepositorySessionWrapper(IConnectorGroupCollectingRepositorySession instance)
			: base(instance)
		{
		}
	}

	public abstract partial class ConnectorRepositorySessionWrapper : ClassWrapper, IConnectorRepositorySession
	{
		protected IConnectorRepositorySession instance;
		protected ConnectorRepositorySessionWrapper(IConnectorRepositorySession instance)
		{
			this.instance = instance;
		}
	}
}
