using System;
using System.Collections;
using System.Configuration;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Text.RegularExpressions;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Application
{
    public static class Constants
    {
        public static int AppTcpPort { get; set; }
        public static bool SendNotifyEmail { get; set; }
        public static bool SendUserNotifyEmail { get; set; }
        public static int MessageMaxCachedTimeBySeconds { get; set; }
        public static string TempFolderPath { get; set; }
        public static string MsgServerUri { get; set; }
    }

    public interface ILocalAppSettingsDao
    {
        int MessageMaxCachedTime { get; }
        int MessageTimeCheckInterval { get; }
    }

    /// <summary>
    /// Settings of this server from the appSettings of the config file, in seconds.
    /// </summary>
    public class LocalAppSettingsDao : ILocalAppSettingsDao
    {
        /// <summary>
        /// Each get parses anew; a missing key gives null and int.Parse throws
        /// ArgumentNullException, and a value that is not an integer throws FormatException.
        /// </summary>
        public int MessageMaxCachedTime => int.Parse(ConfigurationManager.AppSettings["MessageMaxCachedTime"]);
        public int MessageTimeCheckInterval => int.Parse(ConfigurationManager.AppSettings["MessageTimeCheckInterval"]);
    }

    public class ServerSetting
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public interface IServerSettingDao
    {
        ServerSetting Get(string name);
    }

    public class ServerSettingDao : IServerSettingDao
    {
        /// <summary>
        /// The stored setting; its Value is null when there is no row of that name.
        /// </summary>
        public ServerSetting Get(string name)
        {
            // The using declaration keeps the connection open until Get returns, after the value
            // has been read from Result.
            using var access = Access.NewAccess(DataSourceKey.AppDataSourceKey);
            // CreateCommand prefixes the key with "@", so "_Name" matches @_Name in the statement;
            // the timeout is 30 seconds.
            access.Query("SELECT [Value] FROM [ServerSetting] WHERE [Name] = @_Name", new Parameters { { "_Name", name } }, 30);
            // Name is the primary key of ServerSetting in the schema steps, so at most one row
            // comes back, and LoadListOne takes its first column.
            return new ServerSetting { Name = name, Value = DataBroker.LoadListOne<string>(access) };
        }
    }
}

namespace PELDEBEX.ServerCluster.Library.ChannelLibrary
{
    public static class Constants
    {
        public static string QueryResultFolderPath { get; set; }
        public static int QueryResultMaxSize { get; set; }
    }
}

namespace PELDEBEX.ServerCluster.Channel.Secure
{
    public interface IChannelSettings
    {
        bool UseEncryptedChannel { get; set; }
    }
}

// Mono has no secure TCP remoting channel: these "encrypted" channels are plain TCP channels here
// and carry no encryption.
namespace PELDEBEX.ServerCluster.Channel.Encrypted
{
    public static class EncryptedServerChannel
    {
        public static void RegisterEncryptedTcpChannel(string name, int port)
        {
            // Checking the name first makes a second call with the same name do nothing instead of
            // failing on a duplicate registration; the port of an existing channel is not
            // compared, so a later call with another port is ignored.
            if (ChannelServices.GetChannel(name) == null)
                ChannelServices.RegisterChannel(new TcpServerChannel(name, port), false);
        }
    }

    /// <summary>
    /// A TCP client channel; given a port, it takes the tcp:// URLs that name none and sends them to that port.
    /// </summary>
    public class EncryptedClientChannel : IChannelSender
    {
        private readonly TcpClientChannel _channel;
        private readonly int _port;

        private EncryptedClientChannel(string name, int port, int timeout)
        {
            // The inner channel gets a "-tcp" suffix so its name differs from this wrapper's; it
            // is never registered itself and only creates sinks and parses URLs for the wrapper.
            _channel = new TcpClientChannel(new Hashtable { ["name"] = name + "-tcp", ["timeout"] = timeout }, null);
            ChannelName = name;
            _port = port;
        }

        public string ChannelName { get; }

        /// <summary>
        /// A higher priority makes remoting try this channel before registered channels with lower
        /// numbers.
        /// </summary>
        public int ChannelPriority => 2;

        public static void RegisterEncryptedTcpChannel(string name)
        {
            // Registers a plain client channel with the default sink provider, once per name.
            if (ChannelServices.GetChannel(name) == null)
                ChannelServices.RegisterChannel(new TcpClientChannel(name, null), false);
        }

        public static void RegisterEncryptedTcpChannel(string name, int port, int timeout)
        {
            if (ChannelServices.GetChannel(name) == null)
                ChannelServices.RegisterChannel(new EncryptedClientChannel(name, port, timeout), false);
        }

        public IMessageSink CreateMessageSink(string url, object remoteChannelData, out string objectURI)
        {
            objectURI = null;
            var match = url == null ? null : Regex.Match(url, "^tcp://([^:/]+)(/.*)$");
            return match?.Success == true
                ? _channel.CreateMessageSink($"tcp://{match.Groups[1].Value}:{_port}{match.Groups[2].Value}", remoteChannelData, out objectURI)
                : null;
        }

        /// <summary>
        /// Parse goes straight to the inner channel, without the port rewrite that
        /// CreateMessageSink applies.
        /// </summary>
        public string Parse(string url, out string objectURI)
        {
            return _channel.Parse(url, out objectURI);
        }
    }
}
