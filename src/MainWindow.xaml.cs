namespace PostgisArchiveManager
{
    using System.ComponentModel;
    using System.Windows;

    /// <summary>
    /// The main application window inside which is the wizard container
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The log file exists only if a wizard page created one. Otherwise the "as" cast gives
        /// null and nothing is closed.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            LogFile LogFileInstance = Application.Current.Properties["LogFile"] as LogFile;
            if (LogFileInstance != null)
            {
                LogFileInstance.Close();
            }
        }
    }
}
