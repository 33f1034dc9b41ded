/*
 * Drives the trial window, which counts down to the trial's expiration and switches between the
 * active-trial, expired-trial, activation and purchase pages through visibility flags. A
 * one-second dispatcher timer calls RefreshExpiration, which updates the day, hour, minute and
 * second counters until the expiration passes and then latches IsExpired. Several page-flag
 * setters also reassign Title, so the order in which commands flip the flags decides the title
 * left showing. A handler on the license validator singleton keeps IsLicenseActivated current, and
 * Cleanup detaches it and the tick handler.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;

namespace UI.Wpf.ViewModel
{
    public class TrialViewModel : BaseViewModel
    {
        /// <summary>
        /// Created only for a trial that has not expired at construction, and null otherwise.
        /// </summary>
        private readonly DispatcherTimer _timer;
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

        public TrialViewModel(TrialActivation trial)
        {
            Purchase = new PurchaseViewModel();

            if (trial != null)
            {
                // Converted to local time so it is on the same clock as DateTime.Now in every
                // comparison and in the countdown.
                Expiration = trial.Expiration_Date.ToLocalTime();

                if (Expiration < DateTime.Now)
                {
                    IsExpired = true;
                }
                else
                {
                    IsActiveTrialPageVisible = true;
                    // Enabled on creation, so ticks start at once on the creating thread's
                    // dispatcher.
                    _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1), IsEnabled = true };
                    _timer.Tick += Timer_Tick;

                    // Runs after the timer exists because RefreshExpiration may disable it. It
                    // also fills the counters before the first tick a second later.
                    RefreshExpiration();
                }
            }

            LicenseValidator.Instance.LicenseTypeChanged += Instance_LicenseTypeChanged;
        }

        public event EventHandler CloseCommanded;

        public ActivateLicenseViewModel ActivateLicense
        {
            get => _activateLicense;
            set
            {
                if (_activateLicense != value)
                {
                    _activateLicense = value;
                    RaisePropertyChanged(nameof(ActivateLicense));
                }
            }
        }

        /// <summary>
        /// Hides the activation and purchase pages and returns to whichever trial page fits the
        /// current time. With a null trial, Expiration is DateTime.MinValue, so the expired page is
        /// chosen.
        /// </summary>
        public ICommand BackCommand =>
            _backCommand ?? (_backCommand = new RelayCommand(() =>
            {
                try
                {
                    IsActivatePageVisible = false;
                    IsPurchasePageVisible = false;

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
                catch (Exception exe)
                {
                    FormError.ShowError(exe);
                }
            }));

        public int DaysRemaining
        {
            get => _daysRemaining;
            set
            {
                if (_daysRemaining != value)
                {
                    _daysRemaining = value;
                    RaisePropertyChanged(nameof(DaysRemaining));
                }
            }
        }

        public DateTime Expiration { get; }

        public int HoursRemaining
        {
            get => _hoursRemaining;
            set
            {
                if (_hoursRemaining != value)
                {
                    _hoursRemaining = value;
                    RaisePropertyChanged(nameof(HoursRemaining));
                }
            }
        }

        /// <summary>
        /// Each showing replaces ActivateLicense with a new instance, so the page starts from a
        /// fresh view model. The title is reassigned on any change, including hiding.
        /// </summary>
        public bool IsActivatePageVisible
        {
            get => _isActivatePageVisible;
            set
            {
                if (_isActivatePageVisible != value)
                {
                    _isActivatePageVisible = value;

                    if (_isActivatePageVisible)
                    {
                        ActivateLicense = new ActivateLicenseViewModel();
                    }

                    RaisePropertyChanged(nameof(IsActivatePageVisible));
                    Title = "Activate PrintableCal";
                }
            }
        }

        public bool IsActiveTrialPageVisible
        {
            get => _isActiveTrialPageVisible;
            set
            {
                if (_isActiveTrialPageVisible != value)
                {
                    _isActiveTrialPageVisible = value;
                    RaisePropertyChanged(nameof(IsActiveTrialPageVisible));
                }
            }
        }

        /// <summary>
        /// One-way latch: only a change to true is acted on, so assigning false does nothing.
        /// Expiry switches the title, hides the active page and shows the expired page unless the
        /// purchase page is open.
        /// </summary>
        public bool IsExpired
        {
            get => _isExpired;
            set
            {
                if (_isExpired != value && value)
                {
                    _isExpired = true;
                    RaisePropertyChanged(nameof(IsExpired));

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
            get => _isExpiredTrialPageVisible;
            set
            {
                if (_isExpiredTrialPageVisible != value)
                {
                    _isExpiredTrialPageVisible = value;
                    RaisePropertyChanged(nameof(IsExpiredTrialPageVisible));
                }
            }
        }

        public bool IsLicenseActivated
        {
            get => _isLicenseActivated;
            set
            {
                if (_isLicenseActivated != value)
                {
                    _isLicenseActivated = value;
                    RaisePropertyChanged(nameof(IsLicenseActivated));
                }
            }
        }

        /// <summary>
        /// Backed directly by program settings and saved on each change, so the choice outlives
        /// this view model.
        /// </summary>
        public bool IsNagSuppressed
        {
            get => ProgramSettings.SuppressNag;
            set
            {
                if (ProgramSettings.SuppressNag != value)
                {
                    ProgramSettings.SuppressNag = value;
                    ProgramSettings.Save();
                    RaisePropertyChanged(nameof(IsNagSuppressed));
                }
            }
        }

        /// <summary>
        /// As with the activation page, the title is reassigned on any change, including hiding.
        /// </summary>
        public bool IsPurchasePageVisible
        {
            get => _isPurchasePageVisible;
            set
            {
                if (_isPurchasePageVisible != value)
                {
                    _isPurchasePageVisible = value;
                    RaisePropertyChanged(nameof(IsPurchasePageVisible));
                    Title = "Purchase PrintableCal";
                }
            }
        }

        public int MinutesRemaining
        {
            get => _minutesRemaining;
            set
            {
                if (_minutesRemaining != value)
                {
                    _minutesRemaining = value;
                    RaisePropertyChanged(nameof(MinutesRemaining));
                }
            }
        }

        public PurchaseViewModel Purchase { get; }

        public int SecondsRemaining
        {
            get => _secondsRemaining;
            set
            {
                if (_secondsRemaining != value)
                {
                    _secondsRemaining = value;
                    RaisePropertyChanged(nameof(SecondsRemaining));
                }
            }
        }

        /// <summary>
        /// Hides both trial pages first, then shows the activation page, whose setter sets the
        /// title.
        /// </summary>
        public ICommand ShowActivatePageCommand =>
            _showActivatePageCommand ?? (_showActivatePageCommand = new RelayCommand(() =>
            {
                try
                {
                    IsActiveTrialPageVisible = false;
                    IsExpiredTrialPageVisible = false;
                    IsActivatePageVisible = true;
                }
                catch (Exception exe)
                {
                    FormError.ShowError(exe);
                }
            }));

        /// <summary>
        /// Affiliate installs close the window and open the license web page instead of the in-app
        /// purchase page. Otherwise the wait cursor stays up while the purchase data loads. The
        /// finally block resets the cursor on every path, including the early return and errors.
        /// </summary>
        public ICommand ShowPurchasePageCommand =>
            _showPurchasePageCommand ?? (_showPurchasePageCommand = new RelayCommand(async () =>
            {
                try
                {
                    if (Pribedex.PrintableCal.Data.Licensing.Licensing.IsAffiliate)
                    {
                        CloseCommanded?.Invoke(this, null);
                        ProcessUtils.OpenWebPage("https://www.vendor.example/License");
                        return;
                    }

                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                    await Purchase.InitializeAsync();
                    // The Purchase reference itself does not change, so this notification prompts
                    // the view to re-read it after loading.
                    RaisePropertyChanged(() => Purchase);

                    // Pages switch only after loading succeeds; on failure the error is shown and
                    // the current page stays.
                    IsActiveTrialPageVisible = false;
                    IsExpiredTrialPageVisible = false;
                    IsPurchasePageVisible = true;
                }
                catch (Exception exe)
                {
                    FormError.ShowError(exe);
                }
                finally
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                }
            }));

        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    RaisePropertyChanged(nameof(Title));
                }
            }
        }

        /// <summary>
        /// Removes the tick handler and the validator event handler; while the latter stays
        /// attached, the validator's event keeps this instance reachable.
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

        /// <summary>
        /// A license counts as activated only when it is not a trial and its type is known.
        /// </summary>
        private void Instance_LicenseTypeChanged(object sender, EventArgs e)
        {
            IsLicenseActivated = !LicenseValidator.Instance.IsTrial && LicenseValidator.Instance.LicenseType != LicenseType.Unknown;
        }

        /// <summary>
        /// Reached only from the constructor after the timer is created and from its ticks, so
        /// _timer is set here. Example: with 2 days, 3 hours, 4 minutes and 5.6 seconds left, the
        /// counters become 2, 3, 4 and 5, because TimeSpan components truncate. Once the expiration
        /// has passed, IsExpired is latched and the timer is disabled, so the countdown stops.
        /// </summary>
        private void RefreshExpiration()
        {
            if (DateTime.Now > Expiration)
            {
                IsExpired = true;
                _timer.IsEnabled = false;
                return;
            }

            TimeSpan ts = Expiration - DateTime.Now;

            DaysRemaining = ts.Days;
            HoursRemaining = ts.Hours;
            MinutesRemaining = ts.Minutes;
            SecondsRemaining = ts.Seconds;
        }

        /// <summary>
        /// Any exception is discarded, so a failed refresh does not surface from the dispatcher;
        /// while the timer is enabled, the next tick tries again.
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
