/*
 * Brings up the index builder and publishes the search service over .NET Remoting, taking both
 * from the Spring context. RunIndexMaintenance runs an optimize pass only during the early-morning
 * window, then starts the builder; any failure is logged and rethrown wrapped in an
 * ApplicationException.
 */
using System;
using Microsoft.Extensions.Logging;
using Spring.Context.Support;
using PELDEBEX.Utils.Common;

namespace IndexMaintenance
{
    internal class IndexMaintenanceJob
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(IndexMaintenanceJob));

        public void RunIndexMaintenance()
        {
            try
            {
                var context = ContextRegistry.GetContext();
                var indexBuilder = context.GetObject<PELDEBEX.ServerCluster.Index.IndexBuilder>();
                // Both bounds are inclusive and compare whole hours of local time, so optimizing
                // happens for starts from 02:00 up to 04:59.
                if (DateTime.Now.Hour >= 2 && DateTime.Now.Hour <= 4)
                {
                    indexBuilder.Optimize();
                }
                indexBuilder.Start();
                System.Runtime.Remoting.RemotingServices.Marshal(context.GetObject<PELDEBEX.ServerCluster.Index.SearchService>(), "OutlookMailQueryService", typeof(PELDEBEX.ServerCluster.Search.ISearchService));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "启动EmailIndexServer失败");
                throw new ApplicationException("启动EmailIndexServer失败", ex);
            }
        }

        public void Stop()
        {
        }
    }
}
