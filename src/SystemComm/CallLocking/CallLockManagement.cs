/*
 * Gives each device a machine-wide call lock backed by a named system semaphore with a count of
 * one. TryAcquireCallLock opens or creates the semaphore named after the device path and waits up
 * to 10 ms. Only when the wait succeeds is the semaphore stored under the device id.
 * ReleaseCallLock releases, closes and forgets it. One object lock serializes both methods within
 * the process, and Dispose releases every lock still held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace talrivan.SystemComm.CallLocking
{
    public class CallLockManagement : ICallLockManagement, IDisposable
    {
        /// <summary>
        /// Holds only the semaphores this process currently owns, keyed by device id.
        /// </summary>
        readonly Dictionary<string, Semaphore> deviceSemaphores = new Dictionary<string, Semaphore>();
        readonly object threadLockObject = new object();

        public void Dispose()
        {
            ReleaseAllTakenSemaphores();
        }

        private void ReleaseAllTakenSemaphores()
        {
            // The keys are copied to a list first because ReleaseCallLock removes entries while
            // they are being visited.
            deviceSemaphores.Select(i => i.Key).ToList().ForEach(deviceId =>
            {
                ReleaseCallLock(deviceId);
            });
        }

        static string GenerateDeviceSemaphoreName(string devicePath)
        {
            // Every character that is invalid in a file name becomes an underscore; for example,
            // "a\b:c" becomes "a_b_c". The Global\ prefix makes the name visible across sessions.
            var s = devicePath;
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                s = s.Replace(c, '_');
            }
            s = @"Global\" + s;

            return s;
        }

        Semaphore CreateSemaphore(string devicePath)
        {
            var semName = GenerateDeviceSemaphoreName(devicePath);
            Semaphore semaphore;
            bool created;

            // Attempt to open the named semaphore.
            // May raise a Security Exception (though that's unlikely in this case)
            semaphore = new Semaphore(1, 1, semName, out created);
            // If the named system semaphore was created, its count is
            // set to the initial value (1 in this case, meaning
            // available in a semaphore)
            if (!created)
            {
                // Named semaphore wasn't created because it already exists.
                try
                {
                    // The handle from the constructor is disposed and replaced by OpenExisting. If
                    // the semaphore can no longer be opened, a general Exception is thrown to the
                    // caller.
                    semaphore.Dispose();
                    semaphore = Semaphore.OpenExisting(semName);
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    throw new Exception($"Semaphore {semName} couldn't be created, and an existing one couldn't be found.");
                }
            }

            return semaphore;
        }

        public bool TryAcquireCallLock(string deviceId, string devicePath)
        {
            lock (threadLockObject)
            {
                Semaphore semaphore = null;

                if (deviceSemaphores.ContainsKey(deviceId))
                {
                    semaphore = deviceSemaphores[deviceId];
                }
                else
                {
                    semaphore = CreateSemaphore(devicePath);
                }

                bool result;
                try
                {
                    // The 10 ms timeout keeps the input task from blocking on a busy device. Any
                    // exception from the wait counts as not acquired.
                    result = semaphore.WaitOne(10);
                }
                catch (Exception)
                {
                    result = false;
                }

                // A failed wait disposes a newly opened handle that was never stored, so only
                // owned semaphores stay in the table.
                if (result)
                {
                    deviceSemaphores.Add(deviceId, semaphore);
                }
                else if (!deviceSemaphores.ContainsKey(deviceId))
                {
                    semaphore.Dispose();
                }

                return result;
            }
        }

        public void ReleaseCallLock(string deviceId)
        {
            lock (threadLockObject)
            {
                Semaphore semaphore = null;
                if (deviceSemaphores.ContainsKey(deviceId))
                {
                    semaphore = deviceSemaphores[deviceId];
                }
                if (semaphore == null)
                {
                    // An unknown id returns with no effect, so detach and Dispose can call this
                    // for any device.
                    return; // Deliberately not throwing errors
                }

                try
                {
                    // Exceptions from Release, Close or Dispose are swallowed, and the entry is
                    // removed regardless.
                    semaphore.Release();
                    semaphore.Close();
                    semaphore.Dispose();
                }
                catch (Exception)
                {

                }

                deviceSemaphores.Remove(deviceId);
            }
        }
    }
}
