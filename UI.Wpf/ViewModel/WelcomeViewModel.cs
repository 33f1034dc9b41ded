/*
 * Runs the first-start wizard. A welcome screen offers three choices (start a trial, purchase, or
 * activate a license), and each choice has its own page, switched by IsShowing flags. NextCommand
 * reads the selected choice and moves to its page. For a trial, it calls the licensing layer,
 * stores the new TrialViewModel on the shared LicensingViewModel and reports the outcome.
 * BackCommand returns to the welcome screen. Several flag setters also set the window title and
 * whether Back is offered, so the order in which flags are set decides the final title.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data.Licensing;

namespace UI.Wpf.ViewModel
{
    public class WelcomeViewModel : BaseViewModel
    {
        /// <summary>
        /// Raised with null args when the wizard should close, before a web page is opened.
        /// </summary>
        public event EventHandler CloseCommanded;

        #region fields

        private ActivateLicenseViewModel _activateLicense;

        private ICommand _backCommand;

        private ICommand _contactUsCommand;

        private bool _isActivateSelected;

        /// <summary>
        /// Bound to the Back button; set by the page and activation setters rather than by the
        /// commands.
        /// </summary>
        private bool _isBackNavigationApplicable;

        private bool _isPurchaseNowSelected;

        private bool _isShowingActivateLicense;

        private bool _isShowingPurchaseNow;

        private bool _isShowingTrialActivation;

        /// <summary>
        /// Starts on the welcome screen, and _isStartTrialSelected starts true, so Next begins a
        /// trial unless the user picks another option.
        /// </summary>
        private bool _isShowingWelcomeScreen = true;

        private bool _isStartTrialSelected = true;

        private bool _isTrialActivationInProgress;

        /// <summary>
        /// Null means no outcome yet, true means success and false means failure; only false
        /// re-enables Back.
        /// </summary>
        private bool? _isTrialActivationSuccessful;

        private ICommand _nextCommand;

        private string _title = "Welcome to PrintableCal";

        private string _trialActivationResult;

        #endregion fields

        /// <summary>
        /// The licensing view model is shared with the caller; ActivateTrial replaces its Trial.
        /// </summary>
        public WelcomeViewModel(LicensingViewModel licensing)
        {
            Licensing = licensing;
            Purchase = new PurchaseViewModel();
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
                         // IsShowingTrialActivation retitles on any change, so the welcome flag is
                         // set last to leave the welcome title in place.
                         IsShowingTrialActivation = false;
                         IsShowingPurchaseNow = false;
                         IsShowingActivateLicense = false;
                         IsShowingWelcomeScreen = true;
                     }
                     catch (Exception ex)
                     {
                         FormError.ShowError(ex);
                     }
                 }));
            }
        }

        public ICommand ContactUsCommand
        {
            get
            {
                return _contactUsCommand ?? (_contactUsCommand = new RelayCommand(() =>
                 {
                     try
                     {
                         ProcessUtils.OpenWebPage("https://www.vendor.example/Contact-Us");
                     }
                     catch (Exception ex)
                     {
                         FormError.ShowError(ex);
                     }
                 }));
            }
        }

        public bool IsActivateSelected
        {
            get { return _isActivateSelected; }
            set
            {
                if (_isActivateSelected != value)
                {
                    _isActivateSelected = value;
                    // Selecting the activate option creates a fresh ActivateLicenseViewModel,
                    // discarding any earlier entry.
                    if (_isActivateSelected)
                    {
                        ActivateLicense = new ActivateLicenseViewModel();
                    }
                    RaisePropertyChanged("IsActivateSelected");
                }
            }
        }

        public bool IsBackNavigationApplicable
        {
            get { return _isBackNavigationApplicable; }
            set
            {
                if (_isBackNavigationApplicable != value)
                {
                    _isBackNavigationApplicable = value;
                    RaisePropertyChanged("IsBackNavigationApplicable");
                }
            }
        }

        public bool IsPurchaseNowSelected
        {
            get { return _isPurchaseNowSelected; }
            set
            {
                if (_isPurchaseNowSelected != value)
                {
                    _isPurchaseNowSelected = value;
                    RaisePropertyChanged("IsPurchaseNowSelected");
                }
            }
        }

        public bool IsShowingActivateLicense
        {
            get { return _isShowingActivateLicense; }
            set
            {
                if (_isShowingActivateLicense != value)
                {
                    _isShowingActivateLicense = value;
                    RaisePropertyChanged("IsShowingActivateLicense");
                }
                // This check sits outside the change check, so setting true again still reapplies
                // the title and enables Back.
                if (_isShowingActivateLicense)
                {
                    Title = "Activate License";
                    IsBackNavigationApplicable = true;
                }
            }
        }

        public bool IsShowingPurchaseNow
        {
            get { return _isShowingPurchaseNow; }
            set
            {
                if (_isShowingPurchaseNow != value)
                {
                    _isShowingPurchaseNow = value;
                    RaisePropertyChanged("IsShowingPurchaseNow");
                }
                // Same rule as the activation page: the title and Back are reapplied on every set
                // to true.
                if (_isShowingPurchaseNow)
                {
                    Title = "Purchase PrintableCal";
                    IsBackNavigationApplicable = true;
                }
            }
        }

        public bool IsShowingTrialActivation
        {
            get { return _isShowingTrialActivation; }
            set
            {
                if (_isShowingTrialActivation != value)
                {
                    // Unlike the other page flags, the title changes here on any change, including
                    // a change to false.
                    Title = "PrintableCal Trial";
                    _isShowingTrialActivation = value;
                    RaisePropertyChanged("IsShowingTrialActivation");
                }
            }
        }

        public bool IsShowingWelcomeScreen
        {
            get { return _isShowingWelcomeScreen; }
            set
            {
                if (_isShowingWelcomeScreen != value)
                {
                    _isShowingWelcomeScreen = value;
                    RaisePropertyChanged("IsShowingWelcomeScreen");
                }
                // Showing the welcome screen hides Back and restores the welcome title, even when
                // it was already shown.
                if (_isShowingWelcomeScreen)
                {
                    Title = "Welcome to PrintableCal";
                    IsBackNavigationApplicable = false;
                }
            }
        }

        public bool IsStartTrialSelected
        {
            get { return _isStartTrialSelected; }
            set
            {
                if (_isStartTrialSelected != value)
                {
                    _isStartTrialSelected = value;
                    RaisePropertyChanged("IsStartTrialSelected");
                }
            }
        }

        public bool IsTrialActivationInProgress
        {
            get { return _isTrialActivationInProgress; }
            set
            {
                if (_isTrialActivationInProgress != value)
                {
                    _isTrialActivationInProgress = value;
                    RaisePropertyChanged("IsTrialActivationInProgress");
                }
                // Back is disabled while activation runs; clearing this flag does not re-enable
                // it, which is left to a failed outcome.
                if (_isTrialActivationInProgress)
                {
                    IsBackNavigationApplicable = false;
                }
            }
        }

        public bool? IsTrialActivationSuccessful
        {
            get { return _isTrialActivationSuccessful; }
            set
            {
                if (_isTrialActivationSuccessful != value)
                {
                    _isTrialActivationSuccessful = value;
                    RaisePropertyChanged("IsTrialActivationSuccessful");
                }
                // A failure lets the user go back and choose another option; success and the null
                // reset leave Back as it is.
                if (_isTrialActivationSuccessful.HasValue && _isTrialActivationSuccessful.Value == false)
                {
                    IsBackNavigationApplicable = true;
                }
            }
        }

        public LicensingViewModel Licensing { get; }

        public ICommand NextCommand
        {
            get
            {
                return _nextCommand ?? (_nextCommand = new RelayCommand(async () =>
                 {
                     try
                     {
                         IsShowingWelcomeScreen = false;
                         // The options are checked in the order trial, purchase, activate, so if
                         // more than one flag is true the first wins.
                         if (_isStartTrialSelected)
                         {
                             // The page flags are set before the await, so the trial page, with
                             // its in-progress state, is visible while activation runs.
                             IsShowingTrialActivation = true;
                             IsShowingPurchaseNow = false;
                             IsShowingActivateLicense = false;
                             await ActivateTrial().ConfigureAwait(false);
                         }
                         else if (_isPurchaseNowSelected)
                         {
                             try
                             {
                                 // When the licensing layer reports an affiliate, the in-app
                                 // purchase page is skipped: the wizard is asked to close and a
                                 // web page is opened instead.
                                 if (Pribedex.PrintableCal.Data.Licensing.Licensing.IsAffiliate)
                                 {
                                     CloseCommanded?.Invoke(this, null);
                                     ProcessUtils.OpenWebPage("https://www.vendor.example/License");
                                 }
                                 else
                                 {
                                     // The wait cursor spans Purchase.InitializeAsync; the finally
                                     // block clears it whichever path is taken.
                                     System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                                     await Purchase.InitializeAsync();
                                     // Makes bindings re-read the same Purchase instance after
                                     // initialization.
                                     RaisePropertyChanged(() => Purchase);
                                     IsShowingTrialActivation = false;
                                     IsShowingPurchaseNow = true;
                                     IsShowingActivateLicense = false;
                                 }
                             }
                             catch
                             {
                                 // Any failure while preparing the in-app purchase page falls back
                                 // to the affiliate path of closing and opening a web page, so
                                 // FormError is not shown for it.
                                 CloseCommanded?.Invoke(this, null);
                                 ProcessUtils.OpenWebPage("https://www.vendor.example/License");
                             }
                             finally
                             {
                                 System.Windows.Input.Mouse.OverrideCursor = null;
                             }
                         }
                         else if (_isActivateSelected)
                         {
                             IsShowingTrialActivation = false;
                             IsShowingPurchaseNow = false;
                             // The activation form comes from ActivateLicense, which was created
                             // when IsActivateSelected became true.
                             IsShowingActivateLicense = true;
                         }
                     }
                     catch (Exception ex)
                     {
                         FormError.ShowError(ex);
                     }
                 }));
            }
        }

        public PurchaseViewModel Purchase { get; }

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

        public string TrialActivationResult
        {
            get { return _trialActivationResult; }
            set
            {
                if (_trialActivationResult != value)
                {
                    _trialActivationResult = value;
                    RaisePropertyChanged("TrialActivationResult");
                }
            }
        }

        /// <summary>
        /// Resets the outcome, asks the licensing layer to activate a trial for this machine name,
        /// and records the result in TrialActivationResult and IsTrialActivationSuccessful. Errors
        /// from the call become a message here rather than reaching NextCommand's handler.
        /// </summary>
        private async Task ActivateTrial()
        {
            try
            {
                // In-progress is set first so Back is disabled before the call; the null and the
                // empty text clear any earlier attempt's outcome.
                IsTrialActivationInProgress = true;
                IsTrialActivationSuccessful = null;
                TrialActivationResult = "";
                var trial = await Pribedex.PrintableCal.Data.Licensing.Licensing.ActivateTrialAsync(Environment.MachineName);
                // The shared Licensing view model gets a new TrialViewModel even when the result
                // is null; that model then starts no countdown.
                Licensing.Trial = new TrialViewModel(trial);
                // A null trial sets no message and leaves IsTrialActivationSuccessful null, so
                // nothing here re-enables Back.
                if (trial != null)
                {
                    TrialActivationResult = "All the features of PrintableCal Ultimate have been unlocked and will be available until your trial period expires on " + trial.Expiration_Date.ToLongDateString() + ".";
                    IsTrialActivationSuccessful = true;
                }
            }
            catch (Exception ex)
            {
                // The failure text includes the exception message; setting false then lets the
                // user go back.
                TrialActivationResult = "Sorry, an error occurred while attempting to activate the trial: " + ex.Message;
                IsTrialActivationSuccessful = false;
            }
            finally
            {
                IsTrialActivationInProgress = false;
            }
        }
    }
}
