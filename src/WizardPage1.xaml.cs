/*
 * This first wizard page names the application from its assembly, creates the shared Settings
 * store and publishes both through Application.Current.Properties for later pages. When loaded, it
 * runs the licence check on a BackgroundWorker, with a wait cursor and Next disabled. On
 * completion it restores the cursor, enables Next according to the result and shows any message.
 * LicenceCheckResult performs the whole check in its constructor and turns each outcome into an OK
 * flag plus an optional message.
 */
namespace PostgisArchiveManager
{
    using Talbenor.Licencing;
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Page 1
    /// </summary>
    public partial class WizardPage1 : Page
    {
        private string _appName;

        public WizardPage1()
        {
            InitializeComponent();

            // Dots in the assembly name become spaces, e.g. "A.B" becomes "A B"; this string is
            // also the folder name used for settings and the log file.
            _appName = Application.ResourceAssembly.GetName().Name.Replace(".", " ");
            Application.Current.Properties["AppName"] = _appName;

            // WizardPage2 and later pages cast Properties["Settings"] back to Settings, so it must
            // be published before navigating on; constructing it touches the disk.
            Application.Current.Properties["Settings"] = new Settings(_appName);
        }

        /// <summary>
        /// Go to the next page of the wizard
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("WizardPage2_DataOwner.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Close the wizard
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Switches to explicit shutdown mode and then ends the application.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Do a licence check on page load
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Next stays disabled until Worker_LicenceCheckFinished decides from the check result.
            NextButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            BackgroundWorker licenceCheck = new BackgroundWorker();
            licenceCheck.DoWork += new DoWorkEventHandler(Worker_DoLicenceCheck);
            licenceCheck.WorkerReportsProgress = false;
            licenceCheck.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_LicenceCheckFinished);
            licenceCheck.RunWorkerAsync();
        }

        /// <summary>
        /// Call to the licence checker must be made on a background thread otherwise the UI hangs on NCryption code 
        /// </summary>
        private void Worker_DoLicenceCheck(object sender, DoWorkEventArgs e)
        {
            // Constructing the result object runs the check on the worker thread; its constructor
            // catches any exception, so e.Result is set.
            LicenceCheckResult licenceResult = new LicenceCheckResult();
            e.Result = licenceResult;
        }

        /// <summary>
        /// BackgroundWorker raises RunWorkerCompleted on the UI thread here, so the controls can be
        /// updated directly.
        /// </summary>
        private void Worker_LicenceCheckFinished(object sender, RunWorkerCompletedEventArgs e)
        {
            Mouse.OverrideCursor = null;

            LicenceCheckResult licenceResult = (LicenceCheckResult)e.Result;
            NextButton.IsEnabled = licenceResult.OK;
            TextBlockLicenceResult.Text = licenceResult.Result;
            // A null message, as on the LIC_OK path, hides the text block; any message is shown,
            // even when Next is enabled.
            if (licenceResult.Result == null)
            {
                TextBlockLicenceResult.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                TextBlockLicenceResult.Visibility = System.Windows.Visibility.Visible;
            }
        }

        //Nested class
        /// <summary>
        /// Class to handle the result of the licence check
        /// </summary>
        private class LicenceCheckResult
        {
            private bool _licenceOk;
            private string _result;

            public LicenceCheckResult()
            {
                try
                {
                    FeatureLicence postGisLic = new FeatureLicence("SIS|PostGISArchiving", "8.0");
                    LicCheckResultEnum licResult = TalbenorLicChecker.IsLicensed(postGisLic, true);
                    // Only LIC_OK sets the flag; every other outcome, including unrecognised
                    // values in default, leaves it false and records a message.
                    switch (licResult)
                    {
                        case LicCheckResultEnum.LIC_OK:
                            _licenceOk = true;
                            break;
                        case LicCheckResultEnum.LIC_NOT_FOUND:
                            _result = "Licence not found";
                            break;
                        case LicCheckResultEnum.LIC_EXPIRED_INVALID_USAGE:
                            _result = "Licence has expired";
                            break;
                        case LicCheckResultEnum.LIC_TIMEBOMB_PERIOD_EXPIRED:
                            _result = "Trial licence has expired";
                            break;
                        case LicCheckResultEnum.LIC_EXPIRED_DONGLE_INVALID_LICENCE_FOR_DONGLE:
                            // The licence description follows the text on a new line.
                            _result = "Licence check returns\n" + postGisLic.ToString();
                            break;
                        default:
                            _result = "Licence response not recognised: " + licResult;
                            break;
                    }
                }

                // For the Non-SIS crowd (in the open source world)
                catch (System.Exception)
                {
                    // Any exception from the licensing calls yields a message and a true flag, so
                    // Next is enabled with the message visible.
                    _result = "Licence system error.";
                    _licenceOk = true;
                }
            }

            public bool OK
            {
                get { return _licenceOk; }
                set { _licenceOk = value; }
            }

            public string Result
            {
                get { return _result; }
                set { _result = value; }
            }
        }
    }
}
