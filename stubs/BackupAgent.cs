// Stand-in for the client backup agent, an outside program that BackupMonitor asks at
// tcp://localhost/backup: it reports the status it was given. Publish it with Publish(port).
using System;
using System.Runtime.Remoting;
using PELDEBEX.ServerCluster.Channel.Encrypted;
using PELDEBEX.ServerCluster.Personal.Backup;

namespace PELDEBEX.ServerCluster.StandIn
{
    public class BackupAgent : MarshalByRefObject, IBackupBiz
    {
        public Status Status { get; set; }

        public Status GetBackupStatus() => Status;

        public void Publish(int port)
        {
            EncryptedServerChannel.RegisterEncryptedTcpChannel("backup-agent", port);
            RemotingServices.Marshal(this, "backup");
        }

        public override object InitializeLifetimeService() => null;
    }
}
