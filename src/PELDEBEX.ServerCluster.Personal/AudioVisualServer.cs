/*
 * Starts and stops the audio-message monitor from the Spring context, but only when the license
 * proxy grants the IVKioskClient feature. Start logs and swallows any error, while Stop logs and
 * rethrows.
 */
using System;
using System.Reflection;
using PELDEBEX.Utils.Common;
using PELDEBEX.ServerCluster.Session;
using Spring.Context;
using Spring.Context.Support;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Message.Delegate;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using PELDEBEX.ServerCluster.License;


namespace PELDEBEX.ServerCluster.Personal
{
    public class AudioVisualServer
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        public void Start()
        {
            try
            {
                logger.LogInformation("Starting AudioVisualServer...");
                var context = ContextRegistry.GetContext();
                var licenseProxy = (ILicenseProxy)context.GetObject("LicenseProxy");
                // Without the feature Start returns quietly, so the monitor never starts and
                // callers see no error.
                if (!licenseProxy.HasLicense(ServerFeatureType.IVKioskClient))
                {
                    logger.LogInformation("No license for IVKioskClient. Not starting.");
                    return;
                }

                logger.LogInformation("Starting AudioVisual Job...");

                ((IMonitor)context.GetObject("AudioVisual.ConfAudioMessageMonitor")).Start();

                logger.LogInformation("AudioVisual Job started.");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Cannot start AudioVisualServer.");
            }
        }

        public void Stop()
        {
            try
            {
                logger.LogInformation("Stopping AudioVisualServer...");
                var context = ContextRegistry.GetContext();
                var licenseProxy = (ILicenseProxy)context.GetObject("LicenseProxy");
                // The license is checked again at stop time instead of recording whether Start
                // actually started the monitor, so Stop follows the license state as it is now.
                if (licenseProxy.HasLicense(ServerFeatureType.IVKioskClient))
                {
                    ((IMonitor)context.GetObject("AudioVisual.ConfAudioMessageMonitor")).Stop();
                }

                logger.LogInformation("AudioVisualServer stopped.");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Cannot stop AudioVisualServer");
                // Unlike Start, a failure here reaches the caller.
                throw;
            }
        }
    }
}
