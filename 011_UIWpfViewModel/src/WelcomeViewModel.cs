/*
 * Runs the first-start window, where the user picks between starting a trial, buying, or
 * activating a license, and then presses Next. Selection flags record the choice. NextCommand
 * turns that choice into one of the IsShowing page flags, whose setters also set the title and
 * whether back navigation is offered. Starting a trial calls the licensing layer with the machine
 * name and stores a new TrialViewModel on the shared LicensingViewModel. BackCommand returns to
 * the welcome screen from any page.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data.Licensing;

namespace UI.Wpf.ViewModel
{
    public class WelcomeViewModel : BaseViewModel
    {
        /// <summary>
        /// The given Licensing object is the one that receives the new trial view model when a
        /// trial is activated.
        /// </summary>
        public WelcomeViewModel(LicensingViewModel licensing)
        {
            Licensing = licensing;
            Purchase = new PurchaseViewModel();
        }

        public event EventHandler CloseCommanded;

        private ActivateLicenseViewModel _activateLicense;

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

        private ICommand _backCommand;

        /// <summary>
        /// The welcome flag is set last. Clearing the trial flag resets the title to the trial
        /// title, and the welcome setter then overwrites it and turns back navigation off.
        /// </summary>
        public ICommand BackCommand =>
            _backCommand ?? (_backCommand = new RelayCommand(() =>
            {
                try
                {
                    IsShowingTrialActivation = false;
                    IsShowingPurchaseNow = false;
                    IsShowingActivateLicense = false;
                    IsShowingWelcomeScreen = true;
                }
                catch (Exception exe)
                {
                    FormError.ShowError(exe);
                }
            }));

        private ICommand _contactUsCommand;

        /// <summary>
        /// Failures to open the page are reported through the shared error form.
        /// </summary>
        public ICommand ContactUsCommand =>
            _contactUsCommand ?? (_contactUsCommand = new RelayCommand(() =>
            {
                try
                {
                    ProcessUtils.OpenWebPage("https://www.vendor.example/Contact-Us");
                }
                catch (Exception exe)
                {
                    FormError.ShowError(exe);
                }
            }));

        private bool _isActivateSelected;

        /// <summary>
        /// Each selection creates a fresh ActivateLicenseViewModel for the activation page.
        /// </summary>
        public bool IsActivateSelected
        {
            get => _isActivateSelected;

            set
            {
                if (_isActivateSelected != value)
                {
                    _isActivateSelected = value;

                    if (_isActivateSelected)
                    {
                        ActivateLicense = new ActivateLicenseViewModel();
                    }

                    RaisePropertyChanged(nameof(IsActivateSelected));
                }
            }
        }

        private bool _isBackNavigationApplicable;

        /// <summary>
        /// Turned on and off by the page setters and the trial-activation state setters below.
        /// </summary>
        public bool IsBackNavigationApplicable
        {
            get => _isBackNavigationApplicable;
            set
            {
                if (_isBackNavigationApplicable != value)
                {
                    _isBackNavigationApplicable = value;
                    RaisePropertyChanged(nameof(IsBackNavigationApplicable));
                }
            }
        }

        private bool _isPurchaseNowSelected;

        public bool IsPurchaseNowSelected
        {
            get => _isPurchaseNowSelected;

            set
            {
                if (_isPurchaseNowSelected != value)
                {
                    _isPurchaseNowSelected = value;
                    RaisePropertyChanged(nameof(IsPurchaseNowSelected));
                }
            }
        }

        private bool _isShowingActivateLicense;

        /// <summary>
        /// Title and back navigation are applied on every assignment of true, not only on a change,
        /// so assigning true again restores them.
        /// </summary>
        public bool IsShowingActivateLicense
        {
            get => _isShowingActivateLicense;
            set
            {
                if (_isShowingActivateLicense != value)
                {
                    _isShowingActivateLicense = value;
                    RaisePropertyChanged(nameof(IsShowingActivateLicense));
                }

                if (_isShowingActivateLicense)
                {
                    Title = "Activate License";
                    IsBackNavigationApplicable = true;
                }
            }
        }

        private bool _isShowingPurchaseNow;

        /// <summary>
        /// Like the activation page, this applies the title and back navigation on every assignment
        /// of true.
        /// </summary>
        public bool IsShowingPurchaseNow
        {
            get => _isShowingPurchaseNow;
            set
            {
                if (_isShowingPurchaseNow != value)
                {
                    _isShowingPurchaseNow = value;
                    RaisePropertyChanged(nameof(IsShowingPurchaseNow));
                }

                if (_isShowingPurchaseNow)
                {
                    Title = "Purchase PrintableCal";
                    IsBackNavigationApplicable = true;
                }
            }
        }

        private bool _isShowingTrialActivation;

        /// <summary>
        /// Unlike the other page flags, this sets the title on any change, including when the page
        /// is hidden.
        /// </summary>
        public bool IsShowingTrialActivation
        {
            get => _isShowingTrialActivation;

            set
            {
                if (_isShowingTrialActivation != value)
                {
                    Title = "PrintableCal Trial";
                    _isShowingTrialActivation = value;
                    RaisePropertyChanged(nameof(IsShowingTrialActivation));
                }
            }
        }

        private bool _isShowingWelcomeScreen = true;

        /// <summary>
        /// Starts true, matching the initial title, and showing it always turns back navigation
        /// off.
        /// </summary>
        public bool IsShowingWelcomeScreen
        {
            get => _isShowingWelcomeScreen;
            set
            {
                if (_isShowingWelcomeScreen != value)
                {
                    _isShowingWelcomeScreen = value;
                    RaisePropertyChanged(nameof(IsShowingWelcomeScreen));
                }

                if (_isShowingWelcomeScreen)
                {
                    Title = "Welcome to PrintableCal";
                    IsBackNavigationApplicable = false;
                }
            }
        }

        private bool _isStartTrialSelected = true;

        /// <summary>
        /// Starts true, so Next starts a trial unless this is cleared. Nothing here clears the
        /// other selection flags; NextCommand tests trial first, then purchase, then activate.
        /// </summary>
        public bool IsStartTrialSelected
        {
            get => _isStartTrialSelected;

            set
            {
                if (_isStartTrialSelected != value)
                {
                    _isStartTrialSelected = value;
                    RaisePropertyChanged(nameof(IsStartTrialSelected));
                }
            }
        }

        private bool _isTrialActivationInProgress;

        /// <summary>
        /// While a trial activation runs, Back is withdrawn; clearing the flag does not restore it.
        /// </summary>
        public bool IsTrialActivationInProgress
        {
            get => _isTrialActivationInProgress;
            set
            {
                if (_isTrialActivationInProgress != value)
                {
                    _isTrialActivationInProgress = value;
                    RaisePropertyChanged(nameof(IsTrialActivationInProgress));
                }

                if (_isTrialActivationInProgress)
                {
                    IsBackNavigationApplicable = false;
                }
            }
        }

        private bool? _isTrialActivationSuccessful;

        /// <summary>
        /// Null while pending or when no trial came back, true on success, false on failure. Only
        /// false re-enables Back, so the user can leave after an error.
        /// </summary>
        public bool? IsTrialActivationSuccessful
        {
            get => _isTrialActivationSuccessful;
            set
            {
                if (_isTrialActivationSuccessful != value)
                {
                    _isTrialActivationSuccessful = value;
                    RaisePropertyChanged(nameof(IsTrialActivationSuccessful));
                }

                if (_isTrialActivationSuccessful.HasValue && !_isTrialActivationSuccessful.Value)
                {
                    IsBackNavigationApplicable = true;
                }
            }
        }

        public LicensingViewModel Licensing { get; }

        private ICommand _nextCommand;

        public ICommand NextCommand =>
            _nextCommand ?? (_nextCommand = new RelayCommand(async () =>
            {
                try
                {
                    // The welcome screen is hidden before branching and the chosen branch shows
                    // its page; if no selection flag is true, no page remains visible.
                    IsShowingWelcomeScreen = false;

                    if (_isStartTrialSelected)
                    {
                        IsShowingTrialActivation = true;
                        IsShowingPurchaseNow = false;
                        IsShowingActivateLicense = false;

                        await ActivateTrial().ConfigureAwait(false);
                    }
                    else if (_isPurchaseNowSelected)
                    {
                        // This inner catch handles purchase failures by closing the window and
                        // opening the license web page, so the outer error form is not reached
                        // from this branch.
                        try
                        {
                            // Affiliate installs skip the in-app purchase page, and the return
                            // still runs the finally that resets the cursor.
                            if (Pribedex.PrintableCal.Data.Licensing.Licensing.IsAffiliate)
                            {
                                CloseCommanded?.Invoke(this, null);
                                ProcessUtils.OpenWebPage("https://www.vendor.example/License");
                                return;
                            }

                            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                            await Purchase.InitializeAsync();
                            // The Purchase reference is unchanged, so this notification prompts
                            // the view to re-read it after loading.
                            RaisePropertyChanged(() => Purchase);

                            IsShowingTrialActivation = false;
                            IsShowingPurchaseNow = true;
                            IsShowingActivateLicense = false;
                        }
                        catch
                        {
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
                        IsShowingActivateLicense = true;
                    }
                }
                catch (Exception exe)
                {
                    FormError.ShowError(exe);
                }
            }));

        public PurchaseViewModel Purchase { get; }

        private string _title = "Welcome to PrintableCal";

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

        private string _trialActivationResult;

        public string TrialActivationResult
        {
            get => _trialActivationResult;
            set
            {
                if (_trialActivationResult != value)
                {
                    _trialActivationResult = value;
                    RaisePropertyChanged(nameof(TrialActivationResult));
                }
            }
        }

        /// <summary>
        /// Resets the result state, asks the licensing layer for a trial for this machine name, and
        /// reports the outcome through TrialActivationResult and IsTrialActivationSuccessful.
        /// </summary>
        private async Task ActivateTrial()
        {
            try
            {
                IsTrialActivationInProgress = true;
                IsTrialActivationSuccessful = null;
                TrialActivationResult = "";

                var trial = await Pribedex.PrintableCal.Data.Licensing.Licensing.ActivateTrialAsync(Environment.MachineName);

                // Replaces the shared trial view model even when no trial came back. A null trial
                // gives a TrialViewModel with no countdown and a default expiration, and leaves
                // the success flag null.
                Licensing.Trial = new TrialViewModel(trial);

                if (trial != null)
                {
                    // The date is formatted with the current culture's long date pattern.
                    TrialActivationResult =
                        $"All the features of PrintableCal Ultimate have been unlocked and will be available until your trial period expires on {trial.Expiration_Date.ToLongDateString()}.";
                    IsTrialActivationSuccessful = true;
                }
            }
            catch (Exception exe)
            {
                // The exception's message is shown to the user, and setting success to false
                // re-enables Back.
                TrialActivationResult = "Sorry, an error occurred while attempting to activate the trial: " + exe.Message;
                IsTrialActivationSuccessful = false;
            }
            finally
            {
                // Cleared last, after the success flag; clearing it leaves back navigation as the
                // outcome set it.
                IsTrialActivationInProgress = false;
            }
        }
    }
}
