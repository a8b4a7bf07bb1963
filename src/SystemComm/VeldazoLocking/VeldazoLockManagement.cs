using talrivan.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace talrivan.SystemComm.VeldazoLocking
{
    /// <summary>
    /// Serializes VELDAZO lock requests through one background thread that holds a machine-wide mutex
    /// for one token at a time, in arrival order.
    /// </summary>
    public class VeldazoLockManagement : IVeldazoLockManagement
    {
        /// <summary>
        /// Concurrent queue for locking the VELDAZO channel.
        /// </summary>
        private BlockingCollection<string> veldazoLockRequests;

        /// <summary>
        /// Dictionary storing ManualResetEvents that are used to release the lock for a given token.
        /// </summary>
        private ConcurrentDictionary<string, ManualResetEvent> releaseVeldazoLockRequestsResetEvents;

        /// <summary>
        /// Called once the lock is acquired, most likely from a non-UI thread.
        /// </summary>
        public Action<string> OnLockAcquired { get; set; }

        private ILogReporter logReporter;

        public VeldazoLockManagement(ILogReporter logReporter)
        {
            this.logReporter = logReporter;

            veldazoLockRequests = new BlockingCollection<string>();
            releaseVeldazoLockRequestsResetEvents = new ConcurrentDictionary<string, ManualResetEvent>();

            Task.Factory.StartNew(() => { InternalLoop(); });
        }
                
        /// <summary>
        /// The release event is created before queuing, so a release that arrives before the lock
        /// is granted is remembered and the lock is dropped right after it is acquired.
        /// </summary>
        public void AcquireVeldazoLock(string token)
        {
            if (!releaseVeldazoLockRequestsResetEvents.ContainsKey(token))
            {
                releaseVeldazoLockRequestsResetEvents[token] = new ManualResetEvent(false);
            }

            veldazoLockRequests.Add(token);
        }

        /// <summary>
        /// Throws if the token has no pending or held lock.
        /// </summary>
        public void ReleaseVeldazoLock(string token)
        {
            releaseVeldazoLockRequestsResetEvents[token].Set();
        }

        private void InternalLoop()
        {
            try
            {
                var mutex = new Mutex(false, "Global\\Fenlario_GNProtocolSyncMutex");

                while (true)
                {
                    // Blocks until a request arrives; later tokens wait here until the current
                    // token is released.
                    var releaseToken = veldazoLockRequests.Take();

                    try
                    {
                        mutex.WaitOne();
                    }
                    catch (AbandonedMutexException) { }

                    // A callback that is unset or throws is logged, so the loop goes on and the
                    // release of this token still frees the mutex.
                    try
                    {
                        OnLockAcquired(releaseToken);
                    }
                    catch (Exception ex)
                    {
                        logReporter.Error(ex);
                    }

                    if (!releaseVeldazoLockRequestsResetEvents.ContainsKey(releaseToken))
                    {
                        releaseVeldazoLockRequestsResetEvents[releaseToken] = new ManualResetEvent(false);
                    }

                    // The mutex is held, and every queued request waits, until ReleaseVeldazoLock sets
                    // this token's event.
                    releaseVeldazoLockRequestsResetEvents[releaseToken].WaitOne();

                    releaseVeldazoLockRequestsResetEvents.TryRemove(releaseToken, out _);

                    // The mutex has thread affinity, so it must be released on this same loop
                    // thread that acquired it.
                    mutex.ReleaseMutex();
                }
            }
            catch (Exception ex)
            {
                logReporter.Error(ex);
                System.Diagnostics.Debugger.Break();
            }
        }
    }
}
