/*
 * Starts and stops five mail-related monitors, each looked up by name in the Spring application
 * context and driven through IMonitor. Start starts them in a fixed order and, after logging,
 * turns any failure into an ApplicationException, so a monitor that throws leaves the ones after
 * it unstarted while the earlier ones keep running. Stop walks the same list and only logs
 * failures, so it does not throw.
 */
using System;
using Microsoft.Extensions.Logging;
using Spring.Context.Support;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Personal
{
    public class EmailGatewayServer
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(EmailGatewayServer));


        public void Start()
        {
            try
            {
                var context = ContextRegistry.GetContext();
                Logger.LogInformation("Starting EmailGatewayServer...");
                // GetObject resolves each name from the shared Spring context; a name that is
                // missing or has the wrong type throws and falls into the catch below.
                context.GetObject<IMonitor>("POP3SourceMgr").Start();
                context.GetObject<IMonitor>("SMTPSourceMgr").Start();
                context.GetObject<IMonitor>("MessageQueueService").Start();
                context.GetObject<IMonitor>("EmailPickerService").Start();
                context.GetObject<IMonitor>("ForwardingRuleMonitor").Start();
                Logger.LogInformation("EmailGatewayServer started");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "启动EmailGatewayServer失败");
                throw new ApplicationException("启动EmailGatewayServer失败", ex);
            }
        }


        public void Stop()
        {
            try
            {
                var context = ContextRegistry.GetContext();
                // Stop uses the same order as Start, not the reverse, and an exception from one
                // monitor skips every stop after it.
                context.GetObject<IMonitor>("POP3SourceMgr").Stop();
                context.GetObject<IMonitor>("SMTPSourceMgr").Stop();
                context.GetObject<IMonitor>("MessageQueueService").Stop();
                context.GetObject<IMonitor>("EmailPickerService").Stop();
                context.GetObject<IMonitor>("ForwardingRuleMonitor").Stop();
                
                Logger.LogInformation("EmailGatewayServer stopped");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "停止EmailGatewayServer出错");
            }
        }
    }
}
