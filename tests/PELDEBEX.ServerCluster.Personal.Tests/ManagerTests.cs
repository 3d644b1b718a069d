/*
 * Checks Manager from outside by the files and log lines it leaves. Start is given marker files
 * and a prepared database, and it is expected to throw once it reaches the licence. The asserts
 * then show which earlier steps ran. Stop is checked for a monitor it stops and for database
 * connections left open, and WriteExitFlag for the date it writes.
 */
using System;
using System.IO;
using Xunit;

namespace PELDEBEX.ServerCluster.Personal.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void Start_prepares_the_database_then_stops_at_the_licence()
        {
            Db.Reset();
            // A row that Start is expected to remove: the count afterwards must be 0.
            Db.Execute("INSERT INTO [PELDEBEX.ServerCluster@CFG].[cfg_InstalledSchemaVersion] VALUES ('app', 1)");
            File.WriteAllText("exit.flag", "System is exited");
            // With "YES" the QuickBooks tables must be initialized and with "NO" the WordPress
            // ones must not, yet both marker files must be gone afterwards.
            File.WriteAllText("quickbooks.init", "YES");
            File.WriteAllText("WordPressInit.init", "NO");
            // Deleted first so that the File.Exists check below shows Start wrote this file.
            File.Delete("_Machine_Info_.MachineInfoDao");
            Logged.Clear();

            // The asserts below expect Start both to log "载入证书失败" and to let this exception out,
            // and the LicenseServer must never start.
            Assert.Throws<InvalidOperationException>(() => new Manager().Start());

            Assert.False(File.Exists("exit.flag"));
            Assert.Equal(0, Db.Scalar<int>("SELECT COUNT(*) FROM [PELDEBEX.ServerCluster@CFG].[cfg_InstalledSchemaVersion]"));
            Assert.False(Logged.Has("检查数据库更新发生异常"));
            Assert.True(Logged.Has("QuickBooks tables initialized"));
            Assert.False(Logged.Has("WordPress tables initialized"));
            Assert.False(File.Exists("quickbooks.init") || File.Exists("WordPressInit.init"));
            Assert.True(Logged.Has("SaveActivationCode - done"));
            Assert.True(File.Exists("_Machine_Info_.MachineInfoDao"));
            Assert.True(Logged.Has("载入证书失败"));
            Assert.False(Logged.Has("LicenseServer started"));
        }

        [Fact]
        public void Stop_skips_what_was_not_started_and_closes_the_connections()
        {
            // Opens a connection before Stop, so the PROCESSLIST count below shows whether Stop
            // closed it.
            Db.Scalar<int>("SELECT 1");
            Logged.Clear();

            new Manager().Stop();

            Assert.True(Logged.Has("sharingMonitor stopped"));
            Assert.False(Logged.Has("Manager.Stop-error"));
            // CONNECTION_ID() leaves out the connection making this query, so 0 means no other
            // peldebex connection is still open.
            Assert.Equal(0, Db.Scalar<int>("SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE [User] = 'peldebex' AND [Id] <> CONNECTION_ID()"));
        }

        [Fact]
        public void WriteExitFlag_writes_the_date_and_time()
        {
            Manager.WriteExitFlag();

            // Only the date is checked, because the time has moved on by the time the file is
            // read.
            Assert.Contains(DateTime.Now.ToLongDateString(), File.ReadAllText("exit.flag"));
        }
    }
}
