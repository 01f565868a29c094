/*
 * Runs the archiving workflow against a live PostGIS database, logged in as the data owner through
 * DbPostGIS. Each test class gets one ArchivingDatabase fixture, so archiving is installed once
 * per class and all its tests share that database. Tests that change data create their own table
 * first, so they do not disturb each other's rows. An archive instruction is queued in
 * ArchiveItems and run by its index; a null result means it worked. Old row versions are then
 * looked up in spatial_archive.arch_ plus the table name, where archive_reason marks updates (U)
 * and deletes (D).
 */
namespace PostgisArchiveManager.Tests
{
    using System;
    using System.Data;
    using System.Linq;
    using Xunit;

    /// <summary>A database on which the DB admin has already set archiving up.</summary>
    public class ArchivingDatabase<T> : PostGisDatabase<T>
    {
        /// <summary>
        /// xUnit builds a class fixture once, before the first test of its class, so every test
        /// here starts with archiving already set up.
        /// </summary>
        public ArchivingDatabase()
        {
            SetUpArchiving();
        }
    }

    /// <summary>
    /// xUnit runs test classes of the same collection one after another, so these classes never use
    /// the database server at the same time.
    /// </summary>
    [Collection("PostGIS")]
    public class TableListTests : IClassFixture<ArchivingDatabase<TableListTests>>
    {
        private readonly PostGisDatabase _db;

        public TableListTests(ArchivingDatabase<TableListTests> db)
        {
            _db = db;
        }

        [Fact]
        public void ListsOnlyTheOwnersSpatialTablesWithTheirArchivedState()
        {
            DbPostGIS dataOwner = _db.Login(_db.Owner, PostGisDatabase.OwnerPassword);
            DataTable tables = dataOwner.GetDataOwnersTables();

            Assert.Equal(new[] { "Schema", "Table", "Archived" }, new[] { tables.Columns[0].ColumnName, tables.Columns[1].ColumnName, tables.Columns[2].ColumnName });
            // Before any instruction has run, roads is listed as not archived, with the values in
            // schema, table, archived order.
            Assert.Contains(tables.Rows.Cast<DataRow>(), row => row.ItemArray.SequenceEqual(new object[] { "public", "roads", false }));
            // parcels exists in the fixture database but must never appear in the owner's list.
            Assert.DoesNotContain(tables.Rows.Cast<DataRow>(), row => row["Table"].Equals("parcels"));

            dataOwner.ArchiveItems.Add(new DbPostGIS.ArchiveInstruction("public", "roads", true));
            // A null report means the instruction succeeded; the new query below must then show
            // roads as archived.
            Assert.Null(dataOwner.ProcessSingleArchivingInstruction(0));
            Assert.Contains(dataOwner.GetDataOwnersTables().Rows.Cast<DataRow>(), row => row["Table"].Equals("roads") && row["Archived"].Equals(true));
        }

        [Fact]
        public void ListsATableWhoseNameStartsWithArch()
        {
            // Archive tables are named arch_ plus the table name, so this owner table shares their
            // prefix and must still be listed.
            _db.CreateOwnerTable("archaeology_sites", "geometry");
            DbPostGIS dataOwner = _db.Login(_db.Owner, PostGisDatabase.OwnerPassword);

            Assert.Contains(dataOwner.GetDataOwnersTables().Rows.Cast<DataRow>(), row => row["Table"].Equals("archaeology_sites"));
        }
    }

    [Collection("PostGIS")]
    public class ArchivingTests : IClassFixture<ArchivingDatabase<ArchivingTests>>
    {
        private readonly PostGisDatabase _db;

        public ArchivingTests(ArchivingDatabase<ArchivingTests> db)
        {
            _db = db;
        }

        /// <summary>Enables or disables archiving on one table as pages 4 and 5 do; returns the page 5 report.</summary>
        private string Process(DbPostGIS dataOwner, string table, bool archive)
        {
            // Clearing first leaves this one instruction in the list, so index 0 always refers to
            // it.
            dataOwner.ArchiveItems.Clear();
            dataOwner.ArchiveItems.Add(new DbPostGIS.ArchiveInstruction("public", table, archive));
            return dataOwner.ProcessSingleArchivingInstruction(0);
        }

        private void AsOwner(string sql)
        {
            // Runs the SQL on a new connection as the data owner, so triggers fire just as they
            // would for the owner's own edits.
            PostGisDatabase.Execute(_db.Name, _db.Owner, PostGisDatabase.OwnerPassword, sql);
        }

