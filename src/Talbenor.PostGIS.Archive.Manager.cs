namespace PostgisArchiveManager
{
    using System;
    using System.IO;

    /// <summary>
    /// Log File management
    /// </summary>
    public class LogFile
    {
        private StreamWriter _logfile;
        private string _logfileName;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="folder">The log file folder</param>
        public LogFile(string folder)
        {
            string logfileFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + folder;
            Directory.CreateDirectory(logfileFolder);

            _logfileName = logfileFolder + @"\log.txt";

            // Each new LogFile deletes the previous log, so only the latest run's entries are
            // kept.
            if (File.Exists(_logfileName))
            {
                File.Delete(_logfileName);
            }

            _logfile = File.CreateText(_logfileName);
            _logfile.WriteLine(folder + " version " + System.Windows.Application.ResourceAssembly.GetName().Version.ToString());
            _logfile.WriteLine("Log file opened at " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            _logfile.Flush();
        }

        /// <summary>
        /// Writes a log file entry
        /// </summary>
        public void Write(string entry)
        {
            _logfile.WriteLine(entry);
            // Every entry is flushed so lines already written survive a crash.
            _logfile.Flush();
        }

        /// <summary>
        /// Closes the log file
        /// </summary>
        public void Close()
        {
            _logfile.WriteLine("Log file closed at " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            _logfile.Close();
            // After Close the writer is null. Write and Close then throw a NullReferenceException,
            // and SW returns null.
            _logfile = null;
        }

        /// <summary>
        /// StreamWriter property just in case you want it
        /// </summary>
        public StreamWriter SW { get { return _logfile; } }

        /// <summary>
        /// Filename as the user might want this too
        /// </summary>
        public string FileName { get { return _logfileName; } }
    }
}
