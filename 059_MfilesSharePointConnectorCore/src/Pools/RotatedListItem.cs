using System;

namespace Mfiles.SharePoint.Connector.Core.Pools
{
    /// <summary>
    /// Wraps one pooled item with an expiry time and an in-use flag. Every state change goes
    /// through the same lock, so detach, attach, expiry checks and disposal never interleave.
    /// </summary>
    public class RotatedListItem<TItem> : IDisposable
        where TItem : class
    {
        private readonly object sync = new object();
        private DateTime expirationTimestamp;
        
        private bool isDisposed;

        public TItem Item { get; private set; }

        public bool IsValid { get; set; } = true;
        public bool MarkToDispose { get; set; }
        public bool IsDetached { get; private set; }

        public RotatedListItem(TItem item, TimeSpan maxListItemAge)
        {
            this.Item = item;

            // TimeSpan.MinValue means no age limit; DateTime.MinValue then marks the item as never
            // expiring. For example, an age of 30 minutes created at 10:00 UTC expires after 10:30
            // UTC.
            this.expirationTimestamp = maxListItemAge != TimeSpan.MinValue 
                ? DateTime.UtcNow.Add(maxListItemAge) 
                : DateTime.MinValue;
        }

        public void Dispose()
        {
            CyviRel.Logging.MfLog.Debug("Disposed");

            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (sync)
            {
                // A second Dispose call returns here, so the item is disposed at most once.
                if (isDisposed)
                    return;

                // The item is disposed only on an explicit Dispose call, never from a finalizer,
                // and only if it implements IDisposable.
                if (disposing)
                    (Item as IDisposable)?.Dispose();
                
                Item = null;
                
                isDisposed = true;
            }
        }

        /// <summary>
        /// Client context has expired.
        /// </summary>
        public bool HasExpired()
        {
            lock (sync)
            {
                // Once disposed, the item is null and its state is meaningless, so every check
                // after that throws.
                if (isDisposed)
                    throw new ObjectDisposedException(GetType().FullName);

                // Time not set | in use -> item has not expired
                if (expirationTimestamp == DateTime.MinValue || IsDetached)
                    return false;
                
                return expirationTimestamp < DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Marks the item as attached, i.e. returned to the list and not in use.
        /// </summary>
        /// <exception cref="System.ApplicationException">
        /// There was an issue with the reference count and try again. Please restart the vault. If the problem
        /// continues, contact M-Files support.
        /// </exception>
        public void MarkAsAttached()
        {
            lock (sync)
            {
                if (isDisposed)
                    throw new ObjectDisposedException(GetType().FullName);
                    
                // Attaching an item that is already attached means the use count is off, so it
                // throws rather than silently hiding the mismatch.
                if (!IsDetached)
                    throw new ApplicationException(
                        "There was an issue with the reference count and try again. Please restart the vault. If the problem continues, contact M-Files support.");
                
                this.IsDetached = false;
            }
        }

        /// <summary>
        /// Marks the item as detached, i.e. in use.
        /// </summary>
        /// <exception cref="System.ApplicationException">
        /// There was an issue with the reference count and try again. Please restart the vault. If the problem
        /// continues, contact M-Files support.
        /// </exception>
        public void MarkAsDetached()
        {
            lock (sync)
            {
                if (isDisposed)
                    throw new ObjectDisposedException(GetType().FullName);
                
                // Detaching an item twice would hand the same item to two users, so the second
                // attempt throws.
                if (IsDetached)
                    throw new ApplicationException(
                        "There was an issue with the reference count and try again. Please restart the vault. If the problem continues, contact M-Files support.");
                
                this.IsDetached = true;
            }
        }
    }
}
