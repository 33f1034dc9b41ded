/*
 * Backs an About screen: it builds a version string once and fills the product name, license text,
 * license key and trial-expiry text from the license validator singleton, refilling them whenever
 * the validator reports a trial or license-type change. The constructor does not call
 * RefreshLicenseInfo, so those fields stay empty until it is called or a validator event fires.
 * The Activate and Upgrade commands only raise events for a host to act on. The check-for-updates
 * command creates one update checker on first use and shows a modal dialog with its result.
 * Cleanup detaches every handler this class attaches.
 */
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Windows;
using System.Windows.Input;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;
using UI.Wpf.View.Windows;

namespace UI.Wpf.ViewModel
{
    public class AboutViewModel : BaseViewModel
    {
        private ICommand _activateCommand;
        private ICommand _checkForUpdatesCommand;
        private bool _isTrial;
        private string _licenseInfo;
        private string _licenseKey;
        private string _productName;
        private string _trialExpiration;
        private UpdateChecker _updateChecker;
        private ICommand _upgradeCommand;
        private string _version;

        public AboutViewModel()
        {
            // Set once at construction: the text "Version " followed by the formatted current
            // version.
            Version = "Version " + VersionInfo.GetVersion(VersionInfo.CurrentVersion);
            // These handlers are attached to a long-lived singleton, so Cleanup must detach them
            // or the singleton keeps this instance alive and keeps refreshing it.
            LicenseValidator.Instance.IsTrialChanged += Instance_IsTrialChanged;
            LicenseValidator.Instance.LicenseTypeChanged += Instance_LicenseTypeChanged;
        }
        
        /// <summary>
        /// Both events are raised with null event args; this class performs no activation or
        /// upgrade itself.
        /// </summary>
        public event EventHandler ActivateCommanded;
        public event EventHandler UpgradeCommanded;

        public ICommand ActivateCommand
        {
            // The command is created on the first get and cached, so every binding receives the
            // same instance.
            get { return _activateCommand ?? (_activateCommand = new RelayCommand(() =>
            {
                try
                {
                    ActivateCommanded?.Invoke(this, null);
                }
                catch (Exception ex)
                {
                    // An exception thrown by a subscriber is caught here and shown, instead of
                    // escaping from the command.
                    FormError.ShowError(ex);
                }
            })); }
        }

        public ICommand CheckForUpdatesCommand
        {
            get { return _checkForUpdatesCommand ?? (_checkForUpdatesCommand = new RelayCommand(() =>
            {
                try
                {
                    // The checker is created once and reused, so repeated clicks do not attach the
                    // completion and failure handlers more than once.
                    if (_updateChecker == null)
                    {
                        _updateChecker = new UpdateChecker(ProgramSettings, false);
                        _updateChecker.UpdateCheckCompleted += UpdateChecker_UpdateCheckCompleted;
                        _updateChecker.UpdateCheckFailed += UpdateChecker_UpdateCheckFailed;
                    }

                    // The result is not returned; it arrives through the completed or failed event
                    // handlers at the end of this class.
                    _updateChecker.CheckForUpdate();
                }
                catch (Exception ex)
                {
                    FormError.ShowError(ex);
                }
            })); }
        }

        public bool IsTrial
        {
            get { return _isTrial; }
            set
            {
                if (_isTrial != value)
                {
                    _isTrial = value;
                    RaisePropertyChanged();
                    // IsUpgradeable is computed from IsTrial, so bindings to it must be told to
                    // re-read it as well.
                    RaisePropertyChanged(() => IsUpgradeable);
                }
            }
        }

        /// <summary>
        /// True only for a non-trial license whose type is not Ultimate; trial and Ultimate users
        /// get false.
        /// </summary>
        public bool IsUpgradeable { get { return !IsTrial && LicenseValidator.Instance.LicenseType != LicenseType.Ultimate; } }