        private string ArchiveReasons(string table)
        {
            // string_agg ordered by arch_id keeps the rows in the order they were archived, and
            // coalesce turns the NULL given for zero rows into an empty string; an update of first
            // then a delete of second gives "U:first,D:second".
            return (string)_db.Scalar(string.Format("SELECT coalesce(string_agg(archive_reason || ':' || name, ',' ORDER BY arch_id), '') FROM spatial_archive.arch_{0}", table));
        }

        [Fact]
        public void EnabledTableKeepsOldRowsOnUpdateAndDelete()
        {
            // The tests rely on the new table holding rows named first and second.
            _db.CreateOwnerTable("rivers", "geometry");
            DbPostGIS dataOwner = _db.Login(_db.Owner, PostGisDatabase.OwnerPassword);
            Assert.Null(Process(dataOwner, "rivers", true));

            AsOwner("UPDATE rivers SET name = 'renamed' WHERE name = 'first'");
            AsOwner("DELETE FROM rivers WHERE name = 'second'");
            // An insert has no old version, so it adds nothing to the archive.
            AsOwner("INSERT INTO rivers (name) VALUES ('third')");

            Assert.Equal("U:first,D:second", ArchiveReasons("rivers"));
            // Rows written after archiving is enabled get previously_archived set to N.
            Assert.Equal("N", _db.Scalar("SELECT previously_archived FROM rivers WHERE name = 'third'"));
        }

        [Fact]
        public void EnabledTableWithCapitalsAndAReservedWordColumnKeepsOldRows()
        {
            // A quoted mixed-case table name and a column named with the reserved word order check
            // that names are quoted wherever archiving uses them.
            AsOwner("CREATE TABLE \"Footpaths\" (gid serial PRIMARY KEY, name text, \"order\" integer, geometry geometry(LineString, 27700))");
            AsOwner("INSERT INTO \"Footpaths\" (name, \"order\") VALUES ('first', 1)");
            DbPostGIS dataOwner = _db.Login(_db.Owner, PostGisDatabase.OwnerPassword);
            Assert.Null(Process(dataOwner, "Footpaths", true));

            AsOwner("UPDATE \"Footpaths\" SET \"order\" = 2");
            // The archive table keeps the name's capitals, and its row holds the value from before
            // the update.
            Assert.Equal(1, _db.Scalar("SELECT \"order\" FROM spatial_archive.\"arch_Footpaths\" WHERE archive_reason = 'U'"));
        }

        [Fact]
        public void DisabledTableStopsArchivingAndKeepsItsHistory()
        {
            _db.CreateOwnerTable("tracks", "geometry");
            DbPostGIS dataOwner = _db.Login(_db.Owner, PostGisDatabase.OwnerPassword);
            Assert.Null(Process(dataOwner, "tracks", true));
            AsOwner("DELETE FROM tracks WHERE name = 'first'");

            // Disabling must stop new rows from being archived while leaving arch_tracks and its
            // rows in place.
            Assert.Null(Process(dataOwner, "tracks", false));
            AsOwner("DELETE FROM tracks WHERE name = 'second'");

            // Only the delete made while archiving was on is in the history.
            Assert.Equal("D:first", ArchiveReasons("tracks"));
            Assert.Contains(dataOwner.GetDataOwnersTables().Rows.Cast<DataRow>(), row => row["Table"].Equals("tracks") && row["Archived"].Equals(false));
        }

        [Fact]
        public void EnablingATableWithAnotherGeometryColumnNameAddsTheSridConstraint()
        {
            // The geometry column is named geom here rather than geometry.
            _db.CreateOwnerTable("plots", "geom");
            DbPostGIS dataOwner = _db.Login(_db.Owner, PostGisDatabase.OwnerPassword);

            Assert.Null(Process(dataOwner, "plots", true));
            // The constraint keeps the name enforce_srid_geometry whatever the column is called;
            // count(*) returns bigint, hence 1L.
            Assert.Equal(1L, _db.Scalar("SELECT count(*) FROM pg_constraint WHERE conrelid = $1::regclass AND conname = $2", "spatial_archive.arch_plots", "enforce_srid_geometry"));
        }

        [Fact]
        public void AnIndexOutsideTheInstructionsThrows()
        {
            // Built directly rather than through Login, because the test only needs an instruction
            // list.
            DbPostGIS dataOwner = new DbPostGIS(PostGisDatabase.Host, PostGisDatabase.Port, _db.Name, _db.Owner, PostGisDatabase.OwnerPassword);
            dataOwner.ArchiveItems.Add(new DbPostGIS.ArchiveInstruction("public", "roads", true));

            // Index 1 is one past the single instruction.
            Assert.Throws<IndexOutOfRangeException>(() => dataOwner.ProcessSingleArchivingInstruction(1));
        }
    }
}
