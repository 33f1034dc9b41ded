/*
 * Backs the update dialog. The constructor fills in the product name, the installed and latest
 * versions and a result message from an UpdateInfo. UpdateCommand downloads the setup program
 * asynchronously into a new random temp folder. Progress events drive PercentDownloaded. On
 * completion, the view model either launches the downloaded file and raises CloseCommanded for the
 * view, or shows the error text. Cleanup cancels a running download and detaches the handlers, and
 * the auto-check toggle writes straight to ProgramSettings.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data.Utilities;

namespace UI.Wpf.ViewModel
{
    public class CheckForUpdatesViewModel : BaseViewModel
    {
        public bool _isUpdateAvailable;
        private bool _automaticallyCheckForUpdates = ProgramSettings.AutoUpdateCheckEnabled;
        private string _installedVersion;
        private bool _isDownloading;
        private string _latestVersion;
        private double _percentDownloaded;
        private string _productName;
        private string _resultText;
        private string _tempFileName;
        private ICommand _updateCommand;
        private WebDownload _webClient;

        public CheckForUpdatesViewModel(UpdateInfo updateInfo)
        {
            // A trial shows a fixed product name. Otherwise the name is the description of the
            // licence type.
            if (LicenseValidator.Instance.IsTrial)
            {
                ProductName = "PrintableCal Ultimate (Trial)";
            }
            else
            {
                ProductName = LicenseValidator.Instance.LicenseType.GetDescription();
            }

            InstalledVersion = VersionInfo.GetVersion(updateInfo.CurrentVersion);
            IsUpdateAvailable = updateInfo.UpdateIsAvailable;
            // When the check reported an error, LatestVersion shows a marker and ResultText is
            // left unset. IsUpdateAvailable has already been assigned above.
            if (!string.IsNullOrEmpty(updateInfo.ErrorMessage))
            {
                LatestVersion = "Error!";
                return;
            }

            LatestVersion = VersionInfo.GetVersion(updateInfo.AvailableVersion);

            // The message comes from comparing the two versions directly, independent of the
            // UpdateIsAvailable flag used for the command.
            if (updateInfo.AvailableVersion > updateInfo.CurrentVersion)
            {
                ResultText = @"A new version of PrintableCal is available. Would you like to update?";
            }
            else { ResultText = @"You're using the latest version."; }
        }

        /// <summary>
        /// Raised after the installer starts, so the view can close the dialog.
        /// </summary>
        public event EventHandler CloseCommanded;

        public bool AutomaticallyCheckForUpdates
        {
            get => _automaticallyCheckForUpdates;
            set
            {
                if (_automaticallyCheckForUpdates != value)
                {
                    _automaticallyCheckForUpdates = value;
                    RaisePropertyChanged(nameof(AutomaticallyCheckForUpdates));
                    // Every change is saved immediately rather than when the dialog closes.
                    ProgramSettings.AutoUpdateCheckEnabled = _automaticallyCheckForUpdates;
                    ProgramSettings.Save();
                }
            }
        }

        public string InstalledVersion
        {
            get => _installedVersion;
            set
            {
                if (_installedVersion != value)
                {
                    _installedVersion = value;
                    RaisePropertyChanged(nameof(InstalledVersion));
                }
            }
        }

        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                if (_isDownloading != value)
                {
                    _isDownloading = value;
                    RaisePropertyChanged(nameof(IsDownloading));
                }
            }
        }

        public bool IsUpdateAvailable
        {
            get => _isUpdateAvailable;
            set
            {
                if (_isUpdateAvailable != value)
                {
                    _isUpdateAvailable = value;
                    RaisePropertyChanged(nameof(IsUpdateAvailable));
                }
            }
        }

        public string LatestVersion
        {
            get => _latestVersion;
            set
            {
                if (_latestVersion != value)
                {
                    _latestVersion = value;
                    RaisePropertyChanged(nameof(LatestVersion));
                }
            }
        }

        public double PercentDownloaded
        {
            get => _percentDownloaded;
            set
            {
                // Stores and notifies only on a change larger than 0.5. Whole-percent steps such
                // as 40 to 41 always pass, and resetting from 100 to 0 passes too.
                if (Math.Abs(_percentDownloaded - value) > 0.5)
                {
                    _percentDownloaded = value;
                    RaisePropertyChanged(nameof(PercentDownloaded));
                }
            }
        }

        public string ProductName
        {
            get => _productName;
            set
            {
                if (_productName != value)
                {
                    _productName = value;
                    RaisePropertyChanged(nameof(ProductName));
                }
            }
        }

        public string ResultText
        {
            get => _resultText;
            set
            {
                if (_resultText != value)
                {
                    _resultText = value;
                    RaisePropertyChanged(nameof(ResultText));
                }
            }
        }

        public ICommand UpdateCommand
        {
            get
            {
                return _updateCommand ?? (_updateCommand = new RelayCommand(() =>
                {
                    // A previous client is detached and disposed first, so its late events cannot
                    // reach the handlers of this download.
                    if (_webClient != null)
                    {
                        _webClient.DownloadProgressChanged -= WebClient_DownloadProgressChanged;
                        _webClient.DownloadFileCompleted -= WebClient_DownloadFileCompleted;
                        _webClient.Dispose();
                    }

                    // Can run only while IsUpdateAvailable is true, which is the command's
                    // CanExecute.
                    IsDownloading = true;
                    _webClient = new WebDownload();
                    _webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                    _webClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                    // A fresh random folder each time, so a repeated download never meets an
                    // earlier file of the same name.
                    var downloadFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    Directory.CreateDirectory(downloadFolder);
                    _tempFileName = Path.Combine(downloadFolder, "PrintableCal_Setup.exe");
                    // Returns at once, and progress and completion arrive through the event
                    // handlers.
                    _webClient.DownloadFileAsync(
                        new Uri("https://www.setup-downloads.example/download/PrintableCal_Setup.exe"), _tempFileName);
                }, () => IsUpdateAvailable));
            }
        }

        /// <summary>
        /// Cancels a busy download and then unhooks both handlers, so a completion raised by the
        /// cancel does not run the completion handler. The client is not disposed here.
        /// </summary>
        public override void Cleanup()
        {
            if (_webClient != null)
            {
                if (_webClient.IsBusy)
                {
                    _webClient.CancelAsync();
                }

                _webClient.DownloadProgressChanged -= WebClient_DownloadProgressChanged;
                _webClient.DownloadFileCompleted -= WebClient_DownloadFileCompleted;
            }
        }

        private void WebClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            try
            {
                // On success, a blocking message box comes first, then the downloaded file is
                // started with Process.Start and the dialog is asked to close. Any exception, for
                // example from launching the file, is reported through FormError.ShowError.
                IsDownloading = false;
                if (e.Error == null)
                {
                    MessageBox.Show(@"Click OK to launch the update installer. You'll also need to exit all instances of Word, Excel, and PowerPoint to complete the update.", @"Launch Update Installer");
                    ResultText = @"Please exit all instances of Excel, Word, and PowerPoint to complete the update.";
                    global::System.Diagnostics.Process.Start(_tempFileName);
                    CloseCommanded?.Invoke(this, null);
                }
                else
                {
                    ResultText = @"Sorry, an error occurred while attempting to download the update:" + Environment.NewLine + e.Error.Message;
                }

                // Progress is reset to 0 after both success and failure.
                PercentDownloaded = 0;
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage is a whole number from 0 to 100.
            PercentDownloaded = e.ProgressPercentage;
        }
    }
}
