using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVio.MultiserverMode
{
	/// <summary>
	/// Holds the data of an operation and tells when it is set.
	/// </summary>
	public class CloneContainer<T>
	{
		private T value;

		/// <summary>
		/// Raised when the data is set.
		/// </summary>
		public event EventHandler<CloneContainerArgs<T>> DataSet;

		/// <summary>
		/// The data.
		/// </summary>
		public T Value
		{
			get { return this.value; }
			set
			{
				this.value = value;
				this.DataSet?.Invoke(this, new CloneContainerArgs<T>(value));
			}
		}
	}

	/// <summary>
	/// The data that was set.
	/// </summary>
	public class CloneContainerArgs<T> : EventArgs
	{
		public CloneContainerArgs(T data) { this.Data = data; }

		public T Data { get; }
	}

	/// <summary>
	/// An operation on a piece of data that can be cancelled.
	/// </summary>
	public abstract class CancellableOperation<T>
	{
		protected CancellableOperation(CancellationToken token)
		{
			this.Token = token;
		}

		protected CancellableOperation(CancellationToken token, T data)
			: this(token)
		{
			this.Data.Value = data;
		}

		/// <summary>
		/// Cancels the operation.
		/// </summary>
		public CancellationToken Token { get; }

		/// <summary>
		/// The data the operation works on.
		/// </summary>
		public CloneContainer<T> Data { get; } = new CloneContainer<T>();

		/// <summary>
		/// Raised when the operation sees that it was cancelled.
		/// </summary>
		public event EventHandler<CancellableOperationArgs<T>> CancellationRequested;

		protected virtual void OnCancellationRequested(CancellableOperationArgs<T> args)
		{
			this.CancellationRequested?.Invoke(this, args);
		}

		/// <summary>
		/// Throws when the operation was cancelled.
		/// </summary>
		public void ThrowIfCancellationRequested()
		{
			this.Token.ThrowIfCancellationRequested();
		}

		protected static void ThrowIfNull(object value, string name)
		{
			if (value == null)
				throw new ArgumentNullException(name);
		}
	}

	/// <summary>
	/// The operation an event is about.
	/// </summary>
	public class CancellableOperationArgs<T> : EventArgs
	{
		public CancellableOperationArgs(CancellableOperation<T> operation) { this.Operation = operation; }

		public CancellableOperation<T> Operation { get; }

		/// <summary>
		/// The data of the operation.
		/// </summary>
		public T Data => this.Operation.Data.Value;
	}

	/// <summary>
	/// An operation that processes its data in the background.
	/// </summary>
	public abstract class AsyncProcessingOperation<T> : CancellableOperation<T>
	{
		protected AsyncProcessingOperation(CancellationToken token, T data)
			: base(token, data)
		{
		}

		/// <summary>
		/// The background processing.
		/// </summary>
		public Task Task { get; protected set; }

		public event EventHandler<AsyncProcessingOperationArgs<T>> ProcessingStarted;

		public event EventHandler<AsyncProcessingOperationArgs<T>> ProcessingCompleted;

		public event EventHandler<FailedArgs<AsyncProcessingOperationArgs<T>>> ProcessingFailed;

		public virtual void OnProcessingStarted(AsyncProcessingOperationArgs<T> args)
		{
			this.ProcessingStarted?.Invoke(this, args);
		}

		public virtual void OnProcessingCompleted(AsyncProcessingOperationArgs<T> args)
		{
			this.ProcessingCompleted?.Invoke(this, args);
		}

		public virtual void OnProcessingFailed(AsyncProcessingOperationArgs<T> args, Exception exception)
		{
			this.ProcessingFailed?.Invoke(this, new FailedArgs<AsyncProcessingOperationArgs<T>>(args, exception));
		}
	}

	/// <summary>
	/// The background operation an event is about.
	/// </summary>
	public class AsyncProcessingOperationArgs<T> : CancellableOperationArgs<T>
	{
		public AsyncProcessingOperationArgs(AsyncProcessingOperation<T> operation) : base(operation) { }
	}

	/// <summary>
	/// What failed, and why.
	/// </summary>
	public class FailedArgs<TArgs> : EventArgs
	{
		public FailedArgs(TArgs args, Exception exception)
		{
			this.Args = args;
			this.Exception = exception;
		}

		public TArgs Args { get; }

		public Exception Exception { get; }
	}
}
