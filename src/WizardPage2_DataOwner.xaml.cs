/*
 * This second page collects PostGIS connection details for the data owner, pre-filled from
 * Settings. Next is enabled only when all five fields are filled. Clicking it tests the connection
 * and publishes the DbPostGIS object as Properties["DataOwner"] for later pages. It also saves
 * every field except the password, then goes to table selection or the database admin page
 * depending on ValidateArchiveManager.
 */
namespace PostgisArchiveManager
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Page 2
    /// </summary>
    public partial class WizardPage2_DataOwner : Page
    {
        private Settings _settings;

        public WizardPage2_DataOwner()
        {
            InitializeComponent();
            _settings = (Settings)Application.Current.Properties["Settings"];

            PostgisServer.Text = _settings.Get("Server", "");
            // The default is the standard PostgreSQL port when none has been saved.
            PostgisPort.Text = _settings.Get("Port", "5432");
            PostgisDatabase.Text = _settings.Get("Database", "");
            PostgisUser.Text = _settings.Get("DataOwnerUser", "");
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
            // The password counts towards enabling Next but is never saved, so it must be typed
            // again on each visit.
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
        /// Initial attempt to make a connection using the Data Owner credentials
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            DbPostGIS dataOwner = new DbPostGIS(PostgisServer.Text, PostgisPort.Text, PostgisDatabase.Text, PostgisUser.Text, PostgisPassword.Password);

            // If the test fails, nothing else happens and the page stays where it is.
            if (dataOwner.TestConnection())
            {
                // Published before the settings writes, which throw if the settings store has no
                // connection.
                Application.Current.Properties["DataOwner"] = dataOwner;

                _settings.Set("Server", PostgisServer.Text);
                _settings.Set("Port", PostgisPort.Text);
                _settings.Set("Database", PostgisDatabase.Text);
                _settings.Set("DataOwnerUser", PostgisUser.Text);

                // The result picks the next page: table selection directly, or the admin page that
                // sets archiving up first.
                if (dataOwner.ValidateArchiveManager())
                {
                    NavigationService.Navigate(new Uri("WizardPage4_TableSelection.xaml", UriKind.Relative));
                }
                else
                {
                    NavigationService.Navigate(new Uri("WizardPage3_DBAdmin.xaml", UriKind.Relative));
                }
            }
        }
    }
}
