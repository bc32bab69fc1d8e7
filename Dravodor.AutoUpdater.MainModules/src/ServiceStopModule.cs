/*
 * Stops and starts a Windows service by name as two separate update steps that can share a
 * deployment lock. ServiceStopModule can take a lock named Global\ followed by the service name,
 * stops the service and, on success, stores the lock in the host context under "DeploymentMutex";
 * ServiceStartModule later starts the service and releases and removes that lock, so both steps
 * need the same property context. A stop that does not finish within 300 seconds falls back to
 * killing the service's process, found through WMI.
 */
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.Model;
using Polly;
using Polly.Retry;
using System;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;

namespace Dravodor.AutoUpdater.MainModules
{
    /// <summary>
    /// DeploymentGuard makes the stop step take the deployment lock before stopping.
    /// </summary>
    public class ServiceStopDTO : ServiceStartStopDTO
    {
        public bool DeploymentGuard { get; set; }
    }

    public class ServiceStartStopDTO
    {
        public string ServiceName { get; set; }
    }

    public class ServiceStartModule : ModuleAbstract, IAutoUpdaterModule
    {
        /// <summary>
        /// Invalid parameters throw from ValidateParameters instead of returning false. After Start
        /// it waits up to 300 seconds for Running; a timeout, a service that cannot be found or
        /// started, or another error is logged with the current status and gives false.
        /// </summary>
        public override bool Execute(string jsonParams, string propertyContext = null)
        {

            var parameters = DeserializeParameters<ServiceStartStopDTO>(jsonParams);
            ValidateParameters(parameters);
            using var serviceController = new ServiceController { ServiceName = parameters.ServiceName };
            try
            {
                serviceController.Start();
                serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(300));
                LogInfo(string.Format("Service status is {0}", serviceController.Status));

                // The lock is released only once the service is running; it is absent when the
                // stop step ran without DeploymentGuard, and then nothing is released.
                var deploymentMutex = (Model.DeploymentMutex)Host.GetContextProperty(propertyContext, "DeploymentMutex");

                if (deploymentMutex is not null)
                {
                    deploymentMutex.ReleaseDeployment((error) => LogError(error), (info) => LogInfo(info));
                    Host.RemoveContextProperty(propertyContext, "DeploymentMutex");
                }

                return true;
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                LogError(string.Format("Service start timeout. Status us {0}", serviceController.Status));
                return false;
            }
            catch (InvalidOperationException ex)
            {
                LogError(string.Format("{0}:{1}", ex.GetType().Name, ex.Message));
                LogInfo(string.Format("Service status is {0}", serviceController.Status));
                return false;
            }
            catch (Exception ex)
            {
                LogError(string.Format("{0}:{1}", ex.GetType().Name, ex.Message));
                LogInfo(string.Format("Service status is {0}", serviceController.Status));
                return false;
            }
        }

        private void ValidateParameters(ServiceStartStopDTO parameters)
        {
            if (parameters == null || string.IsNullOrWhiteSpace(parameters.ServiceName))
            {
                throw new ValidateParameterException("Błędne parametry");
            }
        }
    }

    public class ServiceStopModule : ModuleAbstract, IAutoUpdaterModule
    {
        /// <summary>
        /// On success the lock is handed to the host context for ServiceStartModule; on failure the
        /// finally block releases it, because response is still false. Validation runs before the
        /// lock, so bad parameters throw without locking.
        /// </summary>
        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            bool response = false;
            var parameters = DeserializeParameters<ServiceStopDTO>(jsonParams);
            ValidateParameters(parameters);
            DeploymentMutex deploymentMutex = null;
            var mutexName = $"Global\\{parameters.ServiceName}";
            
            try
            {
                if (parameters.DeploymentGuard)
                {
                    deploymentMutex = DeploymentMutex.LockDeployment(mutexName, (error) => LogError(error), (info) => LogInfo(info));
                }

                response = ExecuteInner(parameters);
                if(response && deploymentMutex is not null)
                {
                    Host.SetContextProperty(propertyContext, "DeploymentMutex", deploymentMutex);
                }

                return response;
            }
            finally
            {
                if(response == false && deploymentMutex is not null)
                {
                    deploymentMutex.ReleaseDeployment((error) => LogError(error), (info) => LogInfo(info));
                }
            }

        }

        /// <summary>
        /// Calls Stop only for a running service; another state, such as StopPending, is just
        /// waited on for up to 300 seconds. Other controller errors, for example an unknown service
        /// name, are logged and give false.
        /// </summary>
        public bool ExecuteInner(ServiceStopDTO parameters)
        {
            using var serviceController = new ServiceController { ServiceName = parameters.ServiceName };
            try
            {
                if (serviceController.Status == ServiceControllerStatus.Running)
                {
                    serviceController.Stop();
                }
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(300));

                LogInfo(string.Format("Service status is {0}", serviceController.Status));
                return true;
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                // After a timeout, a service still not stopped is killed by process, and the kill
                // result becomes the result of the stop.
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    LogWarning("Service is NOT STOPPED. Trying to kill it");
                    return KillProcessByServiceName(parameters.ServiceName);
                }
                return false;
            }
            catch (InvalidOperationException ex)
            {
                LogError(string.Format("{0}:{1}", ex.GetType().Name, ex.Message));
                LogInfo(string.Format("Service status is {0}", serviceController.Status));
                return false;
            }
            catch (Exception ex)
            {
                LogError(string.Format("{0}:{1}", ex.GetType().Name, ex.Message));
                LogInfo(string.Format("Service status is {0}", serviceController.Status));
                return false;
            }
        }

        


        /// <summary>
        /// Looks up the service's process ID with a WMI query and kills that process, waiting
        /// without limit for it to exit. The name is escaped for the WQL string literal: each
        /// backslash is doubled and each quote gets a backslash. Exactly one matching service is
        /// required. A process ID of 0 means no process is running for it and counts as success.
        /// Any exception, such as Process.GetProcessById throwing for a process that has already
        /// exited, is logged and gives false.
        /// </summary>
        private bool KillProcessByServiceName(string serviceName)
        {
            try
            {
                string escapedServiceName = serviceName.Replace("\\", "\\\\").Replace("'", "\\'");
                using ManagementObjectSearcher wmiSearch = new ManagementObjectSearcher(
                String.Format("SELECT PROCESSID FROM WIN32_SERVICE WHERE NAME = '{0}'", escapedServiceName));

                using ManagementObjectCollection objCollection = wmiSearch.Get();
                if (objCollection.Count != 1)
                {
                    LogError("Could not find the requested service by its name ");
                    return false;
                }
                int pid = 0;
                foreach (var service in objCollection)
                {
                    // WMI returns ProcessId as an unsigned integer, so it is unboxed as uint
                    // before conversion to int.
                    pid = (int)(uint)service["PROCESSID"];
                }

                if (pid == 0)
                {
                    LogError("Could not find PID of the service. Is it stopped already?");

                    return true;
                }

                using var process = Process.GetProcessById(pid);
                if (process == null)
                {
                    LogError("Could not find PID of the service. Is this stopped already?");
                    return true;
                }

                process.Kill();
                process.WaitForExit();

                return true;
            }
            catch (Exception ex)
            {
                LogError(string.Format("Error during killing service: {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Unlike the start module, logs the problem before throwing.
        /// </summary>
        private void ValidateParameters(ServiceStartStopDTO parameters)
        {
            if (parameters == null || string.IsNullOrWhiteSpace(parameters.ServiceName))
            {
                LogError("Niepoprawne parametry");
                throw new ValidateParameterException("Błędne parametry");
            }
        }
    }
}
