/*
 * Wraps System.Threading.ReaderWriterLock under a name, turning acquire timeouts into
 * LockingException messages that carry the lock name and the caller's reason. Each acquire must be
 * paired with the matching release on the same thread.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common
{
    /// <summary>
    /// A named reader/writer lock; a lock not acquired within the timeout throws a
    /// LockingException naming the lock and the reason it was wanted.
    /// </summary>
    public class ReaderWriterLock
    {
        private readonly System.Threading.ReaderWriterLock _lock = new System.Threading.ReaderWriterLock();
        private readonly string _name;

        public ReaderWriterLock(string name)
        {
            _name = name;
        }

        public void AcquireReaderLock(int millisecondsTimeout, string reason)
        {
            try
            {
                // The framework lock signals a timeout with ApplicationException; only a message
                // survives, not the original exception. A timeout of -1 waits without limit.
                _lock.AcquireReaderLock(millisecondsTimeout);
            }
            catch (ApplicationException)
            {
                throw new LockingException("Timeout acquiring reader lock " + _name + " for: " + reason);
            }
        }

        public void AcquireWriterLock(int millisecondsTimeout, string reason)
        {
            try
            {
                _lock.AcquireWriterLock(millisecondsTimeout);
            }
            catch (ApplicationException)
            {
                throw new LockingException("Timeout acquiring writer lock " + _name + " for: " + reason);
            }
        }

        public void ReleaseReaderLock()
        {
            // Releasing a lock this thread does not hold throws the framework's
            // ApplicationException unchanged, not a LockingException.
            _lock.ReleaseReaderLock();
        }

        public void ReleaseWriterLock()
        {
            _lock.ReleaseWriterLock();
        }
    }
}
