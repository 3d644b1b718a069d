using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Threading;
using IndexMaintenance;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Personal.Backup;
using PELDEBEX.ServerCluster.Search;
using PELDEBEX.ServerCluster.StandIn;
using PELDEBEX.Utils.Common;
using Xunit;

namespace PELDEBEX.ServerCluster.Personal.Tests
{
    public class RemotingTests
    {
        private const string StatusFile = @".\BackupStatus.xml";
        /// <summary>
        /// One static agent serves every test; each run changes only its Status.
        /// </summary>
        private static readonly BackupAgent Agent = new BackupAgent();

        static RemotingTests() => Agent.Publish(15000);

        [Fact]
        public void The_configuration_server_listens_and_serves_the_search_service()
        {
            new ConfigurationServer().Start();
            // Connecting and closing at once shows the port listens; a refused connection makes
            // the TcpClient constructor throw.
            using (new TcpClient("127.0.0.1", 8784)) { }

            new IndexMaintenanceJob().RunIndexMaintenance();

            // ISearchService has no member to call: the server, reached, names the type it serves there.
            var search = Activator.GetObject(typeof(ISearchService), "tcp://localhost:8784/OutlookMailQueryService");
            // The assert needs the thrown message to name the type served at that URI.
            Assert.Contains("server type 'PELDEBEX.ServerCluster.Search.ISearchService'", Assert.ThrowsAny<Exception>(() => search.ToString()).Message);
            Assert.True(Logged.Has("indexBuilder started"));
        }

        private static void RunMonitorOnce(Status status)
        {
            Agent.Status = status;
            Logged.Clear();
            var monitor = new BackupMonitor();
            monitor.Start();
            // The monitor gets 1.5 seconds to check before Stop, and the asserts read what it
            // logged and wrote in that time.
            Thread.Sleep(1500);
            monitor.Stop();
        }

        private static Status Failed(DateTime time) => new Status { IsSuccessful = false, BackupTime = time };

        [Fact]
        public void A_failed_backup_is_kept_and_told_to_the_admins_in_session()
        {
            Db.Reset();
            File.Delete(StatusFile);
            Guid admin = Guid.NewGuid(), user = Guid.NewGuid(), adminSession = Guid.NewGuid();
            // At first only the non-admin user has a session, so the failure must be kept with
            // Notified false and sent to no one.
            Db.Execute("INSERT INTO [User] VALUES (@_Admin, 'admin', 1), (@_User, 'user', 0); INSERT INTO [Session] VALUES (@_Session, @_User, NOW())",
                new Parameters { { "_Admin", admin }, { "_User", user }, { "_Session", Guid.NewGuid() } });
            var time = DateTime.Now.AddHours(-1);

            RunMonitorOnce(Failed(time));

            Assert.False(Logged.Has("delivers BackupNotify"));
            Assert.False(StatusFile.FromXmlFile<Status>().Notified);

            Db.Execute("INSERT INTO [Session] VALUES (@_Session, @_Admin, NOW())", new Parameters { { "_Session", adminSession }, { "_Admin", admin } });
            // The second failure is an hour older, e.g. now minus 2 hours against now minus 1, yet
            // the kept BackupTime must stay the first one while Notified turns true.
            RunMonitorOnce(Failed(time.AddHours(-1)));

            Assert.True(Logged.Has($"delivers BackupNotify to session {adminSession}"));
            var kept = StatusFile.FromXmlFile<Status>();
            Assert.True(kept.Notified);
            Assert.Equal(time, kept.BackupTime);

            // Even a successful backup must not replace the kept failure time.
            RunMonitorOnce(new Status { IsSuccessful = true, BackupTime = DateTime.Now });

            Assert.Equal(time, StatusFile.FromXmlFile<Status>().BackupTime);
        }

        [Fact]
        public void The_monitor_goes_on_when_the_agent_is_down()
        {
            // Unregistering the agent's channel makes the monitor's call fail; the finally block
            // publishes again because later tests share the static agent.
            ChannelServices.UnregisterChannel(ChannelServices.GetChannel("backup-agent"));
            try
            {
                RunMonitorOnce(Failed(DateTime.Now));
            }
            finally
            {
                Agent.Publish(15000);
            }

            // The monitor must log the failure rather than stop with it.
            Assert.True(Logged.Has("Back up monitor job is broken."));
        }
    }
}
