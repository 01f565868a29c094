/*
 * Keeps string name/value pairs in a SQLite file under the user's local application data folder.
 * The constructor resolves the path. On first run it creates the file and its table; otherwise it
 * prepares a connection without opening it. Get and Set open that shared connection lazily on
 * first use and reuse it afterwards; if table creation failed the connection stays null and both
 * methods throw. Set reads the current value through Get first and writes only when the value
 * differs.
 */
namespace PostgisArchiveManager
{
    using System;
    using System.Data.SQLite;
    using System.IO;

    /// <summary>
    /// Settings storage using SQLite database located in the user's AppData folder
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Full path to settings.db, set to null when first-run creation fails.
        /// </summary>
        private string _dbName;
        /// <summary>
        /// Shared connection used by Get and Set; null means the store cannot be read or written.
        /// </summary>
        private SQLiteConnection _sqlConn;

        public Settings(string folder)
        {
            // For a folder "X" the settings live under LocalApplicationData\X; CreateDirectory
            // does nothing if the folder already exists.
            String settingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + folder;
            Directory.CreateDirectory(settingsFolder);

            _dbName = settingsFolder + @"\settings.db";

            if (!System.IO.File.Exists(_dbName))
            {
                // CreateDatabase leaves _sqlConn open on success and null on failure.
                if (CreateDatabase() == false)
                {
                    _dbName = null;
                    return;
                }
            }
            else
            {
                // An existing file is taken to already hold tblSettings; the connection stays
                // closed until Get or Set needs it.
                _sqlConn = new SQLiteConnection();
                _sqlConn.ConnectionString = ConnectionString();
            }
        }

        /// <summary>
        /// Creates the SQLite database file and the settings pairs table
        /// </summary>
        private bool CreateDatabase()
        {
            bool ok = false;
            SQLiteConnection sqlConn = new SQLiteConnection();
            sqlConn.ConnectionString = ConnectionString();

            try
            {
                sqlConn.Open();
                SQLiteCommand sqlc = sqlConn.CreateCommand();
                // The primary key on SettingName lets Set's INSERT OR REPLACE overwrite an
                // existing value, and it limits Get to at most one row.
                sqlc.CommandText = "CREATE TABLE tblSettings (SettingName TEXT, SettingValue TEXT, PRIMARY KEY (SettingName));";
                sqlc.ExecuteNonQuery();
                sqlc.Dispose();
                // The open connection is kept rather than disposed so the first Get or Set can
                // reuse it.
                _sqlConn = sqlConn;
                ok = true;
            }
            catch
            {
                _sqlConn = null;
                ok = false;
            }
            return ok;
        }

        //Public functions

        /// <summary>
        /// Save a setting
        /// </summary>
        public void Set(string settingName, string settingValue)
        {
            // The comparison uses "" as the default, so setting "" on a name that was never stored
            // writes nothing, while a null value differs from "" and is stored as "".
            if (Get(settingName, "") != settingValue)
            {

                // check we have an SQLite connection
                if (_sqlConn == null)
                {
                    throw new Exception("No SQL Connection");
                }

                // open the connection if needs be
                if (_sqlConn.State == System.Data.ConnectionState.Closed)
                {
                    _sqlConn.Open();
                }

                // insert the setting or update it if already there
                SQLiteCommand sqlc = _sqlConn.CreateCommand();
                sqlc.CommandText = "INSERT OR REPLACE INTO tblSettings VALUES ( @settingName, @settingValue)";
                // Null names and values are stored as empty strings, matching how Get looks names
                // up.
                sqlc.Parameters.AddWithValue("@settingName", settingName ?? string.Empty);
                sqlc.Parameters.AddWithValue("@settingValue", settingValue ?? string.Empty);
                try
                {
                    sqlc.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw new Exception("Setting " + settingName + " not saved", ex);
                }
                finally
                {
                    sqlc.Dispose();
                }
            }
        }

        /// <summary>
        /// Get a setting by name
        /// </summary>
        public string Get(string settingName, string defaultSettingValue)
        {

            string result = defaultSettingValue;

            // check we have an SQLite connection
            if (_sqlConn == null)
            {
                throw new Exception("No SQL Connection");
            }

            // open the connection if needs be
            if (_sqlConn.State == System.Data.ConnectionState.Closed)
            {
                _sqlConn.Open();
            }

            // Select the setting
            SQLiteCommand sqlc = _sqlConn.CreateCommand();
            sqlc.CommandText = "SELECT SettingValue FROM tblSettings WHERE SettingName = @settingName";
            sqlc.Parameters.AddWithValue("@settingName", settingName ?? string.Empty);
            SQLiteDataReader reader = sqlc.ExecuteReader();
            // A missing name returns defaultSettingValue unchanged, e.g. Get("Port", "5432") gives
            // "5432" before anything has been saved.
            if (reader.HasRows)
            {
                reader.Read();
                result = reader.GetString(0);
            }

            reader.Close();
            sqlc.Dispose();

            return result;
        }

        //Private functions

        /// <summary>
        /// Produces an SQLite connection string
        /// </summary>
        private string ConnectionString()
        {
            // Yields "Data Source=<path>;" for the settings file, or null when no path is set.
            if (string.IsNullOrWhiteSpace(_dbName))
            {
                return null;
            }

            return "Data Source=" + _dbName + ";";
        }
    }
}
