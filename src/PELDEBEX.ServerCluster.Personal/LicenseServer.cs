/*
 * Records machine identity data, loads the license file, publishes its user limit and then starts
 * a license monitor. Start runs these steps in order. The two machine-info writes only log their
 * errors and let startup continue, while a failure to load the license or start the monitor is
 * logged and rethrown, which ends startup. Constants.UserUpperLimit is a shared static that is set
 * here only after the license loads.
 */
using System;
using Microsoft.Extensions.Logging;
using Spring.Context.Support;
using PELDEBEX.ServerCluster.License;
using PELDEBEX.ServerCluster.Server;
using PELDEBEX.Utils.Common;
using Constants = PELDEBEX.ServerCluster.Server.Constants;

namespace PELDEBEX.ServerCluster.Personal
{
    public class LicenseServer
    {
        private readonly ILogger _logger;
        public void Start()
        {
            _logger.LogDebug("Adding machine_info");
            try
            {
                //NOTE: 保存主板的序列号开通帐号以后变动的情况
                new MachineInfoDao("_Machine_Info_").Add(new MachineInfo().GetMachineStringFull());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Adding machine_info");
            }
            _logger.LogDebug("Adding machine_info - done");
            _logger.LogDebug("Adding mac_address"); try
            {
                //NOTE: 保存机器MAC地址信息
                new MacAddressDao("_Machine_Info_").Add(new MachineInfo().GetMacAddress());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Adding mac_address");
            }
            _logger.LogDebug("Adding mac_address - done");

            // Declared outside the try so that Monitor can use it; the catch rethrows, so the
            // variable is always assigned when execution reaches Monitor.
            ILicenseFile clientLicense;
            try
            {
                clientLicense = new LicenseFile();
                clientLicense.LoadLicense(MachineInfo.LicenseFileFile);
                // The license's user limit overwrites the shared static, and the value is logged
                // so it can be checked against the license file.
                Constants.UserUpperLimit = clientLicense.LicenseFileItem.UserUpperLimit;
                _logger.LogInformation("UserUpperLimit: {UserUpperLimit}", Constants.UserUpperLimit);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "载入证书失败");
                throw;
            }

            //NOTE: 使得显示许可证信息
            try
            {
                Monitor(clientLicense);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "刷新许可证信息");
                throw;
            }
        }

        /// <summary>
        /// Fetches the client license manager from the Spring context and passes it, with the
        /// loaded license, to Monitor.InstanceOf; the resulting monitor is started at once.
        /// </summary>
        private void Monitor(ILicenseFile licenseFile)
        { 
            var manager = ContextRegistry.GetContext()
                                      .GetObject<IClientLicenseManager>();
            var monitor = License.Monitor.InstanceOf(licenseFile, manager);
            monitor.StartMonitor();
            _logger.LogInformation("LicenseServer started");
        }

        public void Stop()
        {
            _logger.LogInformation("LicenseServer stopped");
        }

        public LicenseServer()
        {
            _logger = AppLogger.CreateLogger(typeof(LicenseServer));
        }
    }
}
