// Stand-ins for the maker's subsystems that the servers start, stop or pass on (sync services,
// monitors, message queues, message and application servers, depot, index and search): they can't be
// had here. Each logs what reaches it under the name it is defined with.
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Channel.Secure;
using PELDEBEX.ServerCluster.Depot;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.ServerCluster.Message.Delegate;
using PELDEBEX.ServerCluster.Message.Queue;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Relation;
using PELDEBEX.ServerCluster.Search;
using PELDEBEX.ServerCluster.Sync.Clipad;
using PELDEBEX.ServerCluster.Sync.Clipad.Document;
using PELDEBEX.ServerCluster.Sync.WordPress;
using PELDEBEX.Utils.Common;
using Spring.Objects.Factory;

namespace PELDEBEX.ServerCluster.StandIn
{
    public class ServiceStandIn : IClipadSyncService, IDocumentSyncService, IFormSyncService, IInfoFloInvoiceFormSyncService,
        IWordPressSyncService, IScheduler, IEmailSending, IFileTransferServer, IDepotService, IObjectNameAware
    {
        protected static readonly ILogger Logger = AppLogger.CreateLogger(typeof(ServiceStandIn));

        public string ObjectName { get; set; }

        public virtual void Start()
        {
            Logger.LogInformation("{Name} started", ObjectName);
        }

        public void Stop()
        {
            Logger.LogInformation("{Name} stopped", ObjectName);
        }
    }

    public class SharingMonitor : ServiceStandIn, ISharingMonitor { }
}

namespace PELDEBEX.ServerCluster.Sync.Clipad { public interface IClipadSyncService : IMonitor { } }

namespace PELDEBEX.ServerCluster.Sync.Clipad.Document { public interface IDocumentSyncService : IMonitor { } }

namespace PELDEBEX.ServerCluster.Sync.WordPress
{
    public interface IWordPressSyncService : IMonitor { }

    public static class WordPressInitializer
    {
        public static void InitializeTable() => AppLogger.CreateLogger(typeof(WordPressInitializer)).LogInformation("WordPress tables initialized");
    }
}

namespace PELDEBEX.ServerCluster.Sync.QuickBooks
{
    public static class QuickBooksInitializer
    {
        public static void InitializeTable() => AppLogger.CreateLogger(typeof(QuickBooksInitializer)).LogInformation("QuickBooks tables initialized");
    }
}

namespace PELDEBEX.ServerCluster.Module
{
    public interface IFormSyncService : IMonitor { }
    public interface IInfoFloInvoiceFormSyncService : IMonitor { }
    public interface ISMSInitService { }
    public interface IInitializable { }
}

namespace PELDEBEX.ServerCluster.Relation { public interface ISharingMonitor : IMonitor { } }

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public interface IScheduler : IMonitor { }
    public interface IEmailSending { }
}

namespace PELDEBEX.ServerCluster.BinaryFile.Delegate { public interface IFileTransferServer { } }

namespace PELDEBEX.ServerCluster.Depot { public interface IDepotService { } }

namespace PELDEBEX.ServerCluster.WebApi { }

namespace PELDEBEX.ServerCluster.Message.Queue
{
    public interface IMessageQueueFactory
    {
        void SafeCreate(string name);
    }

    /// <summary>
    /// A queue is a folder under Queues beside the program.
    /// </summary>
    public class MessageQueueFactory : IMessageQueueFactory
    {
        public void SafeCreate(string name)
        {
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Queues", name));
        }
    }
}

namespace PELDEBEX.ServerCluster.Message
{
    public class PELDEBEXMessageServer : StandIn.ServiceStandIn
    {
        public void SendMessage(MessageEventArgs message)
        {
            Logger.LogInformation("{Name} delivers {Type} to session {SessionId}", ObjectName, message.MessageType, message.SessionId);
        }
    }
}

namespace PELDEBEX.ServerCluster.Server
{
    public class PELDEBEXAppServer : StandIn.ServiceStandIn
    {
        private readonly IChannelSettings _channelSettings;

        public PELDEBEXAppServer(IMessageQueueFactory messageQueueFactory, IChannelSettings channelSettings,
            IFileTransferServer fileTransferServer, IFileTransferServer fileLibTransferServer, IEmailSending emailSending)
        {
            ObjectName = nameof(PELDEBEXAppServer);
            _channelSettings = channelSettings;
        }

        public override void Start()
        {
            Logger.LogInformation("{Name} started, encrypted channel: {Encrypted}", ObjectName, _channelSettings.UseEncryptedChannel);
        }
    }
}

namespace PELDEBEX.ServerCluster.Personal.ShrinkTools
{
    public class ShrinkToolsManager : StandIn.ServiceStandIn
    {
        public ShrinkToolsManager(Depot.IDepotService depotService)
        {
            ObjectName = nameof(ShrinkToolsManager);
        }
    }
}

namespace PELDEBEX.ServerCluster.Search { public interface ISearchService { } }

namespace PELDEBEX.ServerCluster.Index
{
    public class IndexBuilder : StandIn.ServiceStandIn
    {
        public void Optimize() => Logger.LogInformation("{Name} optimized", ObjectName);
    }

    public class SearchService : MarshalByRefObject, ISearchService { }
}
