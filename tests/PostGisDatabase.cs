/*
 * Gives each test class its own PostGIS database on the server named by the PG* environment
 * variables, with a data owner, a second role and two tables. The constructor does all setup as
 * the cluster admin, then as the owner, and each statement goes through Execute, which opens a
 * fresh connection, binds its values in order and returns the scalar result. Database and role
 * names come from Name and must be new in the cluster, since CREATE DATABASE and CREATE ROLE raise
 * an error for existing names.
 */
namespace PostgisArchiveManager.Tests
{
    using System;
    using Npgsql;
    using Xunit;

    // Roles are cluster-wide, so the database tests run one at a time.
    [CollectionDefinition("PostGIS")]
    public class PostGisCollection
    {
    }

    public class PostGisDatabase<T> : PostGisDatabase
    {
        /// <summary>
        /// PostgreSQL folds unquoted identifiers to lower case, so the name is lowered here to
        /// match; a class ArchiveTests gives database archivetests and role archivetests_owner.
        /// </summary>
        public PostGisDatabase() : base(typeof(T).Name.ToLowerInvariant())
        {
        }
    }

    /// <summary>
    /// A database of a test class's own on the server that tests/with-postgis.sh started:
    /// PostGIS, a data owner with public.roads (two rows), another role with public.parcels,
    /// and the cluster superuser as the DB admin.
    /// </summary>
    public class PostGisDatabase
    {
        /// <summary>
        /// Read once when the type is first used; Port is parsed with int.Parse on every Execute,
        /// so an unset PGPORT throws there.
        /// </summary>
        public static readonly string Host = Environment.GetEnvironmentVariable("PGHOST");
        public static readonly string Port = Environment.GetEnvironmentVariable("PGPORT");
        public static readonly string Admin = Environment.GetEnvironmentVariable("PGUSER");
        public static readonly string AdminPassword = Environment.GetEnvironmentVariable("PGPASSWORD");
        public const string OwnerPassword = "owner-password";

        public readonly string Name;
        public readonly string Owner;

        public PostGisDatabase(string name)
        {
            Name = name;
            Owner = name + "_owner";
            Execute("postgres", Admin, AdminPassword, string.Format("CREATE DATABASE {0}", Name));
            // The second role, Name_other, gets no LOGIN, so it can own objects but cannot
            // connect.
            Execute("postgres", Admin, AdminPassword, string.Format("CREATE ROLE {0} LOGIN PASSWORD '{1}'; CREATE ROLE {2}_other", Owner, OwnerPassword, Name));
            // Runs inside the new database, because extensions and schema grants are per database;
            // the grant lets the owner create tables in public.
            Execute(Name, Admin, AdminPassword, string.Format("CREATE EXTENSION postgis; GRANT CREATE ON SCHEMA public TO {0}", Owner));
            // parcels belongs to the other role, not the data owner.
            Execute(Name, Admin, AdminPassword, string.Format("CREATE TABLE parcels (gid serial PRIMARY KEY, geometry geometry(Polygon, 27700)); ALTER TABLE parcels OWNER TO {0}_other", Name));
            CreateOwnerTable("roads", "geometry");
        }

        /// <summary>Creates, as the data owner, a spatial table with a gid key and two rows.</summary>
        public void CreateOwnerTable(string table, string geometryColumn)
        {
            Execute(Name, Owner, OwnerPassword, string.Format("CREATE TABLE {0} (gid serial PRIMARY KEY, name text, {1} geometry(LineString, 27700))", table, geometryColumn));
            // The unnamed parameters added in Execute fill $1 to $4 in the order the values are
            // passed.
            Execute(Name, Owner, OwnerPassword, string.Format("INSERT INTO {0} (name, {1}) VALUES ($1, ST_GeomFromText($2, 27700)), ($3, ST_GeomFromText($4, 27700))", table, geometryColumn),
                    "first", "LINESTRING(0 0, 1 1)", "second", "LINESTRING(1 1, 2 2)");
        }

        /// <summary>A DbPostGIS that has logged in, as a page makes it.</summary>
        public DbPostGIS Login(string user, string password)
        {
            DbPostGIS db = new DbPostGIS(Host, Port, Name, user, password);
            Assert.True(db.TestConnection());
            return db;
        }

        public void SetUpArchiving()
        {
            Assert.True(Login(Admin, AdminPassword).SetUpArchiving(Owner));
        }

        public object Scalar(string sql, params object[] values)
        {
            return Execute(Name, Admin, AdminPassword, sql, values);
        }

        public static object Execute(string database, string user, string password, string sql, params object[] values)
        {
            string connectionString = new NpgsqlConnectionStringBuilder { Host = Host, Port = int.Parse(Port), Database = database, Username = user, Password = password }.ConnectionString;
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
                {
                    foreach (object value in values)
                    {
                        command.Parameters.Add(new NpgsqlParameter { Value = value });
                    }
                    // ExecuteScalar gives the first column of the first row, or null when there
                    // are no rows.
                    return command.ExecuteScalar();
                }
            }
        }
    }
}
