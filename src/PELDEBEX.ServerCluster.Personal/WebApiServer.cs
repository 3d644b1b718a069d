/*
 * Hosts the web API with Startup, bound on all interfaces at the application server's configured
 * HTTP port.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Server.Config;
using PELDEBEX.Utils.DependencyInjection;
using PELDEBEX.Utils.WebApi;

namespace PELDEBEX.ServerCluster.Personal
{
    public class WebApiServer
    {
        private readonly IWebApp _webApp;

        public WebApiServer(IExtendServiceProvider serviceProvider)
        {
            var cfm = serviceProvider.GetService<IConfigurationManager>();

            // The port is read once here, so a port reassigned by ServerPortManager.Config takes
            // effect only if Config ran before this constructor.
            _webApp = new WebApp(serviceProvider, $"http://*:{cfm.ApplicationServerDB.Config.HttpPort}");
        }

        public void Start()
        {
            _webApp.Start<Startup>();
        }

        public void Stop()
        {
            _webApp.Stop();
        }
    }
}
