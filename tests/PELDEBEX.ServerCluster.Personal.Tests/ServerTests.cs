using System;
using System.IO;
using System.Runtime.Remoting.Channels;
using PELDEBEX.Utils.Common;
using Xunit;
using AppConstants = PELDEBEX.ServerCluster.Application.Constants;
using ChannelConstants = PELDEBEX.ServerCluster.Library.ChannelLibrary.Constants;

namespace PELDEBEX.ServerCluster.Personal.Tests
{
    public class ServerTests
    {
        public ServerTests() => Logged.Clear();

        [Fact]
        public void The_message_server_creates_its_queues_and_runs_the_processor()
        {
            var server = new MessageServer();
            server.Start();

            Assert.True(Directory.Exists(Path.Combine("Queues", Constants.ToAppTcpMsmqName)));
            Assert.Equal(@".\private$\MessageNormal", Constants.NormalMsmqName);
            Assert.True(Logged.Has("MessageProcessor started"));
            server.Stop();
            Assert.True(Logged.Has("MessageProcessor stopped"));
        }

        [Fact]
        public void The_message_server_fails_without_its_queues()
        {
            if (Directory.Exists("Queues"))
                Directory.Delete("Queues", true);
            // A file named Queues makes creating a folder under it fail, and Start must turn that
            // into this ApplicationException; the finally block deletes the file so later tests
            // can create queues.
            File.WriteAllText("Queues", "");
            try
            {
                Assert.Equal("请确认本机的MSMQ服务已开通", Assert.Throws<ApplicationException>(() => new MessageServer().Start()).Message);
            }
            finally
            {
                File.Delete("Queues");
            }
        }

        /// <summary>
        /// Cases: with no setting, a user limit of 2 gives an encrypted channel and 1 gives none; a
        /// setting of "FALSE" gives none even at 5, and "yes" gives one even at 1.
        /// </summary>
        [Theory]
        [InlineData(null, 2, true)]
        [InlineData(null, 1, false)]
        [InlineData("FALSE", 5, false)]
        [InlineData("yes", 1, true)]
        public void The_app_server_loads_its_configuration_and_channel_settings(string encrypt, int userUpperLimit, bool encrypted)
        {
            Db.Reset();
            if (encrypt != null)
                Db.Execute($"INSERT INTO [ServerSetting] VALUES ('ENCRYPT_DEPOT_PASSWORD', '{encrypt}')");
            // A static value, so it stays set after this test.
            Server.Constants.UserUpperLimit = userUpperLimit;
            var server = new AppServer();

            server.Start();

            Assert.True(Logged.Has($"PELDEBEXAppServer started, encrypted channel: {encrypted}"));
            Assert.NotNull(ChannelServices.GetChannel("Application"));
            Assert.Equal(8781, AppConstants.AppTcpPort);
            Assert.Equal((true, false), (AppConstants.SendNotifyEmail, AppConstants.SendUserNotifyEmail));
            // 600 seconds, that is ten minutes.
            Assert.Equal(600, AppConstants.MessageMaxCachedTimeBySeconds);
            Assert.True(Directory.Exists(AppConstants.TempFolderPath) && Directory.Exists(ChannelConstants.QueryResultFolderPath));
            Assert.Equal("tcp://localhost:8784/MessageServer", AppConstants.MsgServerUri);
            // 10485760 bytes, that is 10 × 1024 × 1024.
            Assert.Equal(10485760, ChannelConstants.QueryResultMaxSize);
            Assert.Equal(@".\private$\ToEmailGatewayServer", Constants.ToEmailGatewayServerMsmqName);
            Assert.True(Logged.Has("webApiScheduleEmailMonitor started"));
            server.Stop();
            // A monitor checked only as it stops, after Stop.
            Assert.True(Logged.Has("SearchDeliveryMonitor stopped"));
        }

        [Fact]
        public void The_audio_visual_server_needs_a_licence()
        {
            new AudioVisualServer().Start();

            // LicenseProxy.HasLicense always answers false here, so the server must refuse to
            // start the feature and its monitor must not start.
            Assert.True(Logged.Has("No license for IVKioskClient. Not starting."));
            Assert.False(Logged.Has("AudioVisual.ConfAudioMessageMonitor started"));
        }

        [Fact]
        public void The_binary_file_server_starts_the_shrink_tools()
        {
            new BinaryFileServer().Start();

            Assert.True(Logged.Has("ShrinkToolsManager started"));
        }

        [Fact]
        public void The_email_capture_server_runs_the_scheduler()
        {
            var server = new EmailCaptureServer();
            server.Start();
            server.Stop();

            Assert.True(Logged.Has("scheduler started") && Logged.Has("scheduler stopped"));
        }

        [Fact]
        public void The_email_gateway_runs_its_five_monitors()
        {
            var server = new EmailGatewayServer();
            server.Start();
            server.Stop();

            // The second argument names the monitor that failed in the test output.
            foreach (var name in new[] { "POP3SourceMgr", "SMTPSourceMgr", "MessageQueueService", "EmailPickerService", "ForwardingRuleMonitor" })
                Assert.True(Logged.Has($"{name} started") && Logged.Has($"{name} stopped"), name);
        }
    }
}
