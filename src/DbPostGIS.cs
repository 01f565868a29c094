/*
 * Sets up and runs row-history archiving for PostGIS tables in a PostgreSQL database through
 * Npgsql, working as two identities: the connected user, and a second instance of this class that
 * logs in as the archive manager role. SetUpArchiving creates the archive schema, the roles and
 * the metadata schema and table, then checks them with ValidateArchiveManager. For each table in
 * ArchiveItems, enabling adds history columns, clones an empty archive table, writes a trigger
 * function and trigger, and records a metadata row; disabling drops the trigger and the metadata
 * row. The three SQL helpers open the connection when needed and close it in a finally block, so
 * no statement depends on a connection left open by an earlier one. Single-statement errors are
 * logged and kept in ExceptionMessage, and the multi-step methods return the first message they
 * meet.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Windows;
using System.Text;

using System.Data.Common;

using Npgsql;
using System.Windows.Controls;

namespace PostgisArchiveManager
{
    /// <summary>
    /// Holds the connection details for one login plus a list of archiving instructions.
    /// Archive-manager work runs through further instances built with the same host, port and
    /// database but the fixed archive manager credentials.
    /// </summary>
    public class DbPostGIS
    {
        /// <summary>
        /// Built lazily by Connection() and then reused, so changing Host, Port or the other
        /// properties after the first call does not affect the cached connection.
        /// </summary>
        private DbConnection _connection;

        private string _host;
        private string _port;
        private string _dbName;
        private string _user;
        private string _pw;
        /// <summary>
        /// Login used by every archive-manager instance. SetUpArchiving creates this role and sets
        /// its password, and ValidateArchiveManager, GetDataOwnersTables and both Process methods
        /// connect with it.
        /// </summary>
        private static string _archive_management_user = "archive_manager";
        private static string _archive_management_user_password = "<archive-manager-password>";
        /// <summary>
        /// The metadata schema and table share one name, so statements refer to
        /// archive_metadata.archive_metadata.
        /// </summary>
        private static string _metadata_schema = "archive_metadata";
        private static string _metadata_table = "archive_metadata";
        /// <summary>
        /// Also used as the name of the NOLOGIN role that SetUpArchiving creates to own this
        /// schema. It is written into SQL unquoted, which works because the name is lower case.
        /// </summary>
        private static string _archive_schema = "spatial_archive";
        
        /// <summary>
        /// Static, so setting Logfile on one instance also gives logging to the archive-manager
        /// instances created inside this class. Null turns logging off, since every write is
        /// guarded by a null check.
        /// </summary>
        private static LogFile _logfile = null;
        /// <summary>
        /// Static and only ever set to true, by the privilege fallbacks in SetUpArchiving. Once set
        /// it stays true for the rest of the process and makes SetUpArchiving grant the archive
        /// manager role to the connected user.
        /// </summary>
        private static bool _runningOnAWS = false;

        /// <summary>
        /// Message of the last failed ExecuteNonQuery on this instance. That method clears it at
        /// the start of each call, and an error ignored as "already exists" leaves it null, so
        /// callers read it straight after each call.
        /// </summary>
        public string ExceptionMessage = null;

        /// <summary>
        /// Archive-manager instance that exists only while ProcessArchivingInstructions or
        /// ProcessSingleArchivingInstruction runs. AddArchiving, CreateArchiveTable and
        /// RemoveArchiving dereference it, so they must be reached through those two methods.
        /// </summary>
        private DbPostGIS _archMan;

        /// <summary>
        /// Caption for message boxes: the assembly name with dots turned into spaces, so a name
        /// such as Archive.Manager becomes "Archive Manager".
        /// </summary>
        private static string _appName = Application.ResourceAssembly.GetName().Name.Replace(".", " ");

        /// <summary>
        /// One per table. Archive true asks for archiving to be enabled on Schema.TableName; false
        /// asks for it to be removed.
        /// </summary>
        public class ArchiveInstruction
        {
            private string _schema;
            private string _tableName;
            private bool _archive;

            
            public ArchiveInstruction(string Schema, string TableName, bool Archive)
            {
                _schema = Schema;
                _tableName = TableName;
                _archive = Archive;
            }


            public string Schema
            {
                get
                {
                    return _schema;
                }
                set
                {
                    _schema = value;
                }
            }
            
            public string TableName
            {
                get
                {
                    return _tableName;
                }
                set
                {
                    _tableName = value;
                }
            }


            public bool Archive
            {
                get
                {
                    return _archive;
                }
                set
                {
                    _archive = value;
                }
            }
        }

        /// <summary>
        /// Filled by the caller through ArchiveItems and walked in list order. It stays null when
        /// the parameterless constructor is used.
        /// </summary>
        List<ArchiveInstruction> _archiveItems;

        /// <summary>
        /// Leaves every field unset, including the instruction list, which
        /// ProcessSingleArchivingInstruction then rejects with an exception.
        /// </summary>
        public DbPostGIS()
        {
        }


    /// <summary>
    /// Port is kept as text and parsed only when the connection is built, so a bad port is reported
    /// by Connection(), not here.
    /// </summary>
    public DbPostGIS(string Host, string Port, string Database, string User, string Password)
        {
            _host = Host;
            _port = Port;
            _dbName = Database;
            _user = User;
            _pw = Password;
            _archiveItems = new List<ArchiveInstruction>();
        }

        #region properties
        public string Host
        {
            get
            {
                return _host;
            }
            set
            {
                _host = value;
            }
        }

        public string Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }

        public string DbName
        {
            get
            {
                return _dbName;
            }
            set
            {
                _dbName = value;
            }
        }

        public string User
        {
            get
            {
                return _user;
            }
            set
            {
                _user = value;
            }
        }

        public string PW
        {
            get
            {
                return _pw;
            }
            set
            {
                _pw = value;
            }
        }

        /// <summary>
        /// Reads and writes the static log, so the value is shared by every instance, including the
        /// archive-manager ones.
        /// </summary>
        public LogFile Logfile
        {
            set { _logfile = value; }
            get { return _logfile; }
        }

        /// <summary>
        /// Only the reference is read-only. Callers add instructions to the returned list before
        /// calling the Process methods.
        /// </summary>
        public List<ArchiveInstruction> ArchiveItems
        {
            get
            {
                return _archiveItems;
            }
        }

        

        #endregion


        // get a database connection 
        public DbConnection Connection()
        {
            // Example: Host db1, empty Port, user u and database gis build a connection string
            // without a port, so Npgsql's default port is used. A Port of "5433" is added as the
            // integer 5433.
            if (_connection == null)
            {
                string ConnectionString= null;

                // A port that is not a whole number makes int.Parse throw here, before any
                // connection object is cached.
                if (string.IsNullOrWhiteSpace(_port))
                {
                    ConnectionString= new NpgsqlConnectionStringBuilder { Host = _host, Username = _user, Password = _pw, Database = _dbName }.ConnectionString;
                }
                else
                {
                    ConnectionString = new NpgsqlConnectionStringBuilder { Host = _host, Port = int.Parse(_port), Username = _user, Password = _pw, Database = _dbName }.ConnectionString;
                }

                // Created but not opened; each caller opens it when it needs to.
                _connection = new NpgsqlConnection(ConnectionString);
            }

            return _connection;
        }

        public bool TestConnection()
        {
            // Opens and closes the cached connection once. Any failure is shown to the user in a
            // message box, and the method returns false rather than throwing.
            bool test = false;


            try
            {
                DbConnection conn= Connection();
                conn.Open();                
                conn.Close();
                test = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, _appName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            

            return test;
        }

        public DataAdapter DataAdapter()
        {
            // Always a new NpgsqlDataAdapter. GetDataTable casts it to DbDataAdapter so it can set
            // the select command.
            DataAdapter adpt= new NpgsqlDataAdapter();

            return adpt;
        }

        // escape a value for use inside a quoted SQL literal
        private static string SqlLiteral(string value)
        {
            // Doubles each single quote so the value can sit between quotes in SQL text; for
            // example O'Neil becomes O''Neil. Null stays null, which string.Format writes as
            // nothing.
            return value == null ? null : value.Replace("'", "''");
        }

        // write a name as an SQL identifier, double-quoted
        private static string SqlIdentifier(string name)
        {
            // Null and empty names are returned unchanged, without quotes.
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            // Always quoted, so capitals are kept and reserved words such as order are names. For
            // example, roads becomes "\"roads\"", Roads becomes "\"Roads\"" and a"b becomes
            // "\"a\"\"b\"".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        #region executing Sql


        private DataTable GetDataTable(string sql)
        {
            // Runs a query on this instance's connection and returns its rows, or null when the
            // command could not be built or the query failed. A query failure is also logged and
            // shown in a message box.
            DataTable dt = new DataTable();

            DbCommand cmdSQL= null;

            try
            {
                cmdSQL = _connection.CreateCommand();
                cmdSQL.CommandText = sql;
                cmdSQL.CommandType = CommandType.Text;
                cmdSQL.CommandTimeout = 60;

                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }

            }
            catch (Exception ex)
            {
                dt = null;
                if (_logfile != null)
                {
                    _logfile.Write(ex.Message);
                }
            }

            // cmdSQL is null only when CreateCommand threw; dt is then already null and is
            // returned as is.
            if (cmdSQL != null)
            {
                DbDataAdapter adapter = (DbDataAdapter)DataAdapter();

                adapter.SelectCommand = cmdSQL;

                try
                {
                    // Opens only when needed, so a caller that opened the connection first does
                    // not trigger a second Open.
                    if (_connection.State != ConnectionState.Open)
                    {
                        _connection.Open();
                    }
                
                    adapter.Fill(dt);
                }
                catch (Exception ex1)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex1.Message);
                    }

                    MessageBox.Show(ex1.Message, _appName, MessageBoxButton.OK, MessageBoxImage.Stop);
                    dt = null;
                }
                finally
                {
                    // Closes whatever the outcome, so even a connection the caller opened itself
                    // is closed after the first query.
                    _connection.Close();
                }
               
            }
            return dt;
        }

        private Object ExecuteScalar(string sql)
        {
            // Returns the first column of the first row, or null when the command or query fails.
            // A query failure is shown in a message box, but unlike ExecuteNonQuery this method
            // does not set ExceptionMessage.
            Object rv = null;
            DbCommand cmdSQL = null;

            try
            {
                cmdSQL = _connection.CreateCommand();
                cmdSQL.CommandText = sql;
                cmdSQL.CommandType = CommandType.Text;
                cmdSQL.CommandTimeout = 60;

                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }
            }
            catch (Exception ex)
            {
                if (_logfile != null)
                {
                    _logfile.Write(ex.Message);
                }
            }

            if (cmdSQL != null)
            {
                try
                {
                    if (_connection.State != ConnectionState.Open)
                    {
                        _connection.Open();
                    }
                    rv = cmdSQL.ExecuteScalar();
                }
                catch (Exception ex1)
                {
                    MessageBox.Show(ex1.Message, _appName, MessageBoxButton.OK, MessageBoxImage.Stop);
                }
                finally
                {
                    _connection.Close();
                }
            }

            return rv;
        }

        private int ExecuteNonQuery(string sql, bool IgnoreAlreadyExists = true)
        {
            // Returns the row count reported by the driver, or -1 on any failure. With
            // IgnoreAlreadyExists true, an error whose message contains "already exists" still
            // returns -1 but is neither logged nor stored, so reruns of CREATE and ADD COLUMN
            // steps report no error.
            int rv = -1;

            // Cleared first, so after the call the field reflects this statement alone.
            ExceptionMessage = null;

            DbCommand cmdSQL = null;

            try
            {
                cmdSQL = _connection.CreateCommand();
                cmdSQL.CommandText = sql;
                cmdSQL.CommandType = CommandType.Text;
                cmdSQL.CommandTimeout = 60;
            }
            catch (Exception ex)
            {
                if (_logfile != null)
                {
                    _logfile.Write(ex.Message);
                }
                
                ExceptionMessage= ex.Message;
                // Returns before any Open when no command could be made, leaving the connection as
                // it was.
                return rv; 
            }

            try
            {
                if (_connection.State != ConnectionState.Open)
                {
                    _connection.Open();
                }

                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }

                rv = cmdSQL.ExecuteNonQuery();

                cmdSQL.Dispose();
            }

            catch (Exception ex1)
            {
                // Both operands are evaluated with &. The error is kept unless it is an "already
                // exists" error and ignoring is on; for example, a duplicate-column error is
                // dropped and a permission error is kept.
                if (!(ex1.Message.Contains("already exists") & IgnoreAlreadyExists))
                {

                    if (_logfile != null)
                    {
                        _logfile.Write(ex1.Message);
                    }
                    
                    ExceptionMessage = ex1.Message;
                }
                
                rv = -1;
            }
            finally
            {
                // Closed only if still open, since a failed Open leaves nothing to close.
                if (_connection.State == ConnectionState.Open)
                {
                    _connection.Close();
                }               
            }

            return rv;
        }
        #endregion

        public bool ValidateArchiveManager()
        {
            // Returns true only when the archive manager can log in, both schemas and the metadata
            // table exist, and the caller's own login can see the metadata table. Each failed
            // check is logged, and the remaining checks still run.
            bool Valid = true;

            // A separate instance, so the first three checks run under the archive manager login
            // rather than the caller's.
            DbPostGIS archMan = new DbPostGIS(_host, _port, _dbName, _archive_management_user, _archive_management_user_password);

            try
            {
                archMan.Connection().Open();

                string sql;

                // LIKE without % compares the whole name, though each underscore in the name
                // matches any single character.
                sql= string.Format("SELECT EXISTS ( SELECT 1 FROM information_schema.schemata WHERE schema_name LIKE '{0}')", _archive_schema);	
                // A null result from a failed query cannot be unboxed to bool and throws; the
                // catch below turns that into Valid = false and skips the later checks in this
                // block.
                if (!((System.Boolean)(archMan.ExecuteScalar(sql))))
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(string.Format("Schema {0} does not exist", _archive_schema));
                    }
                    Valid = false;
                }

                sql = string.Format("SELECT EXISTS ( SELECT 1 FROM information_schema.schemata WHERE schema_name LIKE '{0}')", _metadata_schema);
                if (!((System.Boolean)(archMan.ExecuteScalar(sql))))
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(string.Format("Schema {0} does not exist", _metadata_schema));
                    }
                    Valid = false;
                }
             
                sql = string.Format("SELECT EXISTS ( SELECT 1 FROM information_schema.tables WHERE table_schema = '{0}' AND table_name = '{1}')", _metadata_schema, _metadata_table);
                if (!((System.Boolean)(archMan.ExecuteScalar(sql))))
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(string.Format("Table {0}.{1} does not exist", _metadata_schema, _metadata_table));
                    }
                    Valid = false;
                }

                archMan.Connection().Close();
            }
            catch (Exception ex)
            {
                if (_logfile != null)
                {
                    _logfile.Write(ex.Message);
                }
                Valid = false;
            }

            // check connected user has permission to access metadata
            string sql1;

            sql1 = string.Format("SELECT EXISTS ( SELECT 1 FROM information_schema.tables WHERE table_schema = '{0}' AND table_name = '{1}')", _metadata_schema, _metadata_table);
            // This runs on the caller's own connection rather than the archive manager's.
            // information_schema.tables lists only tables the current user has some privilege on,
            // so this tests access, not just existence. A null from a failed query counts as no
            // access.
            if (!((System.Boolean)(ExecuteScalar(sql1) ?? false)))
            {
                if (_logfile != null)
                {
                    _logfile.Write(string.Format("Table {0}.{1} does not exist", _metadata_schema, _metadata_table));
                }
                Valid = false;
            }
            return Valid;
        }

        public bool SetUpArchiving(string DataOwnerUser)
        {
            // Runs as a role able to create roles and schemas, with DataOwnerUser as the login
            // that owns data and uses archiving. One command is reused for every statement, each
            // statement is logged before it runs, and most failures are logged and passed over.
            // Setup stops early on a permission error from the first CREATE ROLE, when the archive
            // schema cannot be created even on retry, or when creating the archive manager fails
            // for a reason other than the role already existing.
            bool result = false;

            if (_logfile != null)
            {
                // The blank line separates this run from earlier entries in the shared log.
                _logfile.Write(string.Empty);
                _logfile.Write(string.Format("Setting up archiving. DBA: {0}, Data Owner: {1}", _user, DataOwnerUser));
            }



            // Builds a comma-separated list of every user schema, such as "public", "roads", "My
            // Data", followed by the archive schema. GRANT ALL ON SCHEMA then covers them all in
            // one statement.
            string schemaString = SchemaString() + ", " + _archive_schema;

            // Cleared only when the first CREATE ROLE is refused for lack of permission. It then
            // skips every step after the role grant below and makes the method return false
            // without validating.
            bool proceed = true;

            // SchemaString above has already run and closed the connection. It is opened here and
            // stays open for the rest of the method, because the statements below call the command
            // directly instead of going through the helpers that close after each statement.
            if (_connection.State != ConnectionState.Open)
            {
                _connection.Open();
            }
            
            string sql = null;
            DbCommand cmdSQL = null;

            try
            {
                cmdSQL = _connection.CreateCommand();
                cmdSQL.CommandText = sql;
                cmdSQL.CommandType = CommandType.Text;
                cmdSQL.CommandTimeout = 60;

            }
            catch (Exception ex)
            {
                result = false;

                if (_logfile != null)
                {
                    _logfile.Write(ex.Message);
                }
            }
            //**************************************
            // create archive role
            //**************************************
            sql = string.Format("CREATE ROLE {0} NOLOGIN", _archive_schema);
            // The role has the same name as the archive schema, cannot log in, and owns the
            // archive schema created below.
            if (_logfile != null)
			{
			 _logfile.Write(sql);
			}
            try
            {
                cmdSQL.CommandText = sql;
                cmdSQL.ExecuteNonQuery();
            }
            catch (Exception ex1)
            {
                // Only a permission error stops setup. A role left by an earlier run is passed
                // over silently, and any other error is logged.
                if (ex1.Message.Contains("permission denied"))
                {
                    proceed = false;

                    MessageBox.Show(string.Format("User {0} does not have sufficient permission", _user), _appName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    if (!ex1.Message.Contains("already exists"))
                    {
                        if (_logfile != null)
                        {
                            _logfile.Write(ex1.Message);
                        }
                    }
                }
            }

            // grant archive schema to dba if required so dba can create archive schema
            sql = string.Format("GRANT {0} TO {1}", _archive_schema, SqlIdentifier(_user));
            if (_logfile != null)
            {
                _logfile.Write(sql);
            }
            // Failure here is only logged. PostgreSQL requires the connected user to be a member
            // of the role before it can create a schema with AUTHORIZATION naming that role,
            // unless the user is a superuser.
            try
            {
                cmdSQL.CommandText = sql;
                cmdSQL.ExecuteNonQuery();
            }
            catch (Exception exRole)
            {
                if (_logfile != null)
                {
                    _logfile.Write(exRole.Message);
                }    
            }

            // Everything up to the final close runs only when the first CREATE ROLE was not
            // refused for permission.
            if (proceed)
            {
                // create archive schema and make it own by the archive role
                sql = string.Format("CREATE SCHEMA IF NOT EXISTS {0} AUTHORIZATION {0}", _archive_schema);
                if (_logfile != null)
			    {
			        _logfile.Write(sql);
			    }
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex2)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex2.Message);
                    }
                    // 42501 is PostgreSQL's insufficient-privilege code, which Npgsql puts at the
                    // start of the message. In that case the same statement is run again; on
                    // success the role grant is repeated and the AWS flag is set, and a second
                    // failure closes the connection and ends setup with false.
                    if (ex2.Message.StartsWith("42501:"))
                    {
                        try
                        {
                            cmdSQL.CommandText = sql;
                            cmdSQL.ExecuteNonQuery();
                            
                            // grant archive schema to dba if required so dba can create archive schema
                            sql = string.Format("GRANT {0} TO {1}", _archive_schema, SqlIdentifier(_user));
                            if (_logfile != null)
                            {
                                _logfile.Write(sql);
                            }
                            cmdSQL.CommandText = sql;
                            cmdSQL.ExecuteNonQuery();

                            _runningOnAWS = true;
                            
                        }
                        catch (Exception ex3)
                        {
                            if (_logfile != null)
                            {
                                _logfile.Write(ex3.Message);
                                _logfile.Write(string.Format("Does {0} have CREATE permission on the database?", _user));
                            }
                            _connection.Close();
                            return false;
                        }
                    }
                }


                // grant ALL on public and archive schema to archive role
                sql = string.Format("GRANT ALL ON SCHEMA {0} TO {1}", schemaString, _archive_schema);
                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }
                // Example: with schemas public and roads, this runs GRANT ALL ON SCHEMA "public",
                // "roads", spatial_archive TO spatial_archive. Any error is only logged.
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex4)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex4.Message);
                    }
                }

                // grant all on archive schema to data owner
                sql = string.Format("GRANT ALL ON SCHEMA {0} TO {1}", _archive_schema, SqlIdentifier(DataOwnerUser));
                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex5)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex5.Message);
                    }
                }

                // hide the password string in the stuff we write to log
                string sql_lg;


                // create the archive manager role
                sql = string.Format("CREATE ROLE {0} LOGIN PASSWORD '{1}' SUPERUSER", _archive_management_user, _archive_management_user_password);
                if (_logfile != null)
                {
                    sql_lg = sql.Replace(_archive_management_user_password, "******");
                    _logfile.Write(sql_lg);
                }
                // Creates the login that every archive-manager instance uses. A role left by an
                // earlier run lands in the catch below with an "already exists" message.
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex6)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex6.Message);
                    }

                    // When SUPERUSER is refused, the role is created with CREATEROLE instead and
                    // given the rds_superuser role, and setup goes on. If that grant fails, a role
                    // just created is dropped again so a later run starts clean.
                    if (ex6.Message.StartsWith("42501:"))
                    {
                        // SUPERUSER failed - a common reason for this is configuration on AWS
                        bool rolecreated = false;

                        // try creating the user withotu superuser
                        sql = string.Format("CREATE ROLE {0} LOGIN PASSWORD '{1}' INHERIT CREATEROLE CONNECTION LIMIT -1", _archive_management_user, _archive_management_user_password);
                        try
                        {
                            if (_logfile != null)
                            {
                                sql_lg = sql.Replace(_archive_management_user_password, "******");
                                _logfile.Write(sql_lg);
                            }
                            cmdSQL.CommandText = sql;
                            cmdSQL.ExecuteNonQuery();
                            rolecreated = true;

                            // success - but we need to grant rds_superuser to the new role because we're on AWS
                            sql = string.Format("GRANT rds_superuser TO {0}", _archive_management_user);
                            if (_logfile != null)
                            {
                                _logfile.Write(sql);
                            }
                            cmdSQL.CommandText = sql;
                            cmdSQL.ExecuteNonQuery();
                            _runningOnAWS = true;
                        }
                        catch (Exception ex16)
                        {
                            if (_logfile != null)
                            {
                                _logfile.Write(ex16.Message);
                            }

                            // I we created the role and failed ot GRANT it then try to drop it
                            if (!ex16.Message.Contains("already exists"))
                            {
                                if (rolecreated)
                                {
                                    sql = string.Format("DROP ROLE {0}", _archive_management_user);
                                    if (_logfile != null)
                                    {
                                        _logfile.Write(sql);
                                    }
                                    try
                                    {
                                        cmdSQL.CommandText = sql;
                                        cmdSQL.ExecuteNonQuery();
                                    }
                                    catch (Exception ex20)
                                    {
                                        if (_logfile != null)
                                        {
                                            _logfile.Write(ex20.Message);
                                        }
                                    }
                                }
                                _connection.Close();
                                return false;
                            }                          
                        }
                    }
                    // Without the fallback, only a role left by an earlier run lets setup go on.
                    else if (!ex6.Message.Contains("already exists"))
                    {
                        if (_logfile != null)
                        {
                            _logfile.Write(ex6.Message);
                        }                        
                        _connection.Close();
                        return false;
                    }

                }
                // Runs whether the role was just created or already existed, so the stored
                // password matches the one this class logs in with.
                sql = string.Format("ALTER ROLE {0} WITH PASSWORD '{1}'", _archive_management_user, _archive_management_user_password);
                if (_logfile != null)
                {
                    sql_lg = sql.Replace(_archive_management_user_password, "******");
                    _logfile.Write(sql_lg);
                }
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex7)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex7.Message);
                    }
                }

                // Set only when one of the 42501 fallbacks above succeeded.
                if (_runningOnAWS)
                {
                    // its just possible we need to grant the archive role too
                    sql = string.Format("GRANT {0} TO {1}", _archive_management_user, SqlIdentifier(_user));
                    try
                    {
                        cmdSQL.CommandText = sql;
                        cmdSQL.ExecuteNonQuery();
                    }
                    catch (Exception ex15)
                    {
                        if (_logfile != null)
                        {
                            _logfile.Write(ex15.Message);
                        }
                    }
                }

                // create and own the metadata schema
                sql = string.Format("CREATE SCHEMA IF NOT EXISTS {0} AUTHORIZATION {1}", _metadata_schema, _archive_management_user);
                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex7)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex7.Message);
                    }
                }

                // create metadata table
                StringBuilder sbSql = new StringBuilder();

                // One row per archived base table, holding the names of its archive table, spatial
                // index and trigger and the date archiving started. CreateArchiveTable inserts
                // these rows, GetDataOwnersTables tests for them, and RemoveArchiving reads and
                // deletes them.
                sbSql.AppendFormat("CREATE TABLE IF NOT EXISTS {0}.{1} (", _metadata_schema, _metadata_table);
                sbSql.Append("base_schema varchar (255), ");
                sbSql.Append("base_table_name varchar(255), ");
                sbSql.Append("archive_schema varchar(255), ");
                sbSql.Append("archive_table_name varchar(255), ");
                sbSql.Append("archive_index_name varchar(255), ");
                sbSql.Append("trigger_name varchar(255), ");
                sbSql.Append("archive_started_date date, ");
                // The key on schema and table name allows only one row per base table.
                sbSql.Append("PRIMARY KEY (base_schema, base_table_name))");

                sql = sbSql.ToString();
                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex7)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex7.Message);
                    }
                }

                // CREATE TABLE ran as the connected user, who therefore owns the table; ownership
                // moves to the archive manager here, and any failure is only logged.
                sql = string.Format("ALTER TABLE {0}.{1} OWNER TO {2}", _metadata_schema, _metadata_table, _archive_management_user);
                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex7)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex7.Message);
                    }
                }

                // Both the archive manager and the data owner get full rights on the metadata
                // schema; DataOwnerUser is quoted, but the archive manager name is lower case and
                // used as is.
                sql = string.Format("GRANT ALL ON SCHEMA {0} TO {1}, {2}", _metadata_schema, _archive_management_user, SqlIdentifier(DataOwnerUser));
                
                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex8)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex8.Message);
                    }
                }
                
                sql = string.Format("GRANT ALL ON SCHEMA {0} TO {1}", schemaString, _archive_management_user);
                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex9)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex9.Message);
                    }
                }

                // geometry_columns is the PostGIS view that GetDataOwnersTables, GetGeometryColumn
                // and GetGeometrySrid read.
                sql = string.Format("GRANT select, insert, update, delete ON geometry_columns TO {0}", _archive_management_user);
                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex10)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex10.Message);
                    }
                }


                sql = string.Format("GRANT ALL ON SCHEMA {0} TO {1}", _archive_schema, _archive_management_user);
                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex11)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex11.Message);
                    }
                }

                // The data owner may read the metadata; the writes in CreateArchiveTable and
                // RemoveArchiving go through the archive manager.
                sql = string.Format("GRANT SELECT ON {0}.{1} TO {2}", _metadata_schema, _metadata_table, SqlIdentifier(DataOwnerUser));
                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex12)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex12.Message);
                    }
                }

                // In PostgreSQL this covers only the tables already in public; tables created
                // later are not included.
                sql = string.Format("GRANT SELECT ON ALL TABLES IN SCHEMA PUBLIC TO {0}", SqlIdentifier(DataOwnerUser));
                if (_logfile != null)
                {
                    _logfile.Write(sql);
                }
                try
                {
                    cmdSQL.CommandText = sql;
                    cmdSQL.ExecuteNonQuery();
                }
                catch (Exception ex14)
                {
                    if (_logfile != null)
                    {
                        _logfile.Write(ex14.Message);
                    }
                }


            }

            // Closed here after the last statement; the early returns above close the connection
            // themselves.
            if (_connection.State == ConnectionState.Open)
            {
                _connection.Close();
            }

            if (proceed)
            {
                // Validation opens its own connections through the helpers, so it runs after the
                // close above.
                result = ValidateArchiveManager();
            }
           
            return result;
        }

        // returns a data table of user owned spatial tables in the selected database... also returns the archived status of each table
        public DataTable GetDataOwnersTables()
        {
            // The query reads the metadata table, so it runs as the archive manager. The "_" in
            // 'arch\_%' is escaped, so only names starting with "arch_" are excluded. Only tables
            // owned by the connected user are listed.
            string sql = string.Format("SELECT gc.f_table_schema, gc.f_table_name , EXISTS ( SELECT 1 FROM archive_metadata.archive_metadata WHERE base_schema=gc.f_table_schema AND base_table_name=gc.f_table_name) AS archived " +
                                        "FROM public.geometry_columns gc JOIN pg_catalog.pg_tables t ON  gc.f_table_name = t.tablename AND gc.f_table_schema = t.schemaname " + 
                                        "WHERE gc.f_table_name NOT LIKE 'arch\\_%' AND gc.f_table_schema <> '{0}' AND gc.f_table_schema <> '{1}' AND t.tableowner = '{2}' ORDER BY gc.f_table_schema, gc.f_table_name",
                                       _archive_schema, _metadata_schema, SqlLiteral(_user));


            // A separate archive-manager instance for this one query. GetDataTable closes its
            // connection once the query has run.
            DbPostGIS archMan = new DbPostGIS(_host, _port, _dbName, _archive_management_user, _archive_management_user_password);
            archMan.Connection().Open();

            // Null when the query fails, and that null is passed back to the caller.
            DataTable result = archMan.GetDataTable(sql);
            if (result != null)
            {
                // Renames the three columns to display headings. The third holds the EXISTS
                // result, which is true when the table has a metadata row.
                result.Columns[0].ColumnName = "Schema";
                result.Columns[1].ColumnName = "Table";
                result.Columns[2].ColumnName = "Archived";
            }

            archMan.Connection().Close();
            return result;
        }

        // run through a List<ArchiveInstruction> and enable or disable archiving
        public void ProcessArchivingInstructions(ListView Lv)
        {
            // Opens the archive manager connection before the loop. GetDataTable and
            // ExecuteNonQuery close it after each statement and reopen it on demand, so later
            // steps still work.
            _archMan = new DbPostGIS(_host, _port, _dbName, _archive_management_user, _archive_management_user_password);
            _archMan.Connection().Open();
           
            // Instructions run in list order, and the message each one returns is discarded here,
            // so a failure on one table does not stop the next.
            foreach (ArchiveInstruction archiveInstruction in _archiveItems)
            {
                if (archiveInstruction.Archive)
                {
                    AddArchiving(archiveInstruction);
                }
                else
                {
                    RemoveArchiving(archiveInstruction.Schema, archiveInstruction.TableName);
                }
            }

            if (_archMan.Connection().State == ConnectionState.Open)
            {
                _archMan.Connection().Close();
            }
            // Cleared so that no later call reuses this archive-manager instance.
            _archMan = null;
        }

        public string ProcessSingleArchivingInstruction (int Index)
        {
            string rv = null;
            
            // The list is null when the parameterless constructor was used. Index must also fall
            // inside the list, for example 0 to 2 for three items.
            if (_archiveItems == null)
            {
                throw new Exception("No archiving isnstructions have been set up");
            }
 
            if (Index < 0 || Index >= _archiveItems.Count)
            {
                throw new IndexOutOfRangeException();
            }

            // The same archive-manager setup as in ProcessArchivingInstructions, but for one item,
            // and with its error message returned.
            _archMan = new DbPostGIS(_host, _port, _dbName, _archive_management_user, _archive_management_user_password);
            _archMan.Connection().Open();

            if (_archiveItems[Index].Archive)
            {
                if (_logfile != null)
                {
                    _logfile.Write(string.Empty);
                    _logfile.Write(string.Format("Enabling archiving on {0}.{1}", _archiveItems[Index].Schema , _archiveItems[Index].TableName));
                }

                rv = AddArchiving(_archiveItems[Index]);
            }
            else
            {
                if (_logfile != null)
                {
                    _logfile.Write(string.Empty);
                    _logfile.Write(string.Format("Disabling archiving on {0}.{1}", _archiveItems[Index].Schema, _archiveItems[Index].TableName));
                }
                
                rv = RemoveArchiving(_archiveItems[Index].Schema, _archiveItems[Index].TableName);
            }

            if (_archMan.Connection().State == ConnectionState.Open)
            {
                _archMan.Connection().Close();
            }
            _archMan = null;

            // Null when every step succeeded or failed only with "already exists"; otherwise the
            // first error met.
            return rv;
        }

        private string AddArchiving(ArchiveInstruction ArchInst)
        {
            // Order matters. Columns are added to the base table first so that the clone in
            // CreateArchiveTable copies them, and the trigger comes last because it reads both
            // tables' column lists. All three steps run even after a failure.
            string rv = null;
            string result = null;

            // add arch_ columns (date_created, previously_archived , created_by) to the base table            
            result = AddArchiveColumnsToTable(ArchInst.Schema, ArchInst.TableName);
            // Only the first message is kept. For example, if this step returns a permission error
            // and the trigger step returns another error, rv keeps the permission error.
            if (result != null && rv == null)
            {
                rv = result;
            }
            
            // create an archive table in the 'archive' schema
            result = CreateArchiveTable(ArchInst.Schema, ArchInst.TableName);
            if (result != null && rv== null)
            {
                rv = result;
            }


            // create a trigger function to populate the archive table when deleting...
            result = CreateTrigger(ArchInst.Schema, ArchInst.TableName, "arch_" + ArchInst.TableName);
            // The archive table name is passed unquoted as arch_<table>; CreateTrigger quotes it
            // itself.
            if (result != null && rv == null)
            {
                rv = result;
            }

            return rv;
        }


        private string AddArchiveColumnsToTable(string Schema, string Table)
        {
            // Runs on this instance, under the connected user. The three columns are filled by the
            // trigger on insert and update, and a rerun on a table that already has them records
            // no error.
            string rv = null;

            // execute Non Query!
            ExecuteNonQuery(string.Format("alter table {0}.{1} add column date_created timestamp with time zone", SqlIdentifier(Schema), SqlIdentifier(Table)),true);
            if (ExceptionMessage != null && rv == null)
            {
                rv = ExceptionMessage;
            }

            ExecuteNonQuery(string.Format("alter table {0}.{1} add column created_by varchar(50)", SqlIdentifier(Schema), SqlIdentifier(Table)), true);
            if (ExceptionMessage != null && rv == null)
            {
                rv = ExceptionMessage;
            }

            ExecuteNonQuery(string.Format("alter table {0}.{1} add column previously_archived character(1)", SqlIdentifier(Schema), SqlIdentifier(Table)), true);
            if (ExceptionMessage != null && rv == null)
            {
                rv = ExceptionMessage;
            }

            // make sure the archive manager can access these columns
            ExecuteNonQuery(string.Format("GRANT all ON {0}.{1} TO {2}", SqlIdentifier(Schema), SqlIdentifier(Table), _archive_management_user), true);
            // Lets the archive manager read the base table when it clones it in
            // CreateArchiveTable.
            if (ExceptionMessage != null && rv == null)
            {
                rv = ExceptionMessage;
            }

            return rv;
        }


        private string CreateArchiveTable(string baseTableSchema, string tableName)
        {
            // Every statement runs through the archive manager, so the objects created here are
            // owned by that role; the connected user is then granted the parts it needs.
            string rv = null;

            // Quoted forms are for SQL text. The raw names still go to the lookups and the
            // metadata insert, which compare by value.
            string baseSchemaName = SqlIdentifier(baseTableSchema);
            string baseTableName = SqlIdentifier(tableName);
            // Example: table roads gives the archive table spatial_archive."arch_roads".
            string archTableName = SqlIdentifier("arch_" + tableName);

            // get basetable geom col name, srid
            int srid = _archMan.GetGeometrySrid(baseTableSchema, tableName);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // The geometry column name from geometry_columns; the SRID check and the spatial index
            // below are built on it.
            string geomCol = _archMan.GetGeometryColumn(baseTableSchema, tableName);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // copy table structure to new table using archive manager permissions
            int cnt = _archMan.ExecuteNonQuery(string.Format("create table {0}.{1} as select * from {2}.{3} WHERE 0=1", _archive_schema, archTableName, baseSchemaName, baseTableName), true);
            // WHERE 0=1 copies the columns and types but no rows. If the archive table already
            // exists, the create fails with "already exists", which is ignored, and cnt stays -1.
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // add an srid constraint on the geometry of the new archive table
            _archMan.ExecuteNonQuery(string.Format("alter table {0}.{1} ADD CONSTRAINT enforce_srid_geometry CHECK (st_srid({3}) = {2})", _archive_schema, archTableName, srid.ToString(), SqlIdentifier(geomCol)), true);
            // Example: SRID 4326 and column geom give CHECK (st_srid("geom") = 4326), so only
            // geometries in the base table's SRID can be stored.
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // add column for valid_to
            _archMan.ExecuteNonQuery(string.Format("alter table {0}.{1} add column valid_to timestamp with time zone", _archive_schema, archTableName), true);
            // valid_to, archive_reason and edited_by are added in this order after the copied base
            // columns, matching the three trailing values the trigger supplies.
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // add column for archive_reason
            _archMan.ExecuteNonQuery(string.Format("alter table {0}.{1} add column archive_reason character(1)", _archive_schema, archTableName), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // add column for edited_by
            _archMan.ExecuteNonQuery(string.Format("alter table {0}.{1} add column edited_by varchar(50)", _archive_schema, archTableName), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // add column for arch_id (autonumber)
            _archMan.ExecuteNonQuery(string.Format("alter table {0}.{1} add column arch_id serial", _archive_schema, archTableName), true);
            // serial fills arch_id from a new sequence that PostgreSQL names
            // arch_<table>_arch_id_seq, the name the grants below use.
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // make arch_id primary key
            if (cnt == 0)
            {
                // Runs only when the create above reported 0 rows. A failed create, including an
                // ignored "already exists", gives -1, so a rerun against an existing archive table
                // skips the key.
                _archMan.ExecuteNonQuery(string.Format("alter table {0}.{1} add constraint {2} PRIMARY KEY(arch_id)", _archive_schema, archTableName, SqlIdentifier("arch_" + tableName + "_archid_pk")), true);
                if (_archMan.ExceptionMessage != null && rv == null)
                {
                    rv = _archMan.ExceptionMessage;
                }
            }

            // grant all permissions archive manager has already got on the archive id sequence for the base table ( because it cloned the table for us)
            _archMan.ExecuteNonQuery(string.Format("grant all on {0}.{1} to {2}", _archive_schema, SqlIdentifier("arch_" + tableName + "_arch_id_seq"), SqlIdentifier(_user)), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // grant permissions on archive schema to data owner
            _archMan.ExecuteNonQuery(string.Format("grant all on schema {0} to {1}", _archive_schema, SqlIdentifier(_user)), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            _archMan.ExecuteNonQuery(string.Format("grant all on {0}.{1} to {2}", _archive_schema, archTableName, SqlIdentifier(_user)), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // create spatial index on geom col
            _archMan.ExecuteNonQuery(string.Format("create index {0} on {1}.{2} using gist({3})", SqlIdentifier("arch_" + tableName + "_geometry_sidx"), _archive_schema, archTableName, SqlIdentifier(geomCol)), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // create role & grant permissions So trigger can insert new record in the archive table
            string roleName = SqlIdentifier(string.Format("rl_{0}_archiving", tableName));
            // Example: table roads gives the role "rl_roads_archiving". A role left by an earlier
            // run is ignored.
            _archMan.ExecuteNonQuery(string.Format("CREATE ROLE {0}", roleName), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // These grants give the role everything the trigger touches: the base table, the
            // archive table and its sequence, the base table's gid sequence and the archive
            // schema.
            _archMan.ExecuteNonQuery(string.Format("grant select, insert, update, delete on geometry_columns to {0}", roleName), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            _archMan.ExecuteNonQuery(string.Format("grant select on spatial_ref_sys to {0}", roleName), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            _archMan.ExecuteNonQuery(string.Format("grant select, insert, update, delete on {0}.{1} to {2}", baseSchemaName, baseTableName, roleName), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            _archMan.ExecuteNonQuery(string.Format("grant select, insert, update, delete on {0}.{1} to {2}", _archive_schema, archTableName, roleName), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            _archMan.ExecuteNonQuery(string.Format("grant all on {0}.{1} to {2}", _archive_schema, SqlIdentifier("arch_" + tableName + "_arch_id_seq"), roleName), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // The sequence name is built as <table>_gid_seq. If the base table has no sequence by
            // that name, this grant fails, and rv records the error when no earlier one was kept.
            _archMan.ExecuteNonQuery(string.Format("grant all on {0}.{1} to {2}", baseSchemaName, SqlIdentifier(tableName + "_gid_seq"), roleName), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            _archMan.ExecuteNonQuery(string.Format("grant all on schema {0} to {1}", _archive_schema, roleName), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            // grant this role to the connected user
            _archMan.ExecuteNonQuery(string.Format("grant {0} to {1}", roleName, SqlIdentifier(_user)), true);
            // Membership passes the role's rights to the connected user. The trigger runs with the
            // rights of whoever makes the change, so rows changed by this user can be written to
            // the archive table.
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }


            // log in archiving metadata table
            _archMan.ExecuteNonQuery(string.Format("insert into {2}.{3} values ('{0}','{1}','spatial_archive','arch_{1}','arch_{1}_geometry_sidx','trg_arc_{1}',current_timestamp)",
                                                    SqlLiteral(baseTableSchema), SqlLiteral(tableName), _metadata_schema , _metadata_table), true);
            // Example: schema public and table roads insert
            // ('public','roads','spatial_archive','arch_roads','arch_roads_geometry_sidx','trg_arc_roads',
            // current_timestamp). These unquoted names must match the objects built above.
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }

            return rv;
        }


        private string GetGeometryColumn(string schema, string tableName)
        {
            // Matches schema and table regardless of case by upper-casing both sides, so Public
            // and ROADS match public.roads. The table must be listed in geometry_columns, since an
            // empty result makes Rows[0] throw; with several geometry columns, the first row
            // returned is used.
            string result = null;
            StringBuilder sbSql = new StringBuilder();

            sbSql.Append("select f_geometry_column from public.geometry_columns ");
            sbSql.AppendFormat("where upper(f_table_schema) = '{0}' ", SqlLiteral(schema.ToUpper()));
            sbSql.AppendFormat("and   upper(f_table_name) = '{0}'", SqlLiteral(tableName.ToUpper()));

            DataTable columnTable = GetDataTable(sbSql.ToString());
            if (columnTable != null)
            {
                result = (string)columnTable.Rows[0][0];
            }

            return result;
        }

        private int GetGeometrySrid(string schema, string tableName)
        {
            // The same lookup, but for the SRID. It returns 0 when the query itself fails, and the
            // cast expects the srid value to come back as a 32-bit integer.
            int result = 0;
            StringBuilder sbSql = new StringBuilder();

            sbSql.Append("select srid from public.geometry_columns ");
            sbSql.AppendFormat("where upper(f_table_schema) = '{0}' ", SqlLiteral(schema.ToUpper()));
            sbSql.AppendFormat("and   upper(f_table_name) = '{0}'", SqlLiteral(tableName.ToUpper()));

            DataTable columnTable = GetDataTable(sbSql.ToString());
            if (columnTable != null)
            {
                result = (int)columnTable.Rows[0][0];
            }

            return result;
        }


        // create the archiving trigger to write old version to archive table (ugly but its reasonably robust!)
        private string CreateTrigger(string baseSchema, string baseTableName, string archiveTablename)
        {
            // Creates function fnct_<table> in the base schema and trigger trg_arc_<table>, which
            // fires before each row insert, update or delete. Both are created on this instance,
            // under the connected user, and the column lists are read through the same connection.
            string rv = null;

            // get list of columns in the archive schema table and base schema table
            List<string> archCols = GetTableColumns(_archive_schema, archiveTablename).ConvertAll<string>(SqlIdentifier);
            // Each name is quoted before use, so the arch_id tests below compare against the
            // quoted, lower-cased form.
            List<string> baseCols = GetTableColumns(baseSchema, baseTableName).ConvertAll<string>(SqlIdentifier);
            string archiveTable = SqlIdentifier(archiveTablename);
                      

            // create trigger function ************************************************************

            StringBuilder sbSql = new StringBuilder();
            // create or replace lets a rerun rewrite the function. The trigger creation below
            // fails with "already exists" on a rerun, and that error is ignored.
            sbSql.AppendFormat("create or replace function {0}.{1}() ", SqlIdentifier(baseSchema), SqlIdentifier("fnct_" + baseTableName));
            sbSql.AppendLine();
            sbSql.AppendLine("returns \"trigger\" as ");
            sbSql.AppendLine("$body$ ");
            sbSql.AppendLine("begin ");

            // delete record trapper
            sbSql.AppendLine("if (tg_op = 'DELETE') then ");

            // insert into archive table
            sbSql.AppendFormat("insert into {0}.{1}(", _archive_schema, archiveTable);


            

            // The insert's column list is every archive column except arch_id, which its serial
            // default fills. For base columns gid, name, geom, date_created, created_by and
            // previously_archived, the list is those six followed by valid_to, archive_reason and
            // edited_by.
            sbSql.AppendLine();
            bool first = true;
            foreach (string s in archCols)
            {

                // s is lower-cased before the comparison, so a column named Arch_ID would be
                // skipped as well.
                if (s.ToLower() != SqlIdentifier("arch_id"))
                {
                    if (first)
                    {
                        sbSql.Append(s);
                        first = false;
                    }
                    else
                    {
                        sbSql.AppendFormat(", {0}", s);
                    }
                  
                }
            }
            sbSql.AppendLine();
            sbSql.AppendLine(") values (");

            // deleted record values
            first = true;
            // The values are the deleted row's base columns in ordinal order. They line up with
            // the archive columns because the archive table was cloned from the base table.
            foreach (string s in baseCols)
            {

                if (s.ToLower() != SqlIdentifier("arch_id"))
                {
                    if (first)
                    {
                        sbSql.Append("old." + s);
                        first = false;
                    }
                    else
                    {
                        sbSql.Append(", old." + s);
                    }
                }
            }

            
            // The three trailing values fill valid_to, archive_reason ('D' for delete) and
            // edited_by as user/client address. In PostgreSQL, || with the null that
            // inet_client_addr() gives on a local socket connection makes the whole edited_by
            // value null.
            sbSql.AppendLine(", current_timestamp, 'D', current_user||'/'||inet_client_addr()); ");
            // Returning old from a BEFORE DELETE row trigger lets the delete go ahead; returning
            // null would cancel it.
            sbSql.AppendLine("return old; ");

            //update record trapper
            sbSql.AppendLine("elseif (tg_op='UPDATE') then ");

            // insert into archive table
            sbSql.AppendFormat("insert into {0}.{1}(", _archive_schema, archiveTable);
            sbSql.AppendLine();
            first = true;
            // Same column list as in the delete branch.
            foreach (string s in archCols)
            {

                if (s.ToLower() != SqlIdentifier("arch_id"))
                {
                    if (first)
                    {
                        sbSql.Append(s);
                        first = false;
                    }
                    else
                    {
                        sbSql.AppendFormat(", {0}", s);
                    }
                }
            }
            sbSql.AppendLine();
            sbSql.AppendLine(") values (");

            // old record values
            first = true;
            foreach (string s in baseCols)
            {

                if (s.ToLower() != SqlIdentifier("arch_id"))
                {
                    if (first)
                    {
                        sbSql.Append("old." + s);
                        first = false;
                    }
                    else
                    {
                        sbSql.Append(", old." + s);
                    }
                }
            }

            // The pre-update row is archived with reason 'U', and its valid_to marks when that
            // version stopped being current.
            sbSql.AppendLine(", current_timestamp, 'U', current_user||'/'||inet_client_addr()); ");

            // Restamps the new version before it is written and marks that an earlier version is
            // in the archive.
            sbSql.AppendLine("new.date_created := current_timestamp;");
            sbSql.AppendLine("new.previously_archived := 'Y';");
            sbSql.AppendLine("new.created_by := current_user||'/'||inet_client_addr();");
            sbSql.AppendLine("return new;");
            //insert record trapper
            sbSql.AppendLine("elseif (tg_op = 'INSERT') then ");
            // New rows get the same stamps with previously_archived 'N'; the null; statement does
            // nothing.
            sbSql.AppendLine("new.date_created := current_timestamp;");
            sbSql.AppendLine("new.previously_archived := 'N';");
            sbSql.AppendLine("new.created_by := current_user||'/'||inet_client_addr();");
            sbSql.AppendLine("null;");
            sbSql.AppendLine("return new;");

            sbSql.AppendLine("end if;");    // closes trappers
            // Reached only for other operations, which this trigger is not created for.
            sbSql.AppendLine("return null;");
            sbSql.AppendLine("end;");
            sbSql.AppendLine("$body$ language plpgsql volatile;");

            // excute trigger function
            ExecuteNonQuery(sbSql.ToString(), true);
            // Only the first error from the two statements is kept in rv.
            if (ExceptionMessage != null && rv == null)
            {
                rv = ExceptionMessage;
            }

            //***************************************************************************************

            // create trigger
            sbSql.Length = 0;

            // Example: base table public.roads gives trigger "trg_arc_roads" on "public"."roads",
            // calling "public"."fnct_roads"(). The name matches trigger_name in the metadata row.
            sbSql.AppendFormat("create trigger {0}", SqlIdentifier("trg_arc_" + baseTableName));
            sbSql.AppendLine();
            sbSql.AppendLine("before insert or update or delete ");
            sbSql.AppendFormat("on {0}.{1} ", SqlIdentifier(baseSchema), SqlIdentifier(baseTableName));
            sbSql.AppendLine();
            sbSql.AppendLine("for each row ");
            sbSql.AppendFormat("execute procedure {0}.{1}();", SqlIdentifier(baseSchema), SqlIdentifier("fnct_" + baseTableName));
      
            // execute non query
            ExecuteNonQuery(sbSql.ToString(), true);
            if (ExceptionMessage != null && rv == null)
            {
                rv = ExceptionMessage;
            }

            return rv;
        }


        // get all the columns in a named schema table
        private List<string> GetTableColumns(string schema, string tableName)
        {
            // Matches stored names exactly and case-sensitively, unlike the upper() lookups
            // elsewhere. Results are ordered by ordinal_position so the two lists in CreateTrigger
            // line up.
            List<string> columns = new List<string>();
            
            StringBuilder sbSql = new StringBuilder();
            sbSql.Append("select column_name ");
            sbSql.Append("from  information_schema.columns ");
            sbSql.Append(string.Format("where table_schema = '{0}' ", SqlLiteral(schema)));
            sbSql.Append(string.Format("and   table_name = '{0}' ", SqlLiteral(tableName)));
            sbSql.Append("order by ordinal_position");

            DataTable dt =  GetDataTable(sbSql.ToString());
            // A failed query gives a null table here, and the loop then throws.
            foreach (DataRow dr in dt.Rows)
            {
                columns.Add(dr[0].ToString());
            }
            return columns;
        }

      
        private string RemoveArchiving(string baseSchema, string baseTableName)
        {
            // Undoes only part of AddArchiving. The trigger and the metadata row are removed; the
            // archive table with its rows, the trigger function, the role and the added base
            // columns remain.
            string rv = null;

            // get the trigger name from the archive metadata table
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendFormat("select trigger_name from {0}.{1} ", _metadata_schema, _metadata_table);
            sbSql.AppendFormat("where upper(base_schema) = '{0}' ", SqlLiteral(baseSchema.ToUpper()));
            sbSql.AppendFormat("and   upper(base_table_name) = '{0}'", SqlLiteral(baseTableName.ToUpper()));
            
            // The trigger name is read as the archive manager. A table with no metadata row makes
            // Rows[0] throw.
            string triggerName = _archMan.GetDataTable(sbSql.ToString()).Rows[0][0].ToString();

            // remove the trigger
            sbSql.Length = 0;
            sbSql.AppendFormat("drop trigger {0} on {1}.{2} cascade", SqlIdentifier(triggerName), SqlIdentifier(baseSchema), SqlIdentifier(baseTableName));

            // Dropped as the connected user on this instance. A missing trigger gives an error
            // that is returned unless an earlier one was already kept.
            ExecuteNonQuery(sbSql.ToString(), true);
            if (ExceptionMessage != null && rv == null)
            {
                rv = ExceptionMessage;
            }
           
            // delete the mapping metadata
            sbSql.Length = 0;
            sbSql.AppendFormat("delete from {0}.{1} ", _metadata_schema, _metadata_table);
            sbSql.AppendFormat("where upper(base_schema) = '{0}' ", SqlLiteral(baseSchema.ToUpper()));
            sbSql.AppendFormat("and   upper(base_table_name) = '{0}'", SqlLiteral(baseTableName.ToUpper()));
            
            // The metadata delete runs as the archive manager, which owns the metadata table, and
            // matches names regardless of case.
            _archMan.ExecuteNonQuery(sbSql.ToString(), true);
            if (_archMan.ExceptionMessage != null && rv == null)
            {
                rv = _archMan.ExceptionMessage;
            }
            return rv;
        }


        private string SchemaString()
        {
            // Returns every schema listed by information_schema.schemata apart from pg_catalog and
            // information_schema, each quoted and comma-separated, such as "public", "roads".
            // Returns null when the query fails.
            string result = null;
            StringBuilder sbSql = new StringBuilder();
            
            string sql = "select schema_name from information_schema.schemata where schema_name not in ('pg_catalog', 'information_schema');";
            DataTable dt = GetDataTable(sql);
            if (dt != null)
            {
                // i > 0 puts the separator only between names, so a single schema gives no comma.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (i > 0)
                    {
                        sbSql.Append(", ");
                    }
                    sbSql.Append(SqlIdentifier(dt.Rows[i][0].ToString()));
                }
                result = sbSql.ToString();
            }
            return result;
        }
    }
}
