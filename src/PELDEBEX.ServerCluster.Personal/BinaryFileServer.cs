/*
 * Starts a ShrinkToolsManager built around the context's depotService object.
 */
using System;
using PELDEBEX.Utils.Common;
using PELDEBEX.ServerCluster.Depot;
using PELDEBEX.ServerCluster.Personal.ShrinkTools;
using Spring.Context.Support;
using Spring.Objects.Factory;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using System.Reflection;

namespace PELDEBEX.ServerCluster.Personal
{
    public class BinaryFileServer
    {
        private static readonly ILogger logger =
            AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        public void Start()
        {
            try
            {
                // This message is logged before any work runs, so it also appears when startup
                // then fails.
                logger.LogInformation("Binary file server started.");
                var context = ContextRegistry.GetContext();

                logger.LogInformation("Starting ShrinkToolsManager...");
                // The manager is not stored anywhere, so Stop has nothing to stop.
                new ShrinkToolsManager((IDepotService) context.GetObject("depotService")).Start();
                logger.LogInformation("ShrinkToolsManager started.");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Starting ShrinkToolsManager failed.");
                // The error is logged, then rethrown with the original as inner exception, so the
                // host sees why startup failed.
                throw new ApplicationException("Starting ShrinkToolsManager failed.", e);
            }
        }

        public void Stop()
        {
        }
    }
}
