using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting.Lifetime;
using System.Security.Permissions;

namespace CyviRel.Extensibility.Framework.Common
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("Use implementation that is based on 'CyviRel.Extensibility.Framework.Common.RemoteRef' instead.", error: true)]
	public static class RemoteHandle
    {
		public static RemoteHandle<TType> Wrap<TType>(TType reference)
			where TType : class
		{
			return new RemoteHandle<TType>(reference);
		}
		public static RemoteHandle<TType> Null<TType>()
			where TType : class
		{
			return RemoteHandle<TType>.Null;
		}
	}

	/// <summary>
	/// Holds a strong reference to Value and sponsors its remoting lease until it is disposed.
	/// </summary>
	public class RemoteHandle<TType>
		: MarshalByRefObject, IDisposable
		where TType : class
	{
		private RemoteRef<TType> remoteRef;
		public TType Value { get; }

		public RemoteHandle(TType reference)
		{
			if (reference == null)
			{
				throw new ArgumentNullException(nameof(reference));
			}
			Value = reference;
			remoteRef = RemoteRef.Wrap(reference);
		}

		private RemoteHandle()
		{
		}

		/// <summary>
		/// Shared empty handle with no remote reference, so disposing it does nothing.
		/// </summary>
		public static RemoteHandle<TType> Null { get; } = new RemoteHandle<TType>();

		~RemoteHandle()
        {
			Dispose(false);
        }

		public void Dispose()
        {
			Dispose(true);
			GC.SuppressFinalize(this);
        }

		/// <summary>
		/// Value is disposed only on an explicit Dispose, because during finalization it may
		/// already have been collected. Releasing the lease is still done in both cases.
		/// </summary>
		protected virtual void Dispose(bool isDisposing)
        {
			try
			{
				if (isDisposing)
				{
					(Value as IDisposable)?.Dispose();
				}
                remoteRef?.Release();
            }
			catch (RemotingException)
			{
			}
        }
    }

	/// <summary>
	/// Factory for creating <see cref="RemoteRef{T}"/> instances.
	/// </summary>
	internal static class RemoteRef
    {
		public static RemoteRef<TType> Wrap<TType>(this TType reference)
			where TType : class
		{
			return new RemoteRef<TType>(reference);
		}
    }

	/// <summary>
	/// Holds a reference to an object and keeps the remoting lease of the object alive
	/// for as long as this holder is alive.
	/// </summary>
	public class RemoteRef<T> where T : class
    {
		private T rawTarget;
		private readonly object refSponsorLock = new object();
		private Sponsor RefSponsor { get; }

		/// <summary>
		/// Explicitly set the RemoteRef's value and add sponsor in an atomic way.
		/// </summary>
		/// <param name="refObject">The object to set as value.</param>
		public RemoteRef(T refObject) : this()
		{
			Attach(refObject);
		}

		/// <summary>
		/// Creates an empty reference.
		/// </summary>
		public RemoteRef()
		{
			// The sponsor holds this holder only weakly, so a remote lease cannot keep the holder
			// alive. Once the holder is collected, the next renewal ends the sponsorship.
			RefSponsor = new Sponsor(new WeakReference(this));
		}

		/// <summary>
		/// The wrapped object.
		/// </summary>
		public T Target
		{
			get => rawTarget;
			set => Attach(value);
		}

		/// <summary>
		/// Assign new object to this reference and remove the old sponsorship (if any, and add new).
		/// </summary>
		/// <param name="refObject">The object to be affected.</param>
		public void Attach(T refObject)
		{
			// Wrapping the holder itself is refused; that would keep the holder alive through its
			// own lease.
			if ((object)refObject == this)
            {
				throw new ArgumentException();
            }
			lock (this.refSponsorLock)
			{
				// Non-remotable targets are passed as null, so any previous lease is dropped and
				// no new one is registered.
				RefSponsor.SetOwner(refObject as MarshalByRefObject);
				rawTarget = refObject;
			}
		}

		/// <summary>
		/// Clears the wrapped object and stops sponsoring its lease.
		/// </summary>
		public void Release()
		{
			lock (this.refSponsorLock)
			{
				this.rawTarget = null;
				this.RefSponsor.SetOwner(null);
			}
		}

		/// <summary>
		/// Stub for sponsoring the object.
		/// </summary>
		private class Sponsor : MarshalByRefObject, ISponsor
        {
			public Sponsor(WeakReference owner)
			{
				Owner = owner;
			}

			/// <summary>
			/// Point to the reference holding the object. Weakly referenced to make this non-transitive.
			/// This enables seek-to-destruct of both the sponsor, and the holder, even while the object
			/// is maintained remotely.
			/// </summary>
			private WeakReference Owner { get; }

			/// <summary>
			/// The lease.
			/// </summary>
			private ILease Lease { get; set; }

			/// <summary>
			/// Target object of the sponsor. Unregisters itself from lease when the object has been changed.
			/// </summary>
			/// <param name="obj">The object to be sponsored. It can be null when releasing or finalizing the Reference.</param>
			public void SetOwner(MarshalByRefObject obj)
			{
				lock (this.leaseLock)
				{
					if (this.Lease != null)
					{
						this.Lease.Unregister(this);
					}
					if (obj != null)
					{
						// An object that is not remote, or has no lease, yields null and is not
						// sponsored.
						this.Lease = RemotingServices.GetLifetimeService(obj) as ILease;
					}
					else
					{
						this.Lease = null;
					}
					if (this.Lease != null)
					{
						this.Lease.Register(this);
					}
				}
			}

			/// <summary>
			/// The reason this object is marshaled by reference is so that the Registration with the lease can be created right away,
			/// at the moment Lease is attached to the target object remotely.
			/// A normal object registered as sponsor would exist remotely without making the renewal happen.
			/// </summary>
			/// <returns>Remote lease object.</returns>
			public override object InitializeLifetimeService()
			{
				var lease = (ILease) base.InitializeLifetimeService();
				// Registers the sponsor on its own lease so the sponsor is renewed as long as it
				// is remoted.
				lease.Register(this);
				return lease;
			}
			private readonly object leaseLock = new object();

			/// <summary>
			/// Renewal if object is still alive.
			/// </summary>
			/// <param name="lease">Lease to be renewed.</param>
			/// <returns>Time to renew.</returns>
			public TimeSpan Renewal(ILease lease)
			{
				// When the holder has been collected, the sponsorship is removed and zero is
				// returned, so the lease is not extended.
				if (!this.Owner.IsAlive)
				{
					this.SetOwner(null);
					return TimeSpan.Zero;
				}

				// Each renewal adds the lease's full initial lease time.
				return lease.InitialLeaseTime;
			}
		}
	}

	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("Use implementation that is based on 'CyviRel.Extensibility.Framework.Common.RemoteRef' instead.", error: true)]
	public class Sponsor
        : ISponsor, IDisposable
    {
		public List<ILease> Leases { get; } = new List<ILease>();
		private object LeasesLock { get; } = new object();

		~Sponsor()
		{
			this.Dispose(false);
		}

		public void Register(MarshalByRefObject reference)
		{
			if (reference == null) return;

			ILease lease = (ILease)RemotingServices.GetLifetimeService(reference);
			if (lease == null) return;

			lease.Register(this);
            lock (this.LeasesLock)
			{
				this.Leases.Add(lease);
			}
		}

		public void Unregister(MarshalByRefObject reference)
		{
			if (reference == null) return;

			ILease lease = (ILease)RemotingServices.GetLifetimeService(reference);
			try
            {
				lease.Unregister(this);
			}
			catch (AppDomainUnloadedException unloaded)
            {
				Debug.WriteLine("Appdomain is already destroyed. Nothing to unregister.");
			}
			catch (RemotingException disconnected)
			{
				Debug.WriteLine("Remoting object already destroyed. Nothing to unregister.");
			}
			lock (this.LeasesLock)
			{
				Leases.Remove(lease);
			}
		}

		public TimeSpan Renewal(ILease lease)
		{
			return lease.InitialLeaseTime;
		}

		protected virtual void Dispose(bool isDisposing)
		{
			lock (this.LeasesLock)
			{
				foreach (var lease in this.Leases)
				{
					try
					{
						lease.Unregister(this);
					}
					catch (AppDomainUnloadedException unloaded)
                    {
						Debug.WriteLine("Appdomain is already destroyed. Nothing to unregister.");
					}
					catch (RemotingException disconnected)
					{
						Debug.WriteLine("Remoting object already destroyed. Nothing to unregister.");
					}
				}
				this.Leases.Clear();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
