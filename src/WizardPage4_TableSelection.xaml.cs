/*
 * This fourth page lists the data owner's tables with their current archive state in an editable
 * grid. Each row gets an InitialValue copy of column 2. Next compares the edited values against it
 * to build ArchiveInstruction items on the shared DbPostGIS. Before going to the summary page, it
 * creates and publishes a log file if none exists.
 */
namespace PostgisArchiveManager
{
    using System;
    using System.Data;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Page 4
    /// </summary>
    public partial class WizardPage4_TableSelection : Page
    {
        private DbPostGIS _dataOwner;

        public WizardPage4_TableSelection()
        {
            InitializeComponent();
            _dataOwner = (DbPostGIS)Application.Current.Properties["DataOwner"];

            try
            {
                DataTable dt = _dataOwner.GetDataOwnersTables();
                // The extra column holds the state as loaded, so edits can be detected when Next
                // is clicked.
                dt.Columns.Add("InitialValue", typeof(Boolean));
                
                foreach (DataRow row in dt.Rows)
                {
                    row["InitialValue"] = row[2];
                }

                DataGridTables.DataContext = dt.DefaultView;

                // Next is enabled only when at least one table came back.
                if (dt.Rows.Count > 0)
                {
                    NextButton.IsEnabled = true;
                }
            }

            catch (System.Exception ex)
            {
                // Errors from loading are shown in a message box, and this code does not enable
                // Next.
                MessageBox.Show(ex.Message, (string)Application.Current.Properties["AppName"], MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Application.Current.Shutdown();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            //The new archive settings can be stored in an ArchiveItem list (instructions to arch/dearch)
            _dataOwner.ArchiveItems.Clear();

            // ArchiveItems was cleared just above, so returning to this page rebuilds the list
            // rather than adding to it. Only rows whose current value differs from the stored one
            // produce an instruction; e.g. a table loaded as True and then unticked compares
            // "False" with "True" and adds an instruction carrying false.
            foreach (DataRowView row in DataGridTables.Items)
            {
                //Hopefully, the data grid order matches that of the database
                if (row[2].ToString() != row[3].ToString())
                {
                    DbPostGIS.ArchiveInstruction archItem = new DbPostGIS.ArchiveInstruction(row[0].ToString(), row[1].ToString(), (bool)row[2]);
                    _dataOwner.ArchiveItems.Add(archItem);
                }
            }

            if (_dataOwner.ArchiveItems.Count > 0)
            {
                if (_dataOwner.Logfile == null)
                {
                    _dataOwner.Logfile = new LogFile((string)Application.Current.Properties["AppName"]);
                    // Published so that MainWindow closes the log file when the window shuts.
                    Application.Current.Properties["LogFile"] = _dataOwner.Logfile;
                }

                NavigationService.Navigate(new Uri("WizardPage5_Summary.xaml", UriKind.Relative));
            }
            else
            {
                // With no changed rows, the page stays put and only warns.
                MessageBox.Show("No archiving changes have been requested", (string)Application.Current.Properties["AppName"], MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }
    }
}
