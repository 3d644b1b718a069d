/*
 * Runs the personal server as a console process: it starts a Manager, returns exit code 1 if
 * starting throws, and otherwise blocks until SIGINT or SIGTERM arrives, then stops the manager
 * and returns 0.
 */
using System;
using Microsoft.Extensions.Logging;
using Mono.Unix;
using Mono.Unix.Native;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Personal
{
    public static class Program
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(Program));

        /// <summary>
        /// Starts the servers, and stops them on Ctrl+C or SIGTERM.
        /// </summary>
        public static int Main()
        {
            // The shared logger factory is disposed at process exit, after Main has logged its
            // last line.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => AppLogger.LoggerFactory.Dispose();
            var manager = new Manager();
            try
            {
                manager.Start();
                Logger.LogInformation("Server started");
            }
            catch (Exception ex)
            {
                Logger.LogCritical(ex, "Server start failed");
                return 1;
            }

            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            manager.Stop();
            Logger.LogInformation("Server stopped");
            return 0;
        }
    }
}
