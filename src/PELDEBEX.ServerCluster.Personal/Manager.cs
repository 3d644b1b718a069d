/*
 * Drives startup and shutdown of the personal server process. Start first prepares the environment
 * in a fixed order: it clears the exit marker, sets the shared HTTP client factory, upgrades and
 * checks the database schema, applies one-time marker files and saves the activation code. It then
 * starts the license server, configures ports, creates and starts each server object, and finally
 * starts every sync and edition monitor taken from the Spring context. Stop shuts these down,
 * allowing for servers that were never created, and then shuts down the configuration database
 * access. The exit.flag file is written when a schema upgrade fails and is cleared at the next
 * start.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using IndexMaintenance;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Spring.Context.Support;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.License;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.ServerCluster.Sync.Clipad;
using PELDEBEX.ServerCluster.Sync.Clipad.Document;
using PELDEBEX.ServerCluster.Sync.QuickBooks;
using PELDEBEX.ServerCluster.Sync.WordPress;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Web;
using PELDEBEX.ServerCluster.Context;
using PELDEBEX.ServerCluster.Server.Config;
using PELDEBEX.Utils.DependencyInjection;

namespace PELDEBEX.ServerCluster.Personal
{
    /// <summary>
    /// 服务器管理类
    /// </summary>
    public class Manager
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(Manager));

        /// <summary>
        /// Each server field stays null until Start reaches it, so if Start throws part way the
        /// later fields remain null; Stop uses ?. because of this.
        /// </summary>
        private WebApiServer _webApiServer;
        private AppServer _appServer;
        private AudioVisualServer _audioVisualServer;
        private ConfigurationServer _configurationServer;
        private EmailCaptureServer _emailCaptureServer;
        private EmailGatewayServer _emailGatewayServer;
        private BinaryFileServer _binaryFileServer;
        private LicenseServer _licenseServer;
        private MessageServer _messageServer;
        private IndexMaintenanceJob _emailIndexServer;
        private IClipadSyncService _clipadSyncServer;
        private IDocumentSyncService _documentSyncServer;
        private IFormSyncService _formSyncServer;
        private IInfoFloInvoiceFormSyncService _infoFloInvoiceFormSyncServer;
        private BackupMonitor _backupMonitor;
        private IMonitor _quickBooksSyncMonitor;
        private IWordPressSyncService _wordPressSyncMonitor;
        private IMonitor _infoFloInvoiceBackupMonitor;
        private ISMSInitService _smsInitService;
        private IInitializable _dbContextInitializer;
        private IMonitor _monitorEnterprise;
        private IMonitor _monitorPersonal;
        private IMonitor _monitorPrime;
        private IMonitor _monitorUltimate;
        private IMonitor _monitorUpgrading;

        /// <summary>
        /// The path is relative, so the file is looked up in the process's current directory.
        /// </summary>
        private static readonly string ExitFlagFile = "exit.flag";
        /// <summary>
        /// Resets the attributes first because File.Delete throws on a read-only file; errors are
        /// logged and never thrown.
        /// </summary>
        public static void CleanExitFlag()
        {
            try
            {
                if (File.Exists(ExitFlagFile))
                {
                    File.SetAttributes(ExitFlagFile, FileAttributes.Normal);
                    File.Delete(ExitFlagFile);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "CleanExitFlag-error");
            }
        }
        /// <summary>
        /// Replaces any earlier flag with one line stamped with the local date and time. Like
        /// CleanExitFlag it only logs its own failures, so calling it from a catch block that
        /// rethrows does not replace the original exception.
        /// </summary>
        public static void WriteExitFlag()
        {
            CleanExitFlag();
            try
            {
                using (var file = new StreamWriter(ExitFlagFile))
                {
                    var now = DateTime.Now;
                    file.WriteLine("System is exited {0} {1}", now.ToLongDateString(), now.ToLongTimeString());
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "WriteExitFlag-error");
            }
        }



        /// <summary>
        /// Retries ClearInstalledSchemaVersions up to 12 times and sleeps 10 seconds after each
        /// failure, the last one included. A database that is not yet reachable therefore gets
        /// about two minutes (12 × 10 s). Giving up only logs, and Start carries on.
        /// </summary>
        private static void CheckSchema()
        {
            Logger.LogDebug("Checking schema ...");
            for (int i = 0; i < 12; i++)
            {
                try
                {
                    ClearInstalledSchemaVersions();
                    Logger.LogDebug("Checking schema - done");
                    break;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "检查数据库更新发生异常.");
                    System.Threading.Thread.Sleep(1000 * 10);
                }
            }
        }

        /// <summary>
        /// Runs two Update passes over the same UpdateDataFactory: an optimize pass with
        /// DBAccess(false), only between 02:00 and 04:59 local time, and then the schema upgrade
        /// with DBAccess(true).
        /// </summary>
        private static void UpdateSchema()
        {
            var dataFactory = new UpdateDataFactory();

            if (DateTime.Now.Hour >= 2 && DateTime.Now.Hour <= 4)
            {
                var optimizer = new Update(new DBAccess(false), dataFactory);
                Logger.LogDebug("optimize Database ...");
                optimizer.OptimizeDatabase();
                Logger.LogDebug("optimize Database - done");
            }

            Logger.LogDebug("update schema");
            try
            {
                var update = new Update(new DBAccess(true), dataFactory);
                update.Run();
                Logger.LogDebug("update schema - done");
            }
            catch (Exception ex)
            {
                // A failed upgrade writes exit.flag before rethrowing; the exception still ends
                // Start, so none of the servers are started.
                Logger.LogError(ex, "升级失败");
                WriteExitFlag();
                throw;
            }
        }

        /// <summary>
        /// Reads a value from orders.init and upserts it as the SyncDbSiteUrl property of one fixed
        /// workspace, then deletes the file so the step runs once. A file that is empty or only
        /// whitespace is deleted without writing anything.
        /// </summary>
        private static void InitializeSyncDbSiteUrl()
        {
            string initSyncDbSiteUrl;
            var file = "orders.init";
            if (File.Exists(file))
            {
                initSyncDbSiteUrl = File.ReadAllText(file);
                if (!string.IsNullOrWhiteSpace(initSyncDbSiteUrl))
                {
                    using (var access = Access.NewAccess("VFM3_CFG"))
                    {
                        var workSpaceId = new Guid("138AE6F5-C0F2-4539-8F47-C054D025E1B4");
                        var parameters = new Parameters();
                        parameters.Add("_SyncDbSiteUrl", initSyncDbSiteUrl);
                        parameters.Add("_WorkSpaceId", workSpaceId);
                        // MERGE with HOLDLOCK updates the row with the same WorkSpaceId and Name,
                        // or inserts one, in a single statement, so a repeated run updates that
                        // row instead of adding a duplicate.
                        access.ExecuteCommand(
                        @"
                        MERGE [PELDEBEX.ServerCluster@CFG].[cfg_WorkSpaceProperty] WITH (HOLDLOCK) AS [Target]
                        USING (VALUES
                            (@_WorkSpaceId, 'SyncDbSiteUrl', @_SyncDbSiteUrl)
                        ) AS [Source] ([WorkSpaceId], [Name], [Value])
                          ON (   [Target].[WorkSpaceId] = [Source].[WorkSpaceId]
                                 AND [Source].[Name] = [Target].[Name])
                        WHEN MATCHED THEN
                        UPDATE
                            SET [Value] = [Source].[Value]
                        WHEN NOT MATCHED THEN
                        INSERT ([WorkSpaceId], [Name], [Value])
                        VALUES ([Source].[WorkSpaceId], [Source].[Name], [Source].[Value]);
                        ", parameters, 30);
                    }

                }
                // If the MERGE throws, this line is never reached: the file remains and the
                // exception leaves Start.
                File.Delete(file);
            }
        }

        /// <summary>
        /// Handles two marker files the same way. Each file is read and deleted before its content
        /// is checked, so it is used once whatever it holds. Only content equal to YES, as
        /// StringUtils.EqualsInvariant compares it, runs the table initializer, and a failure there
        /// is logged without stopping startup.
        /// </summary>
        private static void InitializeSyncTables()
        {
            var file1 = "quickbooks.init";
            if (File.Exists(file1))
            {
                var initQuickBooks = File.ReadAllText(file1);
                File.Delete(file1);
                if (StringUtils.EqualsInvariant(initQuickBooks, "YES"))
                {
                    try
                    {
                        QuickBooksInitializer.InitializeTable();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "QuickBooksInitializer.InitializeTable-error");
                    }
                }
            }
            
            var file2 = "WordPressInit.init";
            if (File.Exists(file2))
            {
                var initWordPress = File.ReadAllText(file2);
                File.Delete(file2);
                if (StringUtils.EqualsInvariant(initWordPress, "YES"))
                {
                    try
                    {
                        WordPressInitializer.InitializeTable();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "WordPressInitialize.InitializeTable-error");
                    }
                }
            }
        }

        /// <summary>
        /// Empties the installed-schema-version table. CheckSchema uses this as its retry target,
        /// so a success also shows that the configuration database is reachable.
        /// </summary>
        private static void ClearInstalledSchemaVersions()
        {
            using (var access = Access.NewAccess("VFM3_CFG"))
            {
                access.ExecuteCommand(@"DELETE FROM [PELDEBEX.ServerCluster@CFG].[cfg_InstalledSchemaVersion]");
            }
        }

        /// <summary>
        /// Passes the machine's activation code as the _ActivationCode parameter of a command on
        /// the configuration database. Failures are logged and rethrown, which ends Start before
        /// any server is created.
        /// </summary>
        private static void SaveActivationCode()
        {
            try
            {
                var activationCode = new MachineInfo().GetActivationCode();
                using (var access = Access.NewAccess("VFM3_CFG"))
                {
                    var parameters = new Parameters();
                    parameters.Add("_ActivationCode", activationCode);
                    access.ExecuteCommand("-- activation code command", parameters, 30);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "SaveActivationCode-error");
                throw;
            }
            Logger.LogDebug("SaveActivationCode - done");
        }

        /// <summary>
        /// Any step here that throws ends Start, so the servers and monitors listed after it are
        /// never created.
        /// </summary>
        public void Start()
        {
            CleanExitFlag();
            InitializeHttpClientFactory();
            UpdateSchema();
            CheckSchema();
            InitializeSyncDbSiteUrl();
            InitializeSyncTables();
            SaveActivationCode();

            // LicenseServer.Start sets Constants.UserUpperLimit before any of the servers below
            // are started.
            _licenseServer = new LicenseServer();
            _licenseServer.Start();

            var context = ContextRegistry.GetContext();
            // Ports are configured before any of the servers below are started.
            new ServerPortManager(context.GetObject<IConfigurationManager>(), new PortUtilities()).Config();

            _configurationServer = new ConfigurationServer();
            _configurationServer.Start();
            _messageServer = new MessageServer();
            _messageServer.Start();
            _appServer = new AppServer();
            _appServer.Start();
            _binaryFileServer = new BinaryFileServer();
            _binaryFileServer.Start();
            _audioVisualServer = new AudioVisualServer();
            _audioVisualServer.Start();
            _emailCaptureServer = new EmailCaptureServer();
            _emailCaptureServer.Start();
            _emailGatewayServer = new EmailGatewayServer();
            _emailGatewayServer.Start();
            // The index job runs its maintenance once, here during Start.
            _emailIndexServer = new IndexMaintenanceJob();
            _emailIndexServer.RunIndexMaintenance();
            _backupMonitor = new BackupMonitor();
            _backupMonitor.Start();
            _webApiServer = new WebApiServer(context.GetObject<IExtendServiceProvider>());
            _webApiServer.Start();

            // The services are looked up by name and kept in fields so that Stop can reach them.
            _clipadSyncServer = context.GetObject<IClipadSyncService>("clipadSyncService");
            _documentSyncServer = context.GetObject<IDocumentSyncService>("documentSyncService");
            _formSyncServer = context.GetObject<IFormSyncService>("formSyncService");
            _infoFloInvoiceFormSyncServer = context.GetObject<IInfoFloInvoiceFormSyncService>("infoFloInvoiceFormSyncService");
            _quickBooksSyncMonitor = context.GetObject<IMonitor>("quickBooksSyncMonitor");
            _wordPressSyncMonitor = context.GetObject<IWordPressSyncService>("wordPressSyncMonitor");
            _infoFloInvoiceBackupMonitor = context.GetObject<IMonitor>("infoFloInvoiceBackupMonitor");
            _monitorEnterprise = context.GetObject<IMonitor>("monitorEnterprise");
            _monitorPersonal = context.GetObject<IMonitor>("monitorPersonal");
            _monitorPrime = context.GetObject<IMonitor>("monitorPrime");
            _monitorUltimate = context.GetObject<IMonitor>("monitorUltimate");
            _monitorUpgrading = context.GetObject<IMonitor>("monitorUpgrading");
            // All twelve named services are started through IMonitor, then every ISharingMonitor
            // registered in the context. This array compiles only because each sync service
            // interface can be used as an IMonitor.
            foreach (var monitor in new IMonitor[] { _clipadSyncServer, _documentSyncServer, _formSyncServer, _infoFloInvoiceFormSyncServer,
                         _quickBooksSyncMonitor, _wordPressSyncMonitor, _infoFloInvoiceBackupMonitor, _monitorEnterprise, _monitorPersonal,
                         _monitorPrime, _monitorUltimate, _monitorUpgrading }.Concat(context.GetObjects<ISharingMonitor>().Values))
            {
                monitor.Start();
            }
        }

        /// <summary>
        /// The order is close to the reverse of Start, except for the backup monitor and license
        /// server. One try covers everything, so the first Stop that throws skips all the later
        /// ones, including the database shutdown, and the exception is only logged.
        /// </summary>
        public void Stop()
        {
            try
            {
                _webApiServer?.Stop();
                _emailIndexServer?.Stop();
                _emailGatewayServer?.Stop();
                _emailCaptureServer?.Stop();
                _audioVisualServer?.Stop();
                _binaryFileServer?.Stop();
                _messageServer?.Stop();
                _appServer?.Stop();
                _configurationServer?.Stop();
                _licenseServer?.Stop();
                _clipadSyncServer?.Stop();
                _documentSyncServer?.Stop();
                _formSyncServer?.Stop();
                _infoFloInvoiceFormSyncServer?.Stop();
                _backupMonitor?.Stop();
                _quickBooksSyncMonitor?.Stop();
                _wordPressSyncMonitor?.Stop();
                _infoFloInvoiceBackupMonitor?.Stop();
                _monitorEnterprise?.Stop();
                _monitorPersonal?.Stop();
                _monitorPrime?.Stop();
                _monitorUltimate?.Stop();
                _monitorUpgrading?.Stop();

                // Sharing monitors are fetched from the context again because no field holds them.
                foreach (var sharingMonitor in ContextRegistry.GetContext().GetObjects<ISharingMonitor>().Values)
                {
                    sharingMonitor.Stop();
                }

                // ShutDown is called on a new access to the configuration database, after every
                // service has been stopped.
                using (var cn = Access.NewAccess("VFM3_CFG"))
                {
                    cn.ShutDown();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Manager.Stop-error");
            }
        }

        /// <summary>
        /// Builds a service collection only to obtain an IHttpClientFactory and stores it in the
        /// static GlobalHttpClientFactory. Start calls this first, so the factory is set before any
        /// later step runs.
        /// </summary>
        private void InitializeHttpClientFactory()
        {
            var serviceCollection = new ServiceCollection();
            serviceCollection.AddHttpClient();
            GlobalHttpClientFactory.HttpClientFactory =
                serviceCollection.BuildServiceProvider().GetService<IHttpClientFactory>();
        }
    }
}
