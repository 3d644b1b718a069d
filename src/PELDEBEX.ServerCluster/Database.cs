/*
 * Wraps ADO.NET access to the application database and keeps its schema current. Access opens one
 * connection per instance from a config connection string and its provider name. Query stores rows
 * in Result, which DataBroker and the Session and Entity helpers read, so they must follow a Query
 * on the same Access. DBAccess opens a fresh Access for each piece of work and either rethrows or
 * logs its failure. Update uses it to run numbered schema steps and record each in DBVersion.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Personal.Properties;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Database
{
    /// <summary>
    /// Named parameters of a command; the statement refers to each as @name.
    /// </summary>
    public class Parameters : Dictionary<string, object>
    {
    }

    /// <summary>
    /// Name of the connection-string entry that NewAccess looks up for the application database.
    /// </summary>
    public static class DataSourceKey
    {
        public const string AppDataSourceKey = "VFM3";
    }

    /// <summary>
    /// One open connection to the data source named by a connection string of the config file.
    /// </summary>
    public class Access : IDisposable
    {
        private readonly DbConnection _connection;

        private Access(DbConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Rows of the last query.
        /// </summary>
        public DataTable Result { get; private set; }

        /// <summary>
        /// A key missing from the config gives null settings and a NullReferenceException; an
        /// unregistered provider name makes GetFactory throw. The connection is already open on
        /// return, and the caller owns it and disposes it through Dispose.
        /// </summary>
        public static Access NewAccess(string key)
        {
            var settings = ConfigurationManager.ConnectionStrings[key];
            var connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
            connection.ConnectionString = settings.ConnectionString;
            connection.Open();
            return new Access(connection);
        }

        /// <summary>
        /// No parameters and a 30-second timeout.
        /// </summary>
        public int ExecuteCommand(string sql)
        {
            return ExecuteCommand(sql, null, 30);
        }

        public int ExecuteCommand(string sql, Parameters parameters, int timeout)
        {
            using var command = CreateCommand(sql, parameters, timeout);
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Result is replaced only after ExecuteReader succeeds. Load reads every row into memory,
        /// so the reader can be disposed when the method ends.
        /// </summary>
        public void Query(string sql, Parameters parameters, int timeout)
        {
            using var command = CreateCommand(sql, parameters, timeout);
            using var reader = command.ExecuteReader();
            Result = new DataTable();
            Result.Load(reader);
        }

        /// <summary>
        /// Closes this connection and every pooled one of the provider.
        /// </summary>
        public void ShutDown()
        {
            // ClearAllPools is looked up by reflection on the concrete connection type as a static
            // method with no parameters, hence the null target. Providers without it skip this
            // step. ShutDown does not dispose the Access.
            _connection.Close();
            _connection.GetType().GetMethod("ClearAllPools", Type.EmptyTypes)?.Invoke(null, null);
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        /// <summary>
        /// The caller owns the returned command; both callers dispose it with using.
        /// </summary>
        private DbCommand CreateCommand(string sql, Parameters parameters, int timeout)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            // CommandTimeout counts seconds.
            command.CommandTimeout = timeout;
            // Null parameters are treated as none; keys are written without "@", which is added
            // here, so "_Version" becomes "@_Version".
            foreach (var pair in parameters ?? new Parameters())
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@" + pair.Key;
                // A null value becomes DBNull.Value, the form ADO.NET providers take for SQL NULL.
                parameter.Value = pair.Value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }

    public static class DataBroker
    {
        /// <summary>
        /// The first column of the last query, each row as T.
        /// </summary>
        public static List<T> LoadList<T>(Access access)
        {
            // A NULL cell gives default(T): 0 for int, null for string, Guid.Empty for Guid. Other
            // cells go through Convert.ChangeType, so for example an Int64 from max() becomes an
            // int.
            return access.Result.Rows.Cast<DataRow>()
                .Select(row => row.IsNull(0) ? default : (T)Convert.ChangeType(row[0], typeof(T)))
                .ToList();
        }

        /// <summary>
        /// The first value of the last query, default when there is none.
        /// </summary>
        public static T LoadListOne<T>(Access access)
        {
            // Only the first row counts; no rows gives default(T).
            return LoadList<T>(access).FirstOrDefault();
        }
    }

    /// <summary>
    /// The application database for schema work; statements fail loudly, or are only logged.
    /// </summary>
    public class DBAccess
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(DBAccess));
        /// <summary>
        /// True lets a failure propagate unchanged; false logs it as a warning. Either way,
        /// statements that already ran before the failure stay done, because Execute opens no
        /// transaction.
        /// </summary>
        private readonly bool _throwOnError;

        public DBAccess(bool throwOnError)
        {
            _throwOnError = throwOnError;
        }

        public void Execute(Action<Access> work)
        {
            try
            {
                // A new connection for every call, disposed when work returns or throws.
                using var access = Access.NewAccess(DataSourceKey.AppDataSourceKey);
                work(access);
            }
            catch (Exception ex) when (!_throwOnError)
            {
                Logger.LogWarning(ex, "Database statement failed");
            }
        }
    }

    /// <summary>
    /// The schema, one step a version: DBVersion records the steps applied.
    /// </summary>
    public class UpdateDataFactory
    {
        /// <summary>
        /// IF NOT EXISTS lets Run execute this every time without failing once the table exists.
        /// </summary>
        public string VersionTable => "CREATE TABLE IF NOT EXISTS [DBVersion] ([dbversion] INT NOT NULL PRIMARY KEY, [UpdateTime] DATETIME NOT NULL)";

        /// <summary>
        /// Position decides the version: Steps[0] is version 1. New steps go at the end, because
        /// inserting or reordering would make databases already updated skip or repeat steps.
        /// </summary>
        public IList<string[]> Steps { get; } = new List<string[]>
        {
            new[]
            {
                "CREATE TABLE [PELDEBEX.ServerCluster@CFG].[cfg_InstalledSchemaVersion] ([SchemaName] VARCHAR(128) NOT NULL, [Version] INT NOT NULL)",
                "CREATE TABLE [PELDEBEX.ServerCluster@CFG].[cfg_WorkSpaceProperty] ([WorkSpaceId] CHAR(36) NOT NULL, [Name] VARCHAR(128) NOT NULL, [Value] VARCHAR(4000), PRIMARY KEY ([WorkSpaceId], [Name]))",
            },
            new[]
            {
                "CREATE TABLE [User] ([UserId] CHAR(36) NOT NULL PRIMARY KEY, [UserName] VARCHAR(128) NOT NULL, [IsAdmin] BIT NOT NULL DEFAULT 0)",
                "CREATE TABLE [Session] ([SessionId] CHAR(36) NOT NULL PRIMARY KEY, [UserId] CHAR(36) NOT NULL, [CreateTime] DATETIME NOT NULL)",
                "CREATE TABLE [ServerSetting] ([Name] VARCHAR(128) NOT NULL PRIMARY KEY, [Value] VARCHAR(4000))",
            },
        };
    }

    public class Update
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(Update));
        private readonly DBAccess _dbAccess;
        private readonly UpdateDataFactory _dataFactory;

        public Update(DBAccess dbAccess, UpdateDataFactory dataFactory)
        {
            _dbAccess = dbAccess;
            _dataFactory = dataFactory;
        }

        /// <summary>
        /// Applies the steps newer than the highest version recorded, recording each.
        /// </summary>
        public void Run()
        {
            _dbAccess.Execute(access =>
            {
                access.ExecuteCommand(_dataFactory.VersionTable);
                access.Query("select max(dbversion) from DBVersion", null, 30);
                // On an empty DBVersion, max() returns one NULL row, which LoadListOne turns into
                // 0, so the loop starts at version 1. With current 1 and two steps, only Steps[1]
                // runs and version 2 is recorded.
                var current = DataBroker.LoadListOne<int>(access);
                // A database already at or past Steps.Count runs nothing.
                for (var version = current + 1; version <= _dataFactory.Steps.Count; version++)
                {
                    // A failing statement ends Run before its version is inserted, so the next Run
                    // starts that step again from its first statement.
                    foreach (var statement in _dataFactory.Steps[version - 1])
                        access.ExecuteCommand(statement);
                    // The time is recorded in local time.
                    access.ExecuteCommand("INSERT INTO [DBVersion] ([dbversion], [UpdateTime]) VALUES (@_Version, @_Time)",
                        new Parameters { { "_Version", version }, { "_Time", DateTime.Now } }, 30);
                    Logger.LogInformation("Database updated to version {Version}", version);
                }
            });
        }

        public void OptimizeDatabase()
        {
            // Splits the reindex resource on ';' and drops empty or whitespace-only pieces: "A;
            // B;\n" gives "A" and " B". Each statement gets its own Execute call and a 600-second
            // timeout, so when errors are only logged, one failure does not stop the rest.
            foreach (var statement in Resources.reindexQueries.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Where(s => !string.IsNullOrWhiteSpace(s)))
                _dbAccess.Execute(access => access.ExecuteCommand(statement, null, 600));
        }
    }
}

namespace PELDEBEX.ServerCluster.Session
{
    using PELDEBEX.ServerCluster.Database;

    public class SessionLong
    {
        public Guid SessionId { get; set; }
        public Guid UserId { get; set; }
    }

    public static class SessionOps
    {
        /// <summary>
        /// Each cell is cast directly to Guid, so the provider must return these columns as Guid
        /// values; the schema declares both NOT NULL.
        /// </summary>
        public static IList<SessionLong> ReadAll(Access access)
        {
            access.Query("SELECT [SessionId], [UserId] FROM [Session]", null, 30);
            return access.Result.Rows.Cast<DataRow>()
                .Select(row => new SessionLong { SessionId = (Guid)row["SessionId"], UserId = (Guid)row["UserId"] })
                .ToList();
        }
    }
}

namespace PELDEBEX.ServerCluster.Entity
{
    using PELDEBEX.ServerCluster.Database;

    public static class UserOps
    {
        /// <summary>
        /// The query has no ORDER BY, so the ids come in whatever order the database returns.
        /// </summary>
        public static IList<Guid> LoadAllAdminUserIds(Access access)
        {
            access.Query("SELECT [UserId] FROM [User] WHERE [IsAdmin] = 1", null, 30);
            return DataBroker.LoadList<Guid>(access);
        }
    }
}
