/*
 * Tests the schema update and the data access around it, all against one shared app database.
 * Update.Run is run twice from an empty schema, then run on a database where one step is bound to
 * fail. The version query is tried with its table gone, and sessions, admin user ids and server
 * settings are read back. Most tests start from Db.Reset, which runs the update and empties the
 * user, session and setting tables, so each test begins from a known state.
 */
using System;
using System.Linq;
using PELDEBEX.ServerCluster.Application;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.Session;
using Xunit;

namespace PELDEBEX.ServerCluster.Personal.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void Update_creates_the_schema_once()
        {
            // Drops every table the update is expected to create, including the two in the
            // [PELDEBEX.ServerCluster@CFG] schema, so the first Run builds the schema from
            // nothing.
            Db.Execute("DROP TABLE IF EXISTS [DBVersion], [User], [Session], [ServerSetting], [PELDEBEX.ServerCluster@CFG].[cfg_InstalledSchemaVersion], [PELDEBEX.ServerCluster@CFG].[cfg_WorkSpaceProperty]");

            new Update(new DBAccess(true), new UpdateDataFactory()).Run();
            // The second run must find the versions already recorded and add none: the count below
            // is 2, not 4.
            new Update(new DBAccess(true), new UpdateDataFactory()).Run();

            Assert.Equal(2, Db.Scalar<int>("SELECT COUNT(*) FROM [DBVersion]"));
            Assert.Equal(2, new DatabaseVersionController().Get());
            // The workspace property table must exist after the update, since the count would fail
            // otherwise, but must hold no rows.
            Assert.Equal(0, Db.Scalar<int>("SELECT COUNT(*) FROM [PELDEBEX.ServerCluster@CFG].[cfg_WorkSpaceProperty]"));
            // The log is cleared here so that only a failure during OptimizeDatabase can make the
            // last assert fail.
            Logged.Clear();
            new Update(new DBAccess(false), new UpdateDataFactory()).OptimizeDatabase();
            Assert.False(Logged.Has("Database statement failed"));
        }

        [Fact]
        public void A_failed_step_stops_the_update_and_is_not_recorded()
        {
            Db.Reset();
            // With the version 2 row gone the update tries that step again, and with ServerSetting
            // dropped the run is expected to throw.
            Db.Execute("DROP TABLE [ServerSetting]; DELETE FROM [DBVersion] WHERE [dbversion] = 2");

            Assert.ThrowsAny<Exception>(() => new Update(new DBAccess(true), new UpdateDataFactory()).Run());

            // The step that threw must not be recorded, so the highest version stays 1.
            Assert.Equal(1, Db.Scalar<int>("SELECT MAX(dbversion) FROM [DBVersion]"));
            // Leaves the database at version 1 without these tables as well; the next Db.Reset
            // runs the update from there.
            Db.Execute("DROP TABLE [User], [Session]");
        }

        [Fact]
        public void DatabaseVersion_fails_when_the_database_cannot_answer()
        {
            Db.Reset();
            // Renaming rather than dropping keeps the version rows, and the finally block puts
            // them back so later tests still see version 2.
            Db.Execute("RENAME TABLE [DBVersion] TO [DBVersionAway]");
            try
            {
                // Assert.Throws needs exactly ApplicationException, and the message must match to
                // the character.
                var error = Assert.Throws<ApplicationException>(() => new DatabaseVersionController().Get());
                Assert.Equal("Cannot get database version.", error.Message);
            }
            finally
            {
                Db.Execute("RENAME TABLE [DBVersionAway] TO [DBVersion]");
            }
        }

        [Fact]
        public void Sessions_and_admins_are_read_as_stored()
        {
            Db.Reset();
            using (var access = Access.NewAccess(DataSourceKey.AppDataSourceKey))
            {
                // Empty tables must give empty results, not null, since Assert.Empty fails on
                // null.
                Assert.Empty(SessionOps.ReadAll(access));
                Assert.Empty(UserOps.LoadAllAdminUserIds(access));
            }
            Guid admin = Guid.NewGuid(), user = Guid.NewGuid(), session = Guid.NewGuid();
            // Each parameter name matches its placeholder without the @. The third User column is
            // 1 only for the admin, and the one session belongs to the non-admin user.
            Db.Execute("INSERT INTO [User] VALUES (@_Admin, 'admin', 1), (@_User, 'user', 0); INSERT INTO [Session] VALUES (@_Session, @_User, NOW())",
                new Parameters { { "_Admin", admin }, { "_User", user }, { "_Session", session } });

            using (var access = Access.NewAccess(DataSourceKey.AppDataSourceKey))
            {
                var sessions = SessionOps.ReadAll(access);
                // Single fails if more than one session comes back, and the tuple checks both ids
                // in one assert.
                Assert.Equal((session, user), (sessions.Single().SessionId, sessions.Single().UserId));
                // Only the user stored with 1 must come back as an admin.
                Assert.Equal(new[] { admin }, UserOps.LoadAllAdminUserIds(access));
            }
        }

        [Fact]
        public void A_server_setting_is_read_or_null()
        {
            Db.Reset();
            // A missing key must still give an object whose Value is null; a null object would
            // throw here instead.
            Assert.Null(new ServerSettingDao().Get("ENCRYPT_DEPOT_PASSWORD").Value);

            Db.Execute("INSERT INTO [ServerSetting] VALUES ('ENCRYPT_DEPOT_PASSWORD', 'false')");

            // The value comes back as the stored text "false", not as a bool.
            Assert.Equal("false", new ServerSettingDao().Get("ENCRYPT_DEPOT_PASSWORD").Value);
        }
    }
}
