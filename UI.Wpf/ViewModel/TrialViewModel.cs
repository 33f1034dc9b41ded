/*
 * Runs the trial dialog. It counts down to the trial's expiry and switches between the active,
 * expired, activation and purchase pages through visibility flags. It also reports when a
 * non-trial license above Lite is active. The constructor converts the expiry to local time and
 * either marks the trial expired or starts a one-second DispatcherTimer. Each tick recomputes the
 * remaining days, hours, minutes and seconds until expiry sets IsExpired and stops the timer.
 * License changes arrive through the LicenseValidator singleton's event; Cleanup removes that
 * handler and the tick handler.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Windows.Input;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data.Utilities;

namespace UI.Wpf.ViewModel
{
    public class TrialViewModel : BaseViewModel
    {
        #region fields

        /// <summary>
        /// Created only for a trial that has not yet expired; it stays null for a missing or
        /// expired trial, which is why Cleanup checks it.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _timer;

        private ActivateLicenseViewModel _activateLicense;

        private ICommand _backCommand;

        private int _daysRemaining;

        private int _hoursRemaining;

        private bool _isActivatePageVisible;

        private bool _isActiveTrialPageVisible;

        private bool _isExpired;

        private bool _isExpiredTrialPageVisible;

        private bool _isLicenseActivated;

        private bool _isPurchasePageVisible;

        private int _minutesRemaining;

        private int _secondsRemaining;

        private ICommand _showActivatePageCommand;

        private ICommand _showPurchasePageCommand;

        private string _title = "PrintableCal Trial";

        #endregion fields

        /// <summary>
        /// Raised with null args when the dialog should close, before the purchase web page is
        /// opened for affiliates.
        /// </summary>
        public event EventHandler CloseCommanded;

        public TrialViewModel(Pribedex.PrintableCal.Data.Licensing.TrialActivation trial)
        {
            Purchase = new PurchaseViewModel();
            // With no trial, Expiration keeps DateTime.MinValue and no page flag is set here.
            if (trial != null)
            {
                // Converted to local time so it can be compared with DateTime.Now, which is local,
                // here, in BackCommand and in RefreshExpiration.
                Expiration = trial.Expiration_Date.ToLocalTime();
                if (Expiration < DateTime.Now)
                {
                    IsExpired = true;
                }
                else
                {
                    IsActiveTrialPageVisible = true;
                    _timer = new System.Windows.Threading.DispatcherTimer()
                    {
                        Interval = TimeSpan.FromSeconds(1),
                        IsEnabled = true
                    };
                    _timer.Tick += Timer_Tick;
                    // Called once right away so the countdown values are filled before the first
                    // tick a second later.
                    RefreshExpiration();
                }
            }
            // The singleton keeps a reference to this instance through this handler until Cleanup
            // removes it.
            LicenseValidator.Instance.LicenseTypeChanged += Instance_LicenseTypeChanged;
        }

        public ActivateLicenseViewModel ActivateLicense
        {
            get { return _activateLicense; }
            set
            {
                if (_activateLicense != value)
                {
                    _activateLicense = value;
                    RaisePropertyChanged("ActivateLicense");
                }
            }
        }

        public ICommand BackCommand
        {
            get
            {
                return _backCommand ?? (_backCommand = new RelayCommand(() =>
                 {
                     try
                     {
                         IsActivatePageVisible = false;
                         IsPurchasePageVisible = false;
                         // The page is chosen from the clock rather than from IsExpired. A trial
                         // that ran out while the purchase page was open, which left the expired
                         // page hidden, therefore lands on the expired page.
                         if (DateTime.Now > Expiration)
                         {
                             IsActiveTrialPageVisible = false;
                             IsExpiredTrialPageVisible = true;
                         }
                         else
                         {
                             IsExpiredTrialPageVisible = false;
                             IsActiveTrialPageVisible = true;
                         }
                     }
                     catch (Exception ex)
                     {
                         FormError.ShowError(ex);
                     }
                 }));
            }
        }

        public int DaysRemaining
        {
            get { return _daysRemaining; }
            set
            {
                if (_daysRemaining != value)
                {
                    _daysRemaining = value;
                    RaisePropertyChanged("DaysRemaining");
                }
            }
        }

        /// <summary>
        /// Local expiry time, set only in the constructor; every expiry comparison in this class
        /// reads it.
        /// </summary>
        public DateTime Expiration { get; }

        public int HoursRemaining
        {
            get { return _hoursRemaining; }
            set
            {
                if (_hoursRemaining != value)
                {
                    _hoursRemaining = value;
                    RaisePropertyChanged("HoursRemaining");
                }
            }
        }

        public bool IsActivatePageVisible
        {
            get { return _isActivatePageVisible; }
            set
            {
                if (_isActivatePageVisible != value)
                {
                    _isActivatePageVisible = value;
                    // Each time the activation page is shown, a fresh ActivateLicenseViewModel
                    // replaces the old one, so earlier input does not carry over.
                    if (_isActivatePageVisible)
                    {
                        ActivateLicense = new ActivateLicenseViewModel();
                    }
                    RaisePropertyChanged("IsActivatePageVisible");
                    Title = "Activate PrintableCal";
                }
            }
        }

        public bool IsActiveTrialPageVisible
        {
            get { return _isActiveTrialPageVisible; }
            set
            {
                if (_isActiveTrialPageVisible != value)
                {
                    _isActiveTrialPageVisible = value;
                    RaisePropertyChanged("IsActiveTrialPageVisible");
                }
            }
        }

        public bool IsExpired
        {
            get { return _isExpired; }
            set
            {
                // The flag only moves one way: only a change to true is applied, and setting false
                // is ignored. When it expires, the active page is hidden and the expired page
                // shown, unless the purchase page is open; in that case BackCommand shows the
                // expired page later.
                if (_isExpired != value && value == true)
                {
                    _isExpired = true;
                    RaisePropertyChanged("IsExpired");
                    Title = "PrintableCal Lite";
                    IsActiveTrialPageVisible = false;
                    if (!IsPurchasePageVisible)
                    {
                        IsExpiredTrialPageVisible = true;
                    }
                }
            }
        }

        public bool IsExpiredTrialPageVisible
        {
            get { return _isExpiredTrialPageVisible; }
            set
            {
                if (_isExpiredTrialPageVisible != value)
                {
                    _isExpiredTrialPageVisible = value;
                    RaisePropertyChanged("IsExpiredTrialPageVisible");
                }
            }
        }

        public bool IsLicenseActivated
        {
            get { return _isLicenseActivated; }
            set
            {
                if (_isLicenseActivated != value)
                {
                    _isLicenseActivated = value;
                    RaisePropertyChanged("IsLicenseActivated");
                }
            }
        }

        public bool IsNagSuppressed
        {
            // Backed directly by program settings and saved on every change, so the choice
            // persists without a separate save step.
            get { return ProgramSettings.SuppressNag; }
            set
            {
                if (ProgramSettings.SuppressNag != value)
                {
                    ProgramSettings.SuppressNag = value;
                    ProgramSettings.Save();
                    RaisePropertyChanged("IsNagSuppressed");
                }
            }
        }

        public bool IsPurchasePageVisible
        {
            get { return _isPurchasePageVisible; }
            set
            {
                if (_isPurchasePageVisible != value)
                {
                    _isPurchasePageVisible = value;
                    RaisePropertyChanged("IsPurchasePageVisible");
                    Title = "Purchase PrintableCal";
                }
            }
        }

        public int MinutesRemaining
        {
            get { return _minutesRemaining; }
            set
            {
                if (_minutesRemaining != value)
                {
                    _minutesRemaining = value;
                    RaisePropertyChanged("MinutesRemaining");
                }
            }
        }

        public PurchaseViewModel Purchase { get; }

        public int SecondsRemaining
        {
            get { return _secondsRemaining; }
            set
            {
                if (_secondsRemaining != value)
                {
                    _secondsRemaining = value;
                    RaisePropertyChanged("SecondsRemaining");
                }
            }
        }

        public ICommand ShowActivatePageCommand
        {
            get
            {
                return _showActivatePageCommand ?? (_showActivatePageCommand = new RelayCommand(() =>
                 {
                     try
                     {
                         // Both trial pages are hidden before the activation page is shown, so
                         // only one page flag is true.
                         IsActiveTrialPageVisible = false;
                         IsExpiredTrialPageVisible = false;
                         IsActivatePageVisible = true;
                     }
                     catch (Exception ex)
                     {
                         FormError.ShowError(ex);
                     }
                 }));
            }
        }

        public ICommand ShowPurchasePageCommand
        {
            get
            {
                return _showPurchasePageCommand ?? (_showPurchasePageCommand = new RelayCommand(async () =>
                 {
                     try
                     {
                         // When the licensing layer reports an affiliate, the in-app purchase page
                         // is skipped: the dialog is asked to close and a web page is opened
                         // instead.
                         if (Pribedex.PrintableCal.Data.Licensing.Licensing.IsAffiliate)
                         {
                             CloseCommanded?.Invoke(this, null);
                             ProcessUtils.OpenWebPage("https://www.vendor.example/License");
                         }
                         else
                         {
                             // The wait cursor covers the await on Purchase.InitializeAsync; the
                             // finally block clears it on success, on failure and on the affiliate
                             // path alike.
                             System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                             await Purchase.InitializeAsync();
                             // Purchase is the same instance, but raising the change makes
                             // bindings re-read it after initialization.
                             RaisePropertyChanged(() => Purchase);
                             IsActiveTrialPageVisible = false;
                             IsExpiredTrialPageVisible = false;
                             IsPurchasePageVisible = true;
                         }
                     }
                     catch (Exception ex)
                     {
                         FormError.ShowError(ex);
                     }
                     finally
                     {
                         System.Windows.Input.Mouse.OverrideCursor = null;
                     }
                 }));
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title != value)
                {
                    _title = value;
                    RaisePropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// Detaches the tick handler and the singleton event so neither keeps calling into this
        /// instance.
        /// </summary>
        public override void Cleanup()
        {
            if (_timer != null)
            {
                _timer.Tick -= Timer_Tick;
            }
            LicenseValidator.Instance.LicenseTypeChanged -= Instance_LicenseTypeChanged;
            base.Cleanup();
        }

        private void Instance_LicenseTypeChanged(object sender, EventArgs e)
        {
            // Counts as activated only for a non-trial license above Lite; for example an Ultimate
            // trial gives false and a non-trial Standard license gives true.
            IsLicenseActivated = !LicenseValidator.Instance.IsTrial && LicenseValidator.Instance.LicenseType != LicenseType.Lite;
        }

        private void RefreshExpiration()
        {
            // Past expiry the timer is disabled, so no further ticks arrive after this one.
            if (DateTime.Now > Expiration)
            {
                IsExpired = true;
                _timer.IsEnabled = false;
            }
            else
            {
                // The fields are the TimeSpan's components, so each stays in its own range: 2 days
                // 3 hours 4 minutes 5 seconds left gives 2, 3, 4 and 5, and hours never exceed 23.
                TimeSpan diff = Expiration - DateTime.Now;
                DaysRemaining = diff.Days;
                HoursRemaining = diff.Hours;
                MinutesRemaining = diff.Minutes;
                SecondsRemaining = diff.Seconds;
            }
        }

        /// <summary>
        /// Exceptions during a tick are swallowed, so a failure neither reaches the dispatcher nor
        /// stops the timer.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                RefreshExpiration();
            }
            catch
            {
            }
        }
    }
}
