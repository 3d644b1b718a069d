/*
 * Starts and stops the scheduler object from the Spring context. Start lets errors reach the
 * caller, while Stop logs and swallows them.
 */
using System;
using Spring.Context.Support;
using PELDEBEX.Utils.Common;
using PELDEBEX.ServerCluster.Email.Capture;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using System.Reflection;

namespace PELDEBEX.ServerCluster.Personal
{
    public class EmailCaptureServer
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        public void Start()
        {
            // There is no try block, so a missing scheduler or a failing Start propagates to
            // whoever starts this server.
            var context = ContextRegistry.GetContext();
            logger.LogInformation("Starting Email Capture services................");
            ((IScheduler) context.GetObject("scheduler")).Start();
        }

        public void Stop()
        {
            try
            {
                ((IScheduler) ContextRegistry.GetContext().GetObject("scheduler")).Stop();
            }
            catch (Exception e)
            {
                logger.LogError(e, "Cannot stop scheduler.");
            }
        }
    }
}
