using System;
using System.Threading;

namespace Usuals
{
    /// <summary>
    /// Runs an action inside a ReaderWriterLockSlim and leaves the lock in a finally, so an
    /// action that throws never leaves the lock held.
    /// </summary>
    internal static class ReaderWriterLockSlimExtensions
    {
        public static void ExecuteWithReadLock(this ReaderWriterLockSlim _lock, Action _action)
        {
            _lock.EnterReadLock();
            try
            {
                _action();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public static void ExecuteWithWriteLock(this ReaderWriterLockSlim _lock, Action _action)
        {
            _lock.EnterWriteLock();
            try
            {
                _action();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }
    }
}
