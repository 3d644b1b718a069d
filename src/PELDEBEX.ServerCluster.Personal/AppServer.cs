/*
 * Brings up the application tier from the Spring context in a fixed order. It registers client
 * channels for each configured application-server IP, then sets static configuration values and
 * working folders, then creates the three MSMQ queues. After that it builds the PELDEBEXAppServer
 * from context objects and finally starts two monitors. Each stage writes process-wide Constants
 * or starts a component before the next stage runs, so the order in Start matters. Stop shuts down
 * the server and the monitors, but unlike Start it logs failures instead of rethrowing them.
 */
using System;
using System.Configuration;
using PELDEBEX.ServerCluster.Application;
using PELDEBEX.ServerCluster.Server.Config;
using Spring.Context.Support;
using PELDEBEX.ServerCluster.Channel.Encrypted;
using PELDEBEX.ServerCluster.Channel.Secure;
using PELDEBEX.ServerCluster.License;
using PELDEBEX.ServerCluster.Personal.Backup;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.DependencyInjection;
using PELDEBEX.ServerCluster.Message.Queue;
using IMonitor = PELDEBEX.Utils.Common.IMonitor;
using PELDEBEX.ServerCluster.Library.ChannelLibrary;
using PELDEBEX.ServerCluster.Server;
using ClientBackupRecord = PELDEBEX.ServerCluster.Client.ClientBackupRecord;
using Constants = PELDEBEX.ServerCluster.Application.Constants;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Message.Delegate;
using Spring.Objects.Factory;
using System.Reflection;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Personal.ShrinkTools;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Session;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.ServerCluster.WebApi;


namespace PELDEBEX.ServerCluster.Personal
{
    public class AppServer
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// Created only in Start, after configuration and queues are ready; it stays null if Start
        /// failed before that point, yet Stop dereferences it.
        /// </summary>
        private PELDEBEXAppServer _peldebexAppServer;

        public void Start()
        {
            try
            {
                var context = ContextRegistry.GetContext();
                var config = context.GetObject<IConfigurationManager>();
                // Entries whose Ip is the empty string are skipped, so an unused slot registers no
                // channel.
                foreach (ServerIp serverIp in config.GetServer(ServerType.Application).ConfigBase.ServerIps)
                {
                    if (serverIp.Ip != string.Empty)
                    {
                        EncryptedClientChannel.RegisterEncryptedTcpChannel(serverIp.ServerType);
                    }
                }

                logger.LogInformation("Loading configuration from LocalAppSettingsDao");
                try
                {
                    // A failure here is logged, then rethrown as ApplicationException with the
                    // original as inner exception, and logged once more by the outer catch.
                    LoadConfiguration();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex,"Loading configuration failed");
                    throw new ApplicationException(ex.Message,ex);
                }

                try
                {
                    // SafeCreateMsmqQueues already logs its own failure, so this catch only wraps
                    // it a second time.
                    SafeCreateMsmqQueues();
                }
                catch (Exception ex)
                {
                    throw new ApplicationException(ex.Message,ex);
                }

                try
                {
                    var messageQueueFactory = (IMessageQueueFactory)context.GetObject("messageQueueFactory");
                    var settingDao = (IServerSettingDao)context.GetObject("serverSettingDao");
                    var encryptSetting = settingDao.Get("ENCRYPT_DEPOT_PASSWORD");
                    // Three-way result: a missing value gives null, "false" in any casing (for
                    // example "FALSE") gives false, and any other text, such as "no" or "0", gives
                    // true.
                    bool? encrypt = (encryptSetting.Value != null) ? !string.Equals(encryptSetting.Value, "false", StringComparison.OrdinalIgnoreCase) : (bool?)null;
                    PersonalChannelSettings personalChannelSettings = new PersonalChannelSettings(encrypt, PELDEBEX.ServerCluster.Server.Constants.UserUpperLimit);
                    IFileTransferServer fileTransferServer = (IFileTransferServer)context.GetObject("fileTransferServer");
                    IFileTransferServer fileLibTransferServer = (IFileTransferServer)context.GetObject("fileLibTransferServer");
                    IEmailSending emailSending = (IEmailSending)context.GetObject("emailSending");
                    _peldebexAppServer = new PELDEBEXAppServer(messageQueueFactory, personalChannelSettings, fileTransferServer, fileLibTransferServer, emailSending);
                    _peldebexAppServer.Start();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex,"Starting ApplicationServer failed.");
                    // The original exception is logged on the line above; the thrown
                    // ApplicationException carries only the fixed message, without the inner
                    // exception.
                    throw new ApplicationException("Starting ApplicationServer failed.");
                }
                
