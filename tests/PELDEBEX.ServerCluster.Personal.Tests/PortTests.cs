/*
 * Tests ServerPortManager.Config, which keeps free ports and moves a taken one, saving the new
 * port. ConfigWhileHolding holds one loopback port with a TcpListener while Config runs, then
 * reads the result back through a fresh ServerConfigurationManager. The expected defaults are 8780
 * for HTTP, 8781 for TCP, 8782 for audio-visual and 8783 for vda. The constructor backs up the
 * three config files before each test and Dispose restores them, so a moved port doesn't carry
 * over into the next test.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using PELDEBEX.ServerCluster.Context;
using PELDEBEX.ServerCluster.Server.Config;
using Xunit;

namespace PELDEBEX.ServerCluster.Personal.Tests
{
    public class PortTests : IDisposable
    {
        private static readonly string[] Files = { "ApplicationServer.config.xml", "AudioVisualServer.config.xml", "PELDEBEX.ServerCluster.Personal.Tests.dll.config" };

        public PortTests()
        {
            // Overwrites a .bak left by an earlier run instead of throwing.
            foreach (var file in Files)
                File.Copy(file, file + ".bak", true);
            Logged.Clear();
        }

        public void Dispose()
        {
            foreach (var file in Files)
                File.Copy(file + ".bak", file, true);
            // The outbound file is deleted after each test.
            File.Delete(OutBoundXmlConfig.FileName);
        }

        private static ServerConfigurationManager ConfigWhileHolding(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try
            {
                // Config writes through this manager; the one returned below is created after
                // Config has run.
                var cfm = new ServerConfigurationManager();
                new ServerPortManager(cfm, new PortUtilities()).Config();
                return new ServerConfigurationManager();
            }
            finally
            {
                // Stopped in finally, so the port is released even when Config throws.
                listener.Stop();
            }
        }

        [Fact]
        public void Free_ports_stay_and_the_bridge_file_names_them()
        {
            var before = File.ReadAllText(Files[0]);

            new ServerPortManager(new ServerConfigurationManager(), new PortUtilities()).Config();

            Assert.Equal(before, File.ReadAllText(Files[0]));
            // The bridge file must match exactly, with the line break before the comma, and name
            // 8781 and 8780.
            Assert.Equal($"{{ \"Port\": 8781{Environment.NewLine},\"PubPort\" : 8780 }}", File.ReadAllText("DotNetBridge2Server.dll.config"));
        }

        [Fact]
        public void A_held_http_port_moves_and_is_saved()
        {
            var saved = ConfigWhileHolding(8780).ApplicationServerDB.Config;

            Assert.NotEqual(8780, saved.HttpPort);
            // The new port must avoid both the held port and the TCP port, which itself must stay
            // at 8781.
            Assert.NotEqual(8781, saved.HttpPort);
            Assert.Equal(8781, saved.TcpPort);
            Assert.Contains($"\"PubPort\" : {saved.HttpPort}", File.ReadAllText("DotNetBridge2Server.dll.config"));
            // The move must be logged with the new port.
            Assert.True(Logged.Has($"Change \"HttpPort\" to {saved.HttpPort}"));
        }

        [Fact]
        public void A_held_audio_visual_port_moves_and_is_saved()
        {
            var saved = ConfigWhileHolding(8782);

            Assert.NotEqual(8782, saved.AudioVisualServerDB.Config.TcpPort);
            // Moving the audio-visual port must leave the HTTP port at 8780.
            Assert.Equal(8780, saved.ApplicationServerDB.Config.HttpPort);
        }

        [Fact]
        public void A_held_vda_port_moves_into_the_config_and_the_outbound_file()
        {
            // Seeded with 18783 rather than 8783, so the assert below shows the file was rewritten
            // with the moved port.
            File.WriteAllText(OutBoundXmlConfig.FileName, "<vda:TcpPort>18783</vda:TcpPort>");

            ConfigWhileHolding(8783);

            // VdaTcpPort is read from the test assembly's own config, the third backed-up file.
            var port = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["VdaTcpPort"].Value;
            Assert.NotEqual("8783", port);
            Assert.Equal($"<vda:TcpPort>{port}</vda:TcpPort>", File.ReadAllText(OutBoundXmlConfig.FileName));
        }
    }
}
