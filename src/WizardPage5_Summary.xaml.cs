/*
 * Runs the wizard's final step. When the page loads, it takes the DbPostGIS stored under
 * "DataOwner" in the application properties and hands it to a BackgroundWorker. The worker walks
 * every archive instruction in list order and applies it. Each step posts status text as progress
 * reports, which are appended to the list view on the UI thread. On completion a closing message
 * is added and Cancel, which shuts the application down, is enabled again.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System;

namespace PostgisArchiveManager
{
    /// <summary>
    /// Interaction logic for WizardPage5_Summary.xaml
    /// </summary>
    public partial class WizardPage5_Summary : Page
    {
        public WizardPage5_Summary()
        {
            InitializeComponent();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            //Close the application 
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Application.Current.Shutdown();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {


        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }

        #region Events called when the summary page is being loaded

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Cancel stays disabled while the worker runs and is re-enabled only in
            // worker_RunWorkerCompleted.
            CancelButton.IsEnabled = false;
            // Clearing first keeps lines from an earlier load of this page out of the new run's
            // output.
            ListViewSummary.Items.Clear();

            //Get the database
            var dbPostGIS = (DbPostGIS)Application.Current.Properties["DataOwner"];

            //How do we keep on pushing data to a list view without blocking the UI - do this in a thread
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += worker_ProgressChanged;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            // The database travels as the worker argument, and DoWork reads it back from
            // e.Argument.
            worker.RunWorkerAsync(dbPostGIS);
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            //Get the compiled database
            var dbPostGIS = (DbPostGIS)e.Argument;

            //Loop over all the the steps that need to take place
            for (int index = 0; index < dbPostGIS.ArchiveItems.Count; index++)
            {
                // The announcement is reported before the instruction is processed, so the list
                // names the table currently being worked on.
                DbPostGIS.ArchiveInstruction archiveInstruction = dbPostGIS.ArchiveItems[index];
                if (archiveInstruction.Archive == true)
                {
                    (sender as BackgroundWorker).ReportProgress(0, String.Format("Enabling archiving on {0}.{1}", archiveInstruction.Schema, archiveInstruction.TableName));
                }
                else
                {
                    (sender as BackgroundWorker).ReportProgress(0, String.Format("Disabling archiving on {0}.{1}", archiveInstruction.Schema, archiveInstruction.TableName));
                }

                // Instructions are processed one at a time by index, and a null report adds no
                // extra line.
                string report = dbPostGIS.ProcessSingleArchivingInstruction(index);
                if (report != null)
                {
                    (sender as BackgroundWorker).ReportProgress(0, report);
                }

            }



        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

            // The percentage is always 0 here, so only the text in UserState matters.
            if (e.UserState != null)
            {
                ListViewSummary.Items.Add(new ListViewItem() { Content = e.UserState });
            }

        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread after DoWork returns, whatever the instructions reported.
            ListViewSummary.Items.Add(new ListViewItem() { Content = "The wizard has completed" });
            CancelButton.IsEnabled = true;
        }

        #endregion

    }
}