        public string LicenseInfo
        {
            get { return _licenseInfo; }
            set
            {
                if (_licenseInfo != value)
                {
                    _licenseInfo = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string LicenseKey
        {
            get { return _licenseKey; }
            set
            {
                if (_licenseKey != value)
                {
                    _licenseKey = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string ProductName
        {
            get { return _productName; }
            set
            {
                if (_productName != value)
                {
                    _productName = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string TrialExpiration
        {
            get { return _trialExpiration; }
            set
            {
                if (_trialExpiration != value)
                {
                    _trialExpiration = value;
                    RaisePropertyChanged();
                }
            }
        }

        public ICommand UpgradeCommand
        {
            get { return _upgradeCommand ?? (_upgradeCommand = new RelayCommand(() =>
            {
                try
                {
                    UpgradeCommanded?.Invoke(this, null);
                }
                catch (Exception ex)
                {
                    FormError.ShowError(ex);
                }
            })); }
        }

        public string Version
        {
            get { return _version; }
            set
            {
                if (_version != value)
                {
                    _version = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Detaches the validator handlers and, if a check was ever started, the update-checker
        /// handlers before the base cleanup runs.
        /// </summary>
        public override void Cleanup()
        {
            LicenseValidator.Instance.IsTrialChanged -= Instance_IsTrialChanged;
            LicenseValidator.Instance.LicenseTypeChanged -= Instance_LicenseTypeChanged;

            if (_updateChecker != null)
            {
                _updateChecker.UpdateCheckCompleted -= UpdateChecker_UpdateCheckCompleted;
                _updateChecker.UpdateCheckFailed -= UpdateChecker_UpdateCheckFailed;
            }

            base.Cleanup();
        }
        
        public void RefreshLicenseInfo()
        {
            // The trial test comes first, so a trial is shown as a trial whatever LicenseType
            // reports.
            if (LicenseValidator.Instance.IsTrial)
            {
                // The trial view model is built only when none exists, from the validator's
                // expiration date and the stored subscription code; later refreshes reuse it.
                if (Licensing.Trial == null)
                {
                    Licensing.Trial = new TrialViewModel(new TrialActivation
                    {
                        Expiration_Date = LicenseValidator.Instance.TrialExpirationDate,
                        Subscription_Code = ProgramSettings.SubscriptionCode
                    });
                }

                IsTrial = true;
                ProductName = "PrintableCal Ultimate (Trial)";

                TrialExpiration = "This trial will expire on " + Licensing.Trial.Expiration.ToLongDateString() + ". After the trial period, PrintableCal will be converted to the free Lite version and can be used for as long as you'd like. Thank you for trying PrintableCal!";
            }
            else if (LicenseValidator.Instance.LicenseType == LicenseType.Lite)
            {
                IsTrial = false;
                ProductName = "PrintableCal Lite";
                LicenseInfo = "You're using PrintableCal Lite. It's free, but it can't do as much as the paid versions. Please click the 'Upgrade' button to see a version comparison.";
            }
            else
            {
                IsTrial = false;
                ProductName = LicenseValidator.Instance.LicenseType.GetDescription();
                LicenseKey = ProgramSettings.SubscriptionCode;

                // Chooses the noun for the license quantity: 1 gives "person", any other value
                // gives "people".
                var computerText = Licensing.Subscription.LicenseQuantity == 1
                    ? "person"
                    : "people";

                // With LicenseQuantity 2 this reads "can be used by 2 people on up to 6
                // computers", three computers per licensed person, with the license key on the
                // next line.
                LicenseInfo = string.Format(
                    "This license is registered to {0} and can be used by {1} {2} on up to {3} computers.{4}License key: {5}",
                    Licensing.Subscription.LicensedTo,
                    Licensing.Subscription.LicenseQuantity,
                    computerText,
                    Licensing.Subscription.LicenseQuantity * 3,
                    Environment.NewLine,
                    LicenseKey);
            }
            // Raised on every refresh because LicenseType can change while IsTrial stays the same,
            // and then the IsTrial setter raises nothing.
            RaisePropertyChanged(() => IsUpgradeable);
        }

        private void Instance_IsTrialChanged(object sender, EventArgs e)
        {
            RefreshLicenseInfo();
        }

        private void Instance_LicenseTypeChanged(object sender, EventArgs e)
        {
            RefreshLicenseInfo();
        }

        /// <summary>
        /// Opens the updates dialog modally with the returned update info; ShowDialog blocks until
        /// the user closes it.
        /// </summary>
        private void UpdateChecker_UpdateCheckCompleted(object sender, UpdateInfo updateInfo)
        {
            var window = new CheckForUpdatesWindow(new CheckForUpdatesViewModel(updateInfo));
            window.ShowDialog();
        }

        /// <summary>
        /// A failed check opens the same dialog as a completed one, built from whatever update info
        /// the failure event passes.
        /// </summary>
        private void UpdateChecker_UpdateCheckFailed(object sender, UpdateInfo updateInfo)
        {
            var window = new CheckForUpdatesWindow(new CheckForUpdatesViewModel(updateInfo));
            window.ShowDialog();
        }
    }
}
