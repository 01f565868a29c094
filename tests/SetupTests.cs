/*
 * Tests the first-run setup. ValidateArchiveManager must be false until archiving has been set up
 * and true afterwards. SetUpArchiving is run by roles with different rights, and its log is
 * checked. The helper logs in both the data owner and the admin, gives the admin's DbPostGIS a log
 * file of its own, checks the result, and returns the log text.
 */
namespace PostgisArchiveManager.Tests
{
    using System;
    using System.IO;
    using Xunit;

    [Collection("PostGIS")]
    public class FirstRunTests : IClassFixture<PostGisDatabase<FirstRunTests>>
    {
        private readonly PostGisDatabase _db;

        public FirstRunTests(PostGisDatabase<FirstRunTests> db)
        {
            _db = db;
        }

        [Fact]
        public void ValidateArchiveManagerIsFalseUntilArchivingIsSetUp()
        {
            DbPostGIS dataOwner = _db.Login(_db.Owner, PostGisDatabase.OwnerPassword);
            Assert.False(dataOwner.ValidateArchiveManager());

            // The same dataOwner object is asked again after setup, so the check must read the
            // database's current state rather than a value taken at login.
            _db.SetUpArchiving();
            Assert.True(dataOwner.ValidateArchiveManager());
        }
    }

    [Collection("PostGIS")]
    public class SetupTests : IClassFixture<PostGisDatabase<SetupTests>>
    {
        private readonly PostGisDatabase _db;

        public SetupTests(PostGisDatabase<SetupTests> db)
        {
            _db = db;
        }

        /// <summary>Runs SetUpArchiving as page 3 does, with a log file of its own; returns the log.</summary>
        private string SetUpArchiving(string admin, string password, bool expected)
        {
            DbPostGIS dataOwner = _db.Login(_db.Owner, PostGisDatabase.OwnerPassword);
            DbPostGIS dbAdmin = _db.Login(admin, password);
            // A GUID in the name gives each call its own file, so one run's log cannot mix with
            // another's.
            LogFile logFile = new LogFile("Setup " + Guid.NewGuid());
            dbAdmin.Logfile = logFile;

            // Setup is run by the admin on behalf of the owner's user name.
            Assert.Equal(expected, dbAdmin.SetUpArchiving(dataOwner.User));

            // The log is detached and closed before it is read, so nothing is written to it after
            // the read.
            dbAdmin.Logfile = null;
            logFile.Close();
            return File.ReadAllText(logFile.FileName);
        }

        [Fact]
        public void SetUpBySuperuserCreatesSchemasAndHidesThePassword()
        {
            string log = SetUpArchiving(PostGisDatabase.Admin, PostGisDatabase.AdminPassword, true);

            Assert.Equal(2L, _db.Scalar("SELECT count(*) FROM information_schema.schemata WHERE schema_name IN ('spatial_archive', 'archive_metadata')"));
            Assert.Equal("archive_metadata.archive_metadata", _db.Scalar("SELECT to_regclass('archive_metadata.archive_metadata')::text"));
            // The statement that creates the role is logged with the password replaced by
            // asterisks.
            Assert.Contains("CREATE ROLE archive_manager LOGIN PASSWORD '******' SUPERUSER", log);
            Assert.DoesNotContain("<archive-manager-password>", log);
        }

        [Fact]
        public void SetUpByAdminWithoutCreateRoleFails()
        {
            // Roles are shared across the whole PostgreSQL cluster, so this one is created from
            // the postgres database; it lacks CREATEROLE, so setup must return false.
            PostGisDatabase.Execute("postgres", PostGisDatabase.Admin, PostGisDatabase.AdminPassword, "CREATE ROLE setup_plain_admin LOGIN PASSWORD 'plain-password'");

            SetUpArchiving("setup_plain_admin", "plain-password", false);
        }

        [Fact]
        public void SetUpByAdminWithoutCreateOnTheDatabaseFailsThroughThePermissionBranch()
        {
            PostGisDatabase.Execute("postgres", PostGisDatabase.Admin, PostGisDatabase.AdminPassword, "CREATE ROLE setup_createrole_admin LOGIN CREATEROLE PASSWORD 'createrole-password'");
            // With CREATE on the database taken from PUBLIC, this admin can create roles but not
            // schemas, so setup fails and the log must hint at the missing permission.
            _db.Scalar(string.Format("REVOKE CREATE ON DATABASE {0} FROM PUBLIC", _db.Name));

            string log = SetUpArchiving("setup_createrole_admin", "createrole-password", false);
            Assert.Contains("Does setup_createrole_admin have CREATE permission on the database?", log);
        }
    }
}
