/*
 * Per-device call lock: acquiring takes the device path and returns success, while release needs
 * only the id.
 */
using System;

namespace talrivan.SystemComm.CallLocking
{
    public interface ICallLockManagement : IDisposable
    {
        bool TryAcquireCallLock(string deviceId, string devicePath);
        void ReleaseCallLock(string deviceId);
    }
}