                // The monitors start only after PELDEBEXAppServer.Start has returned, so a failure
                // there ends Start before either monitor runs.
                var searchDeliveryMonitor = (IMonitor)context.GetObject("SearchDeliveryMonitor");
                searchDeliveryMonitor.Start();
                logger.LogInformation("Search Delivery Monitor started");
                var webApiScheduleEmailMonitor = (IMonitor)context.GetObject("webApiScheduleEmailMonitor");
                webApiScheduleEmailMonitor.Start();
                logger.LogInformation("WebApi Schedule Email Monitor started.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Starting ApplicationServer failed.");
                // A plain throw keeps the original stack trace for the host that called Start.
                throw;
            }
        }

        /// <summary>
        /// Fills static Constants from the configuration manager, the local settings DAO and
        /// app.config, and makes sure both working folders exist beside the executing assembly.
        /// </summary>
        private static void LoadConfiguration()
        {
            var context = ContextRegistry.GetContext();
            var configurationManager = context.GetObject<IConfigurationManager>();
            Constants.AppTcpPort = configurationManager.ApplicationServerDB.Config.TcpPort;
            Constants.SendNotifyEmail = configurationManager.ApplicationServerDB.Config.SendNotifyEmail;
            Constants.SendUserNotifyEmail = configurationManager.ApplicationServerDB.Config.SendUserNotifyEmail;

            var localAppSettingsDao = context.GetObject<ILocalAppSettingsDao>();
            // Takes the larger of the two settings, so the cache time is never shorter than the
            // check interval; for example 60 and 300 give 300.
            Constants.MessageMaxCachedTimeBySeconds =
                localAppSettingsDao.MessageMaxCachedTime >
                localAppSettingsDao.MessageTimeCheckInterval
                    ? localAppSettingsDao.MessageMaxCachedTime
                    : localAppSettingsDao.MessageTimeCheckInterval;

            var currentPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            try
            {
                // The path is built with a literal backslash, so C:\App plus TempFolder gives
                // C:\App\TempFolder.
                Constants.TempFolderPath = string.Format(@"{0}\{1}", currentPath,
                    "TempFolder");
                if (!System.IO.Directory.Exists(Constants.TempFolderPath))
                    System.IO.Directory.CreateDirectory(Constants.TempFolderPath);

                Library.ChannelLibrary.Constants.QueryResultFolderPath = string.Format(@"{0}\{1}", currentPath,
                    "QueryResultFolder");
                if (!System.IO.Directory.Exists(Library.ChannelLibrary.Constants.QueryResultFolderPath))
                    System.IO.Directory.CreateDirectory(Library.ChannelLibrary.Constants.QueryResultFolderPath);
                logger.LogInformation("Temp and Query Result folders verified");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Temp and Query Result folders failed");
                throw new ApplicationException("Path for TempFolder or QueryResultFolder not existed", ex);
            }

            // A missing MessageServerUri key stores null here without raising an error.
            Constants.MsgServerUri = ConfigurationManager.AppSettings["MessageServerUri"];
            // int.Parse throws when QueryResultMaxSize is missing or is not a whole number, and
            // Start wraps that exception as ApplicationException.
            Library.ChannelLibrary.Constants.QueryResultMaxSize =
                int.Parse(ConfigurationManager.AppSettings["QueryResultMaxSize"]);
        }

        /// <summary>
        /// Creates the three queues named in app settings through SafeCreate and publishes each
        /// name to Utils.Common.Constants only after its own queue call returns. If one call fails,
        /// the names after it stay unset.
        /// </summary>
        private static void SafeCreateMsmqQueues()
        {
            try
            {
                var messageQueueFactory = (IMessageQueueFactory)ContextRegistry.GetContext().GetObject("messageQueueFactory");
                var queueName = ConfigurationManager.AppSettings["ToClientMsmqName"];
                messageQueueFactory.SafeCreate(queueName);
                Utils.Common.Constants.ToClientMsmqName = queueName;

                queueName = ConfigurationManager.AppSettings["ToMsgServerMsmqName"];
                messageQueueFactory.SafeCreate(queueName);
                Utils.Common.Constants.ToMessageServerMsmqName = queueName;

                queueName = ConfigurationManager.AppSettings["ToEmailGatewayServerMsmqName"];
                messageQueueFactory.SafeCreate(queueName);
                Utils.Common.Constants.ToEmailGatewayServerMsmqName = queueName;
                logger.LogInformation("MSMQ queues created successfully");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "MSMQ verification failed");
                throw new ApplicationException("MSMQ is not working in the box, please install it first.", ex);
            }
        }

        /// <summary>
        /// Stops the server first, then the two monitors fetched again from the context. Any
        /// exception is logged and swallowed, including the one raised when Start never created
        /// _peldebexAppServer, and the steps after the failing one do not run.
        /// </summary>
        public void Stop()
        {
            try
            {
                _peldebexAppServer.Stop();
                var context = ContextRegistry.GetContext();
                var searchDeliveryMonitor = (IMonitor)context.GetObject("SearchDeliveryMonitor");
                searchDeliveryMonitor.Stop();
                var webApiScheduleEmailMonitor = (IMonitor)context.GetObject("webApiScheduleEmailMonitor");
                webApiScheduleEmailMonitor.Stop();
            }
            catch (Exception e)
            {
                logger.LogError(e, "Cannot stop the applicationServer");
            }
        }

    
    }
}
