/*
 * Loads each server's configuration from an XML file beside the program and writes it back on
 * request, and picks TCP ports. ServerConfigurationManager reads both server files when it is
 * constructed. PortUtilities lists the ports that are listening and returns the first port from
 * 1024 up that is in neither of two lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Server
{
    public static class Constants
    {
        public static int UserUpperLimit { get; set; }
    }
}

namespace PELDEBEX.ServerCluster.Server.Config
{
    public enum ServerType
    {
        Application,
        AudioVisual
    }

    public class ServerIp
    {
        public string Ip { get; set; }
        public string ServerType { get; set; }
    }

    public class ServerConfig
    {
        public int HttpPort { get; set; }
        public int TcpPort { get; set; }
        public bool SendNotifyEmail { get; set; }
        public bool SendUserNotifyEmail { get; set; }
        public List<ServerIp> ServerIps { get; set; } = new List<ServerIp>();
    }

    /// <summary>
    /// The configuration of one server, kept in its XML file beside the program.
    /// </summary>
    public class ServerConfigDB
    {
        private readonly string _fileName;

        public ServerConfigDB(ServerType serverType)
        {
            // The enum name forms the file name: ServerType.AudioVisual gives
            // "AudioVisualServer.config.xml" in the base directory.
            _fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{serverType}Server.config.xml");
            // The file is read only here; a missing file or XML that does not fit ServerConfig
            // throws out of the constructor. Later edits to the file do not reach Config.
            Config = _fileName.FromXmlFile<ServerConfig>();
        }

        public ServerConfig Config { get; }

        /// <summary>
        /// ConfigBase is the same object as Config, not a copy.
        /// </summary>
        public ServerConfig ConfigBase => Config;

        public void SaveConfig()
        {
            // Overwrites the whole file with the current values of Config, including any changes
            // made to it in memory.
            Config.ToXmlFile(_fileName);
        }
    }

    public interface IConfigurationManager
    {
        ServerConfigDB ApplicationServerDB { get; }
        ServerConfigDB AudioVisualServerDB { get; }
        ServerConfigDB GetServer(ServerType serverType);
    }

    public class ServerConfigurationManager : IConfigurationManager
    {
        /// <summary>
        /// Both initializers run when the manager is constructed, so both files must exist and
        /// parse even if only one server is used.
        /// </summary>
        public ServerConfigDB ApplicationServerDB { get; } = new ServerConfigDB(ServerType.Application);

        public ServerConfigDB AudioVisualServerDB { get; } = new ServerConfigDB(ServerType.AudioVisual);

        public ServerConfigDB GetServer(ServerType serverType)
        {
            // Any value other than Application, including an undefined cast number, gives the
            // AudioVisual configuration.
            return serverType == ServerType.Application ? ApplicationServerDB : AudioVisualServerDB;
        }
    }

    public static class OutBoundXmlConfig
    {
        public static readonly string FileName = "OutBound.config.xml";
    }
}

namespace PELDEBEX.ServerCluster.Context
{
    public interface IPortUtilities
    {
        IList<int> GetUsedPorts();
        int GetAvailableTcpPort(IList<int> usedPorts, IList<int> takenPorts);
    }

    public class PortUtilities : IPortUtilities
    {
        /// <summary>
        /// The TCP ports that listen on this machine (Mono gives every socket as a listener: the state tells).
        /// </summary>
        public IList<int> GetUsedPorts()
        {
            // Distinct removes repeats, such as one port listening on both an IPv4 and an IPv6
            // address.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Where(c => c.State == TcpState.Listen).Select(c => c.LocalEndPoint.Port).Distinct().ToList();
        }

        /// <summary>
        /// Counts up from 1024 to the first port in neither list: with used {1024, 1025} and taken
        /// {1026} it returns 1027. The port is not reserved, so another process can bind it before
        /// the caller does.
        /// </summary>
        public int GetAvailableTcpPort(IList<int> usedPorts, IList<int> takenPorts)
        {
            var port = 1024;
            while (usedPorts.Contains(port) || takenPorts.Contains(port))
                port++;
            return port;
        }
    }
}
