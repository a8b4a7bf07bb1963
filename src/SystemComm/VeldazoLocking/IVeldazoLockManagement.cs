using System;

namespace talrivan.SystemComm.VeldazoLocking
{
    /// <summary>
    /// Acquisition is reported through OnLockAcquired rather than a return value.
    /// </summary>
    public interface IVeldazoLockManagement
    {
        /// <summary>
        /// Acquire the lock in VELDAZO.
        /// </summary>
        /// <param name="id">The device Id</param>
        void AcquireVeldazoLock(string id);
        /// <summary>
        /// Release a currently held lock.
        /// </summary>
        /// <param name="id">The device Id</param>
        void ReleaseVeldazoLock(string id);
        /// <summary>
        /// Action for return event when VELDAZO lock acquired.
        /// </summary>
        Action<string> OnLockAcquired { get; set; }
    }
}
