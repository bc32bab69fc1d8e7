using System;
using System.Threading;

namespace Dravodor.AutoUpdater.Model
{
    /// <summary>
    /// A named system mutex held while a deployment replaces a service, so that two deployments of
    /// the same service do not overlap. Released by the thread that took it.
    /// </summary>
    public class DeploymentMutex
    {
        private static readonly TimeSpan LockTimeout = TimeSpan.FromMinutes(5);
        private readonly Mutex mutex;
        private readonly string name;

        private DeploymentMutex(Mutex mutex, string name)
        {
            this.mutex = mutex;
            this.name = name;
        }

        public static DeploymentMutex LockDeployment(string name, Action<string> onError, Action<string> onInfo)
        {
            var mutex = new Mutex(false, name);
            try
            {
                if (!mutex.WaitOne(LockTimeout))
                {
                    onError($"Deployment lock '{name}' is held by another deployment");
                    mutex.Dispose();
                    throw new TimeoutException($"Deployment lock '{name}' not taken within {LockTimeout}");
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous holder ended without releasing; the lock is now ours.
                onInfo($"Deployment lock '{name}' was abandoned and is taken over");
            }
            onInfo($"Deployment lock '{name}' taken");
            return new DeploymentMutex(mutex, name);
        }

        public void ReleaseDeployment(Action<string> onError, Action<string> onInfo)
        {
            try
            {
                mutex.ReleaseMutex();
                onInfo($"Deployment lock '{name}' released");
            }
            catch (Exception ex)
            {
                onError($"Deployment lock '{name}' not released: {ex.Message}");
            }
            finally
            {
                mutex.Dispose();
            }
        }
    }
}
