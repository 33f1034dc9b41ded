/*
 * Backs an about screen that shows the version, a license summary and trial status, and offers
 * activate, upgrade and update-check commands. The license text is rebuilt by RefreshLicenseInfo,
 * which runs when called directly and whenever the shared license validator reports a trial or
 * license type change. Activate and Upgrade only raise events for an owner to handle, while update
 * checks go through a checker created on first use whose results open a dialog. Cleanup must run
 * to detach the validator and checker handlers.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using UI.Wpf.View.Windows;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;

namespace UI.Wpf.ViewModel {
    public class AboutViewModel : BaseViewModel {
        /// <summary>
        /// Each command is created on the first read of its property and then reused, so bindings
        /// always get the same instance.
        /// </summary>
        private ICommand _activateCommand, _checkForUpdatesCommand, _upgradeCommand;
        private bool _isTrial;
        private string _licenseInfo, _licenseKey, _productName, _trialExpiration, _version;
        /// <summary>
        /// Kept after the first update check so its handlers are attached only once, however often
        /// the command runs.
        /// </summary>
        private UpdateChecker _updateChecker;

        /// <summary>
        /// License fields stay unset here and are filled only when RefreshLicenseInfo runs. The
        /// validator is a shared instance, so these subscriptions keep this object reachable until
        /// Cleanup removes them.
        /// </summary>
        public AboutViewModel() {
            Version = "Version " + VersionInfo.GetVersion(VersionInfo.CurrentVersion);

            LicenseValidator.Instance.IsTrialChanged += Instance_IsTrialChanged;
            LicenseValidator.Instance.LicenseTypeChanged += Instance_LicenseTypeChanged;
        }

        public ICommand ActivateCommand
            => _activateCommand ?? (
                   _activateCommand = new RelayCommand(() => {
                       // The command only raises ActivateCommanded with null event args; an
                       // exception thrown by a handler is caught and passed to FormError.ShowError
                       // instead of escaping the command.
                       try {
                           if(ActivateCommanded != null)
                               ActivateCommanded(this, null);
                       }
                       catch(Exception e) {
                           FormError.ShowError(e);
                       }
                   }));

        public ICommand CheckForUpdatesCommand
            => _checkForUpdatesCommand ?? (
                   _checkForUpdatesCommand = new RelayCommand(() => {
                       try {
                           if(_updateChecker == null) {
                               _updateChecker = new UpdateChecker(ProgramSettings, false);
                               _updateChecker.UpdateCheckCompleted += UpdateChecker_UpdateCheckCompleted;
                               _updateChecker.UpdateCheckFailed += UpdateChecker_UpdateCheckFailed;
                           }

                           // Each run starts a new check on the same checker, and both success and
                           // failure end in the dialog opened by the handlers below.
                           _updateChecker.CheckForUpdate();
                       }
                       catch(Exception e) {
                           FormError.ShowError(e);
                       }
                   }));

        public bool IsTrial {
            get => _isTrial;
            set {
                if(_isTrial != value) {
                    _isTrial = value;

                    RaisePropertyChanged("IsTrial");
                    // IsUpgradeable is derived from IsTrial, so it is announced together with it.
                    RaisePropertyChanged(() => IsUpgradeable);
                }
            }
        }

        /// <summary>
        /// For example, a Free license outside a trial gives true, and a Pro license or any trial
        /// gives false.
        /// </summary>
        public bool IsUpgradeable
            => !IsTrial && LicenseValidator.Instance.LicenseType != LicenseType.Pro;

        public string LicenseInfo {
            get => _licenseInfo;
            set {
                if(_licenseInfo != value) {
                    _licenseInfo = value;

                    RaisePropertyChanged("LicenseInfo");
                }
            }
        }

        public string LicenseKey {
            get => _licenseKey;
            set {
                if(_licenseKey != value) {
                    _licenseKey = value;

                    RaisePropertyChanged("LicenseKey");
                }
            }
        }

        public string ProductName {
            get => _productName;
            set {
                if(_productName != value) {
                    _productName = value;

                    RaisePropertyChanged("ProductName");
                }
            }
        }

        public string TrialExpiration {
            get => _trialExpiration;
            set {
                if(_trialExpiration != value) {
                    _trialExpiration = value;

                    RaisePropertyChanged("TrialExpiration");
                }
            }
        }

        public ICommand UpgradeCommand
            => _upgradeCommand ?? (
                   _upgradeCommand = new RelayCommand(() => {
                       // Works like the activate command: it raises UpgradeCommanded with null
                       // event args and reports handler exceptions through FormError.ShowError.
                       try {
                           if(UpgradeCommanded != null)
                               UpgradeCommanded(this, null);
                       }
                       catch(Exception e) {
                           FormError.ShowError(e);
                       }
                   }));

        public string Version {
            get => _version;
            set {
                if(_version != value) {
                    _version = value;

                    RaisePropertyChanged("Version");
                }
            }
        }

        public event EventHandler ActivateCommanded;
        public event EventHandler UpgradeCommanded;

        public override void Cleanup() {
            // Removing these handlers is what lets the shared validator release this view model.
            LicenseValidator.Instance.IsTrialChanged -= Instance_IsTrialChanged;
            LicenseValidator.Instance.LicenseTypeChanged -= Instance_LicenseTypeChanged;

            // The checker exists only if an update check was started, so there may be nothing to
            // detach.
            if(_updateChecker != null) {
                _updateChecker.UpdateCheckCompleted -= UpdateChecker_UpdateCheckCompleted;
                _updateChecker.UpdateCheckFailed -= UpdateChecker_UpdateCheckFailed;
            }

            base.Cleanup();
        }

        public void RefreshLicenseInfo() {
            // Trial status is tested before license type, so a trial shows the trial text whatever
            // its license type.
            if(LicenseValidator.Instance.IsTrial) {
                // Built once from the validator's expiry date and the stored subscription code,
                // then reused on later refreshes.
                if(Licensing.Trial == null) {
                    Licensing.Trial =
                        new TrialViewModel(
                            new TrialActivation {
                                Expiration_Date = LicenseValidator.Instance.TrialExpirationDate,
                                Subscription_Code = ProgramSettings.SubscriptionCode
                            });
                }

                IsTrial = true;
                ProductName = "PrintableCal Ultimate (Trial)";
                TrialExpiration =
                    "This trial will expire on " + Licensing.Trial.Expiration.ToLongDateString() +
                    ". After the trial period, PrintableCal will be converted to the free Lite version and can be used for as long as you'd like. Thank you for trying PrintableCal!";
            }
            else if(LicenseValidator.Instance.LicenseType == LicenseType.Free) {
                IsTrial = false;
                ProductName = "PrintableCal Lite";
                LicenseInfo =
                    "You're using PrintableCal Lite. It's free, but it can't do as much as the paid versions. Please click the 'Upgrade' button to see a version comparison.";
            }
            else {
                IsTrial = false;
                ProductName = EnumUtils.GetDescription(LicenseValidator.Instance.LicenseType);
                LicenseKey = ProgramSettings.SubscriptionCode;

                // LicenseQuantity 1 gives "1 person on up to 3 computers"; 2 gives "2 people on up
                // to 6 computers".
                string users =
                    Licensing.Subscription.LicenseQuantity == 1
                        ? "person"
                        : "people";

                // LicenseKey was assigned just above, so placeholder {5} shows the current
                // subscription code on its own line after Environment.NewLine.
                LicenseInfo = string.Format(
                    "This license is registered to {0} and can be used by {1} {2} on up to {3} computers.{4}License key: {5}",
                    Licensing.Subscription.LicensedTo,
                    Licensing.Subscription.LicenseQuantity,
                    users,
                    Licensing.Subscription.LicenseQuantity * 3,
                    Environment.NewLine,
                    LicenseKey);
            }

            // The license type can change while IsTrial stays the same, and the IsTrial setter
            // notifies only on a change, so IsUpgradeable is announced here on every refresh.
            RaisePropertyChanged(() => IsUpgradeable);
        }

        /// <summary>
        /// Both validator events lead to the same full refresh.
        /// </summary>
        private void Instance_IsTrialChanged(object sender, EventArgs e) {
            RefreshLicenseInfo();
        }

        private void Instance_LicenseTypeChanged(object sender, EventArgs e) {
            RefreshLicenseInfo();
        }

        /// <summary>
        /// Success and failure are handled the same way: a modal dialog built from the returned
        /// UpdateInfo, which blocks until the user closes it.
        /// </summary>
        private void UpdateChecker_UpdateCheckCompleted(object sender, UpdateInfo updateInfo) {
            var checkWindow = new CheckForUpdatesWindow(new CheckForUpdatesViewModel(updateInfo));
            checkWindow.ShowDialog();
        }

        private void UpdateChecker_UpdateCheckFailed(object sender, UpdateInfo updateInfo) {
            var checkWindow = new CheckForUpdatesWindow(new CheckForUpdatesViewModel(updateInfo));
            checkWindow.ShowDialog();
        }
    }
}
