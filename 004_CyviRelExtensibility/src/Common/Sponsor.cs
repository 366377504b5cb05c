using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting;

namespace CyviRel.Extensibility.Common
{
    /// <summary>
    /// Class Sponsor which act as ISponsor object for leased MarshalByRefObject.
    /// </summary>
    [Serializable]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("Deprecated, use 'CyviRel.Extensibility.Framework.Common.Sponsor' instead.", true)]
    public class Sponsor: ISponsor, IDisposable
    {
        /// <summary>
        /// Leases.
        /// </summary>
        public List<ILease> Leases { get; } = new List<ILease>();
        
        /// <summary>
        /// Leases lock.
        /// </summary>
        private object LeasesLock { get; } = new object();

        /// <summary>
        /// The destructor.
        /// </summary>
        ~Sponsor()
        {
            // The finalizer still walks Leases to unregister them. The lock and list are managed
            // objects that are still reachable from this instance.
            Dispose(false);
        }
        
        /// <summary>
        /// Registers the specified object specified in <paramref name="reference"/>.
        /// </summary>
        /// <param name="reference">The object which is to be kept alive.</param>
        public void Register(MarshalByRefObject reference)
        {
            if (null == reference)
            {
                return;
            }
            // Objects that have no lease are skipped and are not tracked.
            var lease = (ILease)RemotingServices.GetLifetimeService(reference);

            if (null == lease)
                return;

            // Register this Sponsor object as a sponsor in the specified lease.
            lease.Register(this);

            // Hold the Lease in cache
            lock (LeasesLock)
            {
                // Registering the same object twice adds its lease twice, and each Unregister
                // removes only one entry.
                Leases.Add(lease);
            }
        }

        /// <summary>
        /// Unregisters the specified object specified in <paramref name="reference"/>.
        /// </summary>
        /// <param name="reference">The object which is no longer to be kept alive.</param>
        public void Unregister(MarshalByRefObject reference)
        {
            if (null == reference)
            {
                return;
            }

            var lease = (ILease)RemotingServices.GetLifetimeService(reference);

            // Unregister throws if the lease's domain is unloaded or the remoting channel fails.
            // Those errors are swallowed so the lease is still dropped from the list.
            try
            {
                lease.Unregister(this);
            }
            catch (System.AppDomainUnloadedException)
            {
            }
            catch (RemotingException)
            {
            }

            lock (LeasesLock)
            {
                Leases.Remove(lease);
            }
        }

        /// <summary>
        /// Called when [renewal].
        /// </summary>
        /// <param name="lease">The lease which is calling for Sponsorship.</param>
        /// <returns>System.TimeSpan.</returns>
        public TimeSpan Renewal(ILease lease)
        {
            // Each renewal extends the lease by its full initial lifetime for as long as this
            // sponsor stays registered.
            return lease.InitialLeaseTime;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="isDisposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool isDisposing)
        {
            // The lock keeps Register and Unregister from changing the list while it is
            // enumerated.
            lock (LeasesLock)
            {
                foreach (var lease in Leases)
                {
                    try
                    {
                        lease.Unregister(this);
                    }
                    catch (System.AppDomainUnloadedException)
                    {
                    }
                    catch (RemotingException)
                    {
                    }
                }

                /// Even though all leases were unregistered, the lease manager 
                /// may still access the Items contained herein. 
                /// Hence, clear the list while holding the Lock.
                Leases.Clear();
            }
        }

        /// <summary>
        /// Performs the tasks associated with releasing or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // The finalizer must not run Dispose(false) again after an explicit dispose.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
