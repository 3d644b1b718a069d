/*
 * Plain data types passed between parts of the server: version details, backup results from the
 * backup agent, and message event arguments. Types marked Serializable can cross remoting by
 * value. ClientBackupRecord and the type and data of MessageEventArgs are fixed at construction,
 * while SessionId stays settable afterwards.
 */
using System;

namespace PELDEBEX.ServerCluster.Object
{
    /// <summary>
    /// Sorter and Filter have no members and carry no state.
    /// </summary>
    public class Sorter { }

    public class Filter { }
}

namespace PELDEBEX.Library.Version
{
    /// <summary>
    /// What personal_version.xml holds: the version of the Personal edition on offer.
    /// </summary>
    public class VersionInfo
    {
        public string Version { get; set; }
        public DateTime ReleaseDate { get; set; }
        public string Description { get; set; }
    }
}

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    /// <summary>
    /// The client backup agent, reached over remoting.
    /// </summary>
    public interface IBackupBiz
    {
        Status GetBackupStatus();
    }

    [Serializable]
    public class Status
    {
        public bool IsSuccessful { get; set; }
        public DateTime BackupTime { get; set; }
        public bool Notified { get; set; }
    }
}

namespace PELDEBEX.ServerCluster.Client
{
    [Serializable]
    public class ClientBackupRecord
    {
        public ClientBackupRecord(bool isSuccessful, DateTime backupTime)
        {
            IsSuccessful = isSuccessful;
            BackupTime = backupTime;
        }

        public bool IsSuccessful { get; }
        public DateTime BackupTime { get; }
    }
}

namespace PELDEBEX.ServerCluster.Message.Delegate
{
    public enum MessageType
    {
        BackupNotify
    }

    [Serializable]
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(MessageType messageType, object data)
        {
            MessageType = messageType;
            Data = data;
        }

        public MessageType MessageType { get; }
        /// <summary>
        /// For the arguments to cross remoting, whatever Data holds must be serializable too.
        /// </summary>
        public object Data { get; }
        public Guid SessionId { get; set; }
    }
}
