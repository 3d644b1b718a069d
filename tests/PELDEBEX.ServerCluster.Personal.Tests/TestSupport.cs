/*
 * Helpers shared by the tests. Logged gathers what the program logs through AppLogger's factory,
 * and Db runs SQL on the app data source with a new access for each call. Parallel runs are turned
 * off because the tests share one database, the files beside the program, fixed ports and the
 * static log buffer.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.Utils.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.ServerCluster.Personal.Tests
{
    /// <summary>
    /// What the program logs, as "message exception-message" lines.
    /// </summary>
    public sealed class Logged : ILoggerProvider, ILogger
    {
        /// <summary>
        /// One static queue collects the lines of every logger, from any thread that logs.
        /// </summary>
        private static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        /// <summary>
        /// Registers the provider the first time Logged is used; lines logged before then are never
        /// in the queue.
        /// </summary>
        static Logged() => AppLogger.LoggerFactory.AddProvider(new Logged());

        /// <summary>
        /// A substring match against any line, so a test can check part of a message.
        /// </summary>
        public static bool Has(string text) => Lines.Any(line => line.Contains(text));

        /// <summary>
        /// Polls for up to 10 seconds and returns false on timeout rather than throwing.
        /// </summary>
        public static bool WaitFor(string text)
        {
            return SpinWait.SpinUntil(() => Has(text), 10000);
        }

        public static void Clear()
        {
            while (Lines.TryDequeue(out _)) { }
        }

        /// <summary>
        /// Every category gets this same instance, so all lines land in one queue.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Dispose() { }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // A line with no exception ends in a space, which is why Has matches substrings.
            Lines.Enqueue($"{formatter(state, exception)} {exception?.Message}");
        }
    }

    public static class Db
    {
        public static void Execute(string sql, Parameters parameters = null)
        {
            using var access = Access.NewAccess(DataSourceKey.AppDataSourceKey);
            access.ExecuteCommand(sql, parameters, 30);
        }

        public static T Scalar<T>(string sql)
        {
            using var access = Access.NewAccess(DataSourceKey.AppDataSourceKey);
            access.Query(sql, null, 30);
            return DataBroker.LoadListOne<T>(access);
        }

        /// <summary>
        /// The schema in place with no users, sessions or settings.
        /// </summary>
        public static void Reset()
        {
            // Update.Run brings the schema up to date from whatever state the database is in; the
            // tables below are then emptied.
            new Update(new DBAccess(true), new UpdateDataFactory()).Run();
            Execute("DELETE FROM [Session]; DELETE FROM [User]; DELETE FROM [ServerSetting]");
        }
    }
}
