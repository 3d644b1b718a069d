/*
 * Polls a backup service over remoting every 30 minutes on a background thread and keeps the
 * latest failed backup status in an XML file. It pushes a BackupNotify message to every session
 * that belongs to an admin user, repeating each poll until at least one such session has received
 * it. The file is the state shared between iterations: a status is written when a newer failure
 * appears and is marked Notified once delivered. Start must run before Run can reach the remote
 * object, and Stop ends the loop through the wait handle and a thread abort.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PELDEBEX.Utils.Common;
using PELDEBEX.ServerCluster.Personal.Backup;
using PELDEBEX.ServerCluster.Channel.Encrypted;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Message.Delegate;
using PELDEBEX.ServerCluster.Session;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using ClientBackupRecord = PELDEBEX.ServerCluster.Client.ClientBackupRecord;
using System.Reflection;


namespace PELDEBEX.ServerCluster.Personal
{
    public class BackupMonitor
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// A relative path, so the file is read and written in the process's current working
        /// directory.
        /// </summary>
        private readonly string _backupStatusFile;
        private Thread _monitorThread;
        /// <summary>
        /// Only Stop sets this event; the wait at the end of each iteration returns true once it is
        /// set.
        /// </summary>
        private readonly ManualResetEvent _isLoopBreak;
        private readonly TimeSpan _sleepSpan;

        public BackupMonitor()
        {
            _backupStatusFile = @".\BackupStatus.xml";
            _isLoopBreak = new ManualResetEvent(false);
            _sleepSpan = TimeSpan.FromMinutes(30);
        }

        public void Start()
        {
            // The client channel is registered before the thread starts, so the tcp proxy created
            // in Run has a channel to use.
            EncryptedClientChannel.RegisterEncryptedTcpChannel("encrypted", 15000, 10000);
            _monitorThread = new Thread(Run) { Name = "ClientBackupMonitor", IsBackground = true };
            _monitorThread.Start();
            logger.LogDebug("ClientBackupMonitor started");
        }

        public void Run()
        {
            while (true)
            {
                try
                {
                    string objectUri = @"tcp://localhost/backup";
                    // The proxy is created anew each iteration, so a service unreachable at one
                    // poll can be reached at the next.
                    var backupBiz = (IBackupBiz)Activator.GetObject(typeof(IBackupBiz), objectUri);
                    var latestStatus = backupBiz.GetBackupStatus();

                    // This loop writes only unsuccessful statuses; a successful poll leaves the
                    // file untouched.
                    if (!latestStatus.IsSuccessful)
                    {
                        if (System.IO.File.Exists(_backupStatusFile))
                        {
                            var currentStatus = XmlDataClass.FromXmlFile<Status>(_backupStatusFile);
                            // A newer failure replaces the stored record, Notified flag included,
                            // with the one returned by the service.
                            if (latestStatus.BackupTime > currentStatus.BackupTime)
                                latestStatus.ToXmlFile(_backupStatusFile);
                        }
                        else
                        {
                            latestStatus.ToXmlFile(_backupStatusFile);
                        }
                    }

                    if (System.IO.File.Exists(_backupStatusFile))
                    {
                        var persistedStatus = XmlDataClass.FromXmlFile<Status>(_backupStatusFile);
                        if (!persistedStatus.Notified) //notify admin
                        {
                            var backupRecord = new ClientBackupRecord(persistedStatus.IsSuccessful, persistedStatus.BackupTime);

                            IList<SessionLong> allSessions;
                            IList<Guid> allAdminIds;
                            // The connection is disposed before any message is sent.
                            using (var accessDao = Access.NewAccess(DataSourceKey.AppDataSourceKey))
                            {
                                allSessions = SessionOps.ReadAll(accessDao);
                                allAdminIds = UserOps.LoadAllAdminUserIds(accessDao);
                            }
                            var adminSessionIds = new List<Guid>();

                            foreach (var session in allSessions)
                            {
                                // A user with several open sessions gets one message per session.
                                if (allAdminIds.Contains(session.UserId))
                                {
                                    adminSessionIds.Add(session.SessionId);
                                }
                            }

                            foreach (var sid in adminSessionIds)
                            {
                                MessageServer.SendMessage(new MessageEventArgs(MessageType.BackupNotify, backupRecord) { SessionId = sid });
                            }

                            // With no admin logged in, Notified stays false, and the next poll 30
                            // minutes later tries again.
                            if (adminSessionIds.Count > 0)
                            {
                                persistedStatus.Notified = true;
                                persistedStatus.ToXmlFile(_backupStatusFile);
                            }
                        }
                    }
                    // Returns true only after Stop sets the event; otherwise the thread sleeps 30
                    // minutes and polls again.
                    if (_isLoopBreak.WaitOne(_sleepSpan))
                        break;
                }
                catch (ThreadAbortException abortException)
                {
                    // Cancels the pending abort so the thread can log and leave the loop through
                    // break.
                    Thread.ResetAbort();
                    logger.LogError(abortException, "The back up monitor thread is aborting.");
                    break;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Back up monitor job is broken.");
                    // After an error the thread waits the same 30 minutes, so a failing service is
                    // not polled in a tight loop.
                    if (_isLoopBreak.WaitOne(_sleepSpan))
                        break;
                }
            }
        }

        public void Stop()
        {
            if (_monitorThread != null && _monitorThread.IsAlive)
            {
                _isLoopBreak.Set();
                // Abort interrupts a thread still inside a remote call or file access, where the
                // event alone would only be noticed at the next wait; Join then blocks until Run
                // has exited.
                _monitorThread.Abort();
                _monitorThread.Join();
            }
        }
    }
}
