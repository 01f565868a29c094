namespace PostgisArchiveManager
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Page 3 - Database owner login
    /// </summary>
    public partial class WizardPage3_DbAdmin : Page
    {
        private Settings _settings;

        public WizardPage3_DbAdmin()
        {
            InitializeComponent();
            _settings = (Settings)Application.Current.Properties["Settings"];

            // Server, port and database reuse the values saved by the data owner page. Only the
            // user name has its own key.
            PostgisServer.Text = _settings.Get("Server", "");
            PostgisPort.Text = _settings.Get("Port", "5432");
            PostgisDatabase.Text = _settings.Get("Database", "");
            PostgisUser.Text = _settings.Get("DbAdminUser", "");
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Application.Current.Shutdown();
        }

        private void LoginCriteriaChanged(object sender, RoutedEventArgs e)
        {
            if (PostgisServer.Text.Length > 0 && PostgisDatabase.Text.Length > 0 && PostgisUser.Text.Length > 0 && PostgisPort.Text.Length > 0 && PostgisPassword.Password.Length > 0)
            {
                NextButton.IsEnabled = true;
            }
            else
            {
                NextButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Attempt a connection using the Administrator credientials
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            DbPostGIS dbAdmin = new DbPostGIS(PostgisServer.Text, PostgisPort.Text, PostgisDatabase.Text, PostgisUser.Text, PostgisPassword.Password);

            if (dbAdmin.TestConnection())
            {
                _settings.Set("DbAdminUser", PostgisUser.Text);

                //If we're at this page, the data owner archiving has not been setup - this screen should not appear on any subsequent runs. Create a logfile
                LogFile logFile = Application.Current.Properties["LogFile"] as LogFile;
                // The log file is created once per run and stored, so later pages and MainWindow
                // reuse and close the same instance. A new LogFile would delete the existing log.
                if (logFile == null)
                {
                    logFile = new LogFile((string)Application.Current.Properties["AppName"]);
                    Application.Current.Properties["LogFile"] = logFile;
                }
                // The data owner page sets this entry before navigating here. Both connections
                // then share the one log.
                DbPostGIS dataOwner = (DbPostGIS)Application.Current.Properties["DataOwner"];
                dataOwner.Logfile = logFile;
                dbAdmin.Logfile = logFile;

                // The admin connection is given the data owner's user name. On failure the page
                // stays and the message points to the log file.
                if (dbAdmin.SetUpArchiving(dataOwner.User))
                {
                    //Now the archiving has been set up by the db admin, the data owner can navigate to the Table Selection page using their credentials
                    NavigationService.Navigate(new Uri("WizardPage4_TableSelection.xaml", UriKind.Relative));
                }
                else
                {
                    MessageBox.Show(string.Format("Set up has failed. Check logfile\n{0}", logFile.FileName), (string)Application.Current.Properties["AppName"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
