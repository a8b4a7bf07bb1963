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
        /// <param name="token">The token of this request</param>
        void AcquireVeldazoLock(string token);
        /// <summary>
        /// Release a currently held lock.
        /// </summary>
        /// <param name="token">The token of the lock</param>
        void ReleaseVeldazoLock(string token);
        /// <summary>
        /// Action for return event when VELDAZO lock acquired.
        /// </summary>
        Action<string> OnLockAcquired { get; set; }
    }
}
