/*
 * Runs the license activation screen, offering three ways to activate: online against the
 * licensing service, by requesting a license file by email, or by loading a license file from
 * disk. The key and name setters recompute a validity flag and the offline request text, and that
 * flag gates the online activation command. The online command can first deactivate computers the
 * user checked in an earlier failed attempt. It then activates this machine and maps each error
 * type to a message. A successful online or file activation caches the subscription in the shared
 * program settings, saves them and asks the shared licensing object to revalidate.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;

namespace UI.Wpf.ViewModel
{
    /// <summary>
    /// View model behind the activation view; the shared settings and licensing state it reads and
    /// writes come from the base class.
    /// </summary>
    public class ActivateLicenseViewModel : BaseViewModel
    {
        /// <summary>
        /// The three mutually exclusive activation options shown as radio buttons; Online is the
        /// first member, so a new instance starts with Online selected.
        /// </summary>
        private enum ActivationType
        {
            Online,
            RequestFile,
            SelectFile
        }

        #region Private Fields
        private ICommand _activateOnlineCommand;
        private string _activationResultText;
        private ICommand _browseForLicenseFileCommand;
        private ICommand _copyOfflineLicenseRequestCommand;
        private string _currentLicenseInfo;
        private Product _currentProduct;
        private bool _isActivated;
        private bool _isActivating;
        private bool _isActivationError;
        private bool _isProxyServerOptionsButtonVisible;
        private bool _isValidLicenseInfoEntered;
        private string _licenseFileActivationResult;
        private string _licenseFileName;
        private string _licenseKey;
        private string _offlineLicenseRequestText;
        private List<Product> _products;
        private ICommand _purchaseAnotherLicenseCommand;
        private string _purchaseMoreLicensesText;
        /// <summary>
        /// Field initializers run before the constructor, so the name box starts filled with the
        /// name already stored in program settings.
        /// </summary>
        private string _registeredTo = BaseViewModel.ProgramSettings.RegisteredTo;
        private ICommand _requestOfflineLicenseFileCommand;
        private ActivationType _selectedActivationType;
        private ICommand _showProxyServerOptionsCommand;
        #endregion

        #region Properties
        /// <summary>
        /// Gets a list of already activated computers that can be reactivated if the license quantity limit was reached.
        /// </summary>
        public ObservableCollection<ActivatedComputerViewModel> PreviouslyActivatedComputers { get; } =
            new ObservableCollection<ActivatedComputerViewModel>();
        #endregion

        /// <summary>
        /// Refresh only sets CurrentLicenseInfo when a non-trial subscription exists, so for trial
        /// or unlicensed users that text stays null.
        /// </summary>
        public ActivateLicenseViewModel()
        {
            Refresh();
        }

        #region Public Events
        /// <summary>
        /// Static, so a subscriber receives requests raised by any instance; the sender argument
        /// identifies which view model raised it.
        /// </summary>
        public static event EventHandler ShowProxyOptionsCommanded;

        /// <summary>
        /// Raised instead of setting a message when the service reports an expired key, leaving the
        /// response to the subscriber.
        /// </summary>
        public event EventHandler ExpiredLicenseKeyEntered;
        #endregion

        #region Commands
        /// <summary>
        /// The async lambda runs as a fire-and-forget handler, so every failure must be caught
        /// inside it; the catch below turns them into on-screen text.
        /// </summary>
        public ICommand ActivateOnlineCommand =>
            _activateOnlineCommand ?? (_activateOnlineCommand = new RelayCommand(async () =>
            {
                // Setting IsActivating to true also forces IsActivated to false, and together with
                // the can-execute test below this stops a second click from starting a parallel
                // activation.
                IsActivating = true;
                IsProxyServerOptionsButtonVisible = false;
                ActivationResultText = "";
                IsActivationError = false;

                try
                {
                    // The machine name is sent to the service and later compared with the returned
                    // activations to confirm this computer was registered.
                    string computerName = Environment.MachineName;

                    List<ActivatedComputerViewModel> selectedItems =
                        PreviouslyActivatedComputers.Where(x => x.IsSelected).ToList();

                    // Computers the user checked after a previous max-activations error are
                    // deactivated first, freeing slots so the activation below can fit under the
                    // limit.
                    if (selectedItems.Count > 0)
                    {
                        await Pribedex.PrintableCal.Data.Licensing.Licensing.DeactivateLicenseAsync(LicenseKey,
                            selectedItems.Select(x => new Activation(x.ComputerName, x.RegisteredTo)).ToList());
                    }

                    // online activation
                    ActivationResult result =
                        await Pribedex.PrintableCal.Data.Licensing.Licensing.ActivateLicenseAsync(LicenseKey, computerName, RegisteredTo);

                    // The list is rebuilt on every attempt; only the max-activations branch
                    // refills it, so stale checkboxes never carry over to the next attempt.
                    PreviouslyActivatedComputers.Clear();

                    // A result with no error is not trusted alone: it counts as success only when
                    // this computer's name appears in the returned activations, compared without
                    // regard to case.
                    if (result.Error == ActivationResult.ErrorType.None)
                    {
                        if (result.Activations?.Any(x => x.ComputerName?.Equals(computerName, StringComparison.OrdinalIgnoreCase) ?? false) == true)
                        {
                            // The success text ends with two newlines, which Trim removes here;
                            // the file activation path shows the same text untrimmed.
                            ActivationResultText = GetActivationResultText(result.Subscription).Trim();

                            IsActivated = true;

                            // Clearing the offline file name makes the online activation replace
                            // any earlier file-based activation in the saved settings.
                            BaseViewModel.ProgramSettings.CachedSubscription = result.Subscription.ToCache();
                            BaseViewModel.ProgramSettings.OfflineLicenseFileName = "";
                            BaseViewModel.ProgramSettings.Save();

                            // initiate revalidation
                            BaseViewModel.Licensing.RefreshSubscription(true);
                        }
                        else
                        {
                            ActivationResultText = "An unexpected error occurred while attempting to activate. Please contact support@calendar-vendor.example for assistance.";

                            IsActivationError = true;
                        }
                    }
                    else
                    {
                        // Every non-None error marks the attempt as failed, even the expired-key
                        // case, which sets no text of its own.
                        IsActivationError = true;

                        switch (result.Error)
                        {
                            case ActivationResult.ErrorType.ExpiredLicenseKey:
                                // No text is set here, so the result text stays empty because it
                                // was cleared at the start of the attempt.
                                ExpiredLicenseKeyEntered?.Invoke(this, null);
                                break;

                            case ActivationResult.ErrorType.Canceled:
                                ActivationResultText = "The specified license key is associated with a subscription that has been canceled. If you've received a new license key, please use that one instead.";
                                break;

                            case ActivationResult.ErrorType.MaxActivationsExceeded:
                                // Each license covers its quantity of people on three computers
                                // each; for a quantity of 2 the message reads "2 people on up to 6
                                // computers".
                                string userText = result.Subscription.License_Quantity == 1 ? "person" : "people";
                                ActivationResultText = $"This license can be used by {result.Subscription.License_Quantity} {userText} on up to {result.Subscription.License_Quantity * 3} computers. The maximum number of activations has been reached. Would you like to deactivate the license on any of the computers where it was previously activated?{Environment.NewLine}{Environment.NewLine}Check the boxes next to the computer(s) that no longer require the license, and then click the 'Activate' button again to activate the license on this computer.";
                                PurchaseMoreLicensesText = $"If you need to access PrintableCal on more than {result.Subscription.License_Quantity * 3} computers, please purchase another license.";

                                // The product list is fetched once and kept for later attempts; it
                                // is needed so the purchase command can find the checkout link for
                                // the current plan.
                                if (_products == null)
                                {
                                    _products = await WebUtils.PerformWebRequestAsync<List<Product>>("https://licensing.calendar-vendor.example/GetPrintableCalProducts");
                                }

                                // Matches the subscription's plan id to a product; if none
                                // matches, _currentProduct becomes null and the purchase command
                                // falls back to a message box.
                                _currentProduct = _products.FirstOrDefault(x => x.Id == result.Subscription.Subscription_Plan_ID);


                                // Each returned activation becomes a checkbox row; checked rows
                                // are deactivated at the start of the next click.
                                foreach (var a in result.Activations)
                                {
                                    PreviouslyActivatedComputers.Add(new ActivatedComputerViewModel(a.ComputerName, a.RegisteredTo));
                                }
                                break;

                            case ActivationResult.ErrorType.NameDoesNotMatch:
                                ActivationResultText = $"This license can be used by {result.Subscription.License_Quantity} {(result.Subscription.License_Quantity == 1 ? "person" : "people")} on up to {result.Subscription.License_Quantity * 3} computers. If you've previously activated, please make sure the name you used previously matches the name entered here.";

                                // Only the wording changes with quantity: 1 gives "more than 1
                                // person", and 4 gives "more than 4 people".
                                if (result.Subscription.License_Quantity == 1)
                                {
                                    PurchaseMoreLicensesText = "If more than 1 person needs to access PrintableCal, please purchase another license.";
                                }
                                else
                                {
                                    PurchaseMoreLicensesText = $"If more than {result.Subscription.License_Quantity} people need to access PrintableCal, please purchase another license.";
                                }

                                if (_products == null)
                                {
                                    _products = await WebUtils.PerformWebRequestAsync<List<Product>>("https://licensing.calendar-vendor.example/GetPrintableCalProducts");
                                }

                                _currentProduct = _products.FirstOrDefault(x => x.Id == result.Subscription.Subscription_Plan_ID);
                                break;

                            // Any other error type, including ones added later, is reported as an
                            // invalid key.
                            default:
                                ActivationResultText = "The specified license key is invalid. Please verify the license key has been correctly entered, including any dashes. For best results, paste the license key using Ctrl+V. If you're certain the license key is correct, please contact support@calendar-vendor.example for assistance.";
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions, such as network failures, are shown with their message plus
                    // advice about proxies, firewalls and offline activation.
                    ActivationResultText = "An error occurred while attempting to activate your license:" + Environment.NewLine +
                                           ex.Message + Environment.NewLine + Environment.NewLine +
                                           "If you connect to the internet through a proxy server, please enter your proxy settings. Also verify your firewall isn't blocking PrintableCal. If you don't have an internet connection, select the option to request a license file for offline activation.";

                    IsActivationError = true;
                    // The proxy options button appears only after an exception, not after an error
                    // reported by the service.
                    IsProxyServerOptionsButtonVisible = true;
                }
                finally
                {
                    // Runs on every outcome, so the command can be used again after a failure.
                    IsActivating = false;
                    // The command's can-execute depends on IsActivating and IsActivated, and WPF
                    // re-queries it only when the command manager is told to, so the button state
                    // is refreshed here.
                    CommandManager.InvalidateRequerySuggested();
                    // The collection was cleared and possibly refilled, so the property is
                    // re-announced so that views bound to the property itself also update.
                    RaisePropertyChanged(() => PreviouslyActivatedComputers);
                }
            },
                () => IsValidLicenseInfoEntered && !IsActivating && !IsActivated));

        public string ActivationResultText
        {
            get => _activationResultText;
            set
            {
                if (_activationResultText != value)
                {
                    _activationResultText = value;
                    RaisePropertyChanged(() => this.ActivationResultText);
                }
            }
        }

        public ICommand BrowseForLicenseFileCommand =>
            _browseForLicenseFileCommand ?? (_browseForLicenseFileCommand = new RelayCommand(() =>
            {
                try
                {
                    // Errors from the file dialog or from the activation it triggers through
                    // LicenseFileName are shown in the shared error form.
                    SelectLicenseFile();
                }
                catch (Exception ex)
                {
                    FormError.ShowError(ex);
                }
            },
                () => !IsActivated));

        public ICommand CopyOfflineLicenseRequestCommand =>
            _copyOfflineLicenseRequestCommand ?? (_copyOfflineLicenseRequestCommand = new RelayCommand(() =>
            {
                try
                {
                    // Errors from clipboard access are caught and shown rather than left to end
                    // the command.
                    Clipboard.SetText(OfflineLicenseRequestText);
                }
                catch (Exception ex)
                {
                    FormError.ShowError(ex);
                }
            }));

        public string CurrentLicenseInfo
        {
            get => _currentLicenseInfo;
            set
            {
                if (_currentLicenseInfo != value)
                {
                    _currentLicenseInfo = value;
                    RaisePropertyChanged(() => CurrentLicenseInfo);
                }
            }
        }

        /// <summary>
        /// IsActivated and IsActivating are kept mutually exclusive: setting either to true sets
        /// the other to false, so the view never shows both states at once.
        /// </summary>
        public bool IsActivated
        {
            get => _isActivated;
            set
            {
                if (_isActivated != value)
                {
                    _isActivated = value;
                    RaisePropertyChanged(() => IsActivated);

                    if (_isActivated)
                    {
                        IsActivating = false;
                    }
                }
            }
        }

        /// <summary>
        /// Radio button binding: selecting this option sets the shared selection type, and
        /// unchecking it does nothing because checking another option changes the selection.
        /// </summary>
        public bool IsActivateOnlineSelected
        {
            get => _selectedActivationType == ActivationType.Online;

            set
            {
                if (value)
                {
                    SelectedActivationType = ActivationType.Online;
                }
            }
        }

        public bool IsActivating
        {
            get => _isActivating;
            set
            {
                if (_isActivating != value)
                {
                    _isActivating = value;
                    RaisePropertyChanged(() => IsActivating);

                    if (_isActivating)
                    {
                        IsActivated = false;
                    }
                }
            }
        }

        public bool IsActivationError
        {
            get => _isActivationError;
            set
            {
                if (_isActivationError != value)
                {
                    _isActivationError = value;
                    RaisePropertyChanged(() => IsActivationError);
                }
            }
        }

        /// <summary>
        /// Choosing the file option with no file chosen yet opens the file dialog right away, and a
        /// chosen file then activates through the LicenseFileName setter.
        /// </summary>
        public bool IsOfflineLicenseFileSelected
        {
            get => _selectedActivationType == ActivationType.SelectFile;

            set
            {
                if (value)
                {
                    SelectedActivationType = ActivationType.SelectFile;

                    if (string.IsNullOrEmpty(LicenseFileName))
                    {
                        SelectLicenseFile();
                    }
                }
            }
        }

        public bool IsProxyServerOptionsButtonVisible
        {
            get { return _isProxyServerOptionsButtonVisible; }
            set
            {
                if (_isProxyServerOptionsButtonVisible != value)
                {
                    _isProxyServerOptionsButtonVisible = value;
                    RaisePropertyChanged(() => IsProxyServerOptionsButtonVisible);
                }
            }
        }

        public bool IsRequestLicenseFileSelected
        {
            get => _selectedActivationType == ActivationType.RequestFile;

            set
            {
                if (value)
                {
                    SelectedActivationType = ActivationType.RequestFile;
                }
            }
        }

        /// <summary>
        /// Set only by UpdateIsValidLicenseInfoEnteredFlag; it gates both online activation and the
        /// offline request text.
        /// </summary>
        public bool IsValidLicenseInfoEntered
        {
            get => _isValidLicenseInfoEntered;
            set
            {
                if (_isValidLicenseInfoEntered != value)
                {
                    _isValidLicenseInfoEntered = value;
                    RaisePropertyChanged(() => IsValidLicenseInfoEntered);
                }
            }
        }

        public string LicenseFileActivationResult
        {
            get => _licenseFileActivationResult;
            set
            {
                if (_licenseFileActivationResult != value)
                {
                    _licenseFileActivationResult = value;
                    RaisePropertyChanged(() => LicenseFileActivationResult);
                }
            }
        }

        public string LicenseFileName
        {
            get => _licenseFileName;
            set
            {
                // Each change starts file activation, including a reset to an empty name after a
                // failure, which stops at File.Exists; that reset also lets the same file be
                // picked again and count as a change.
                if (_licenseFileName != value)
                {
                    _licenseFileName = value;
                    RaisePropertyChanged(() => LicenseFileName);

                    // license file changed, perform offline activation
                    PerformOfflineActivation();
                }
            }
        }

        /// <summary>
        /// Gets or sets the license key entered by the user.
        /// </summary>
        public string LicenseKey
        {
            get => _licenseKey;
            set
            {
                if (_licenseKey != value)
                {
                    // The offline request text is rebuilt from the flag as it stands here, before
                    // the flag is recalculated on the next line.
                    _licenseKey = value;
                    RaisePropertyChanged(() => this.LicenseKey);
                    RaisePropertyChanged(() => IsValidLicenseInfoEntered);

                    UpdateOfflineRequestText();
                    UpdateIsValidLicenseInfoEnteredFlag();
                }
            }
        }

        public string OfflineLicenseRequestText
        {
            get => _offlineLicenseRequestText;
            set
            {
                if (_offlineLicenseRequestText != value)
                {
                    _offlineLicenseRequestText = value;
                    RaisePropertyChanged(() => OfflineLicenseRequestText);
                }
            }
        }

        /// <summary>
        /// Opens the checkout page for the product found during a failed activation, filling the
        /// subscription code and a quantity of one into the URL template.
        /// </summary>
        public ICommand PurchaseAnotherLicenseCommand
        {
            get
            {
                return _purchaseAnotherLicenseCommand ?? (_purchaseAnotherLicenseCommand = new RelayCommand(() =>
                {
                    try
                    {
                        // _currentProduct is set only after a max-activations or name-mismatch
                        // error, so before either it is null and the fallback message appears.
                        if (_currentProduct != null)
                        {
                            ProcessUtils.OpenWebPage(_currentProduct.CheckoutUrl.Replace("{subscription_code}", ProgramSettings.SubscriptionCode).Replace("{quantity}", "1"));
                        }
                        else
                        {
                            MessageBox.Show("An error occurred with the in-app purchase. Please visit https://www.calendar-vendor.example to purchase another license.", "Whoops");
                        }
                    }
                    catch (Exception ex)
                    {
                        FormError.ShowError(ex);
                    }
                }));
            }
        }

        public string PurchaseMoreLicensesText
        {
            get { return _purchaseMoreLicensesText; }
            set
            {
                if (_purchaseMoreLicensesText != value)
                {
                    _purchaseMoreLicensesText = value;
                    RaisePropertyChanged(() => PurchaseMoreLicensesText);
                }
            }
        }

        /// <summary>
        /// Gets or sets the name to whom the license is registered.
        /// </summary>
        public string RegisteredTo
        {
            // Like the key setter, a name change rebuilds the offline request text and then
            // recalculates the validity flag.
            get => _registeredTo;
            set
            {
                if (_registeredTo != value)
                {
                    _registeredTo = value;
                    RaisePropertyChanged(() => this.RegisteredTo);
                    UpdateOfflineRequestText();
                    UpdateIsValidLicenseInfoEnteredFlag();
                }
            }
        }

        public ICommand RequestOfflineLicenseFileCommand
        {
            get
            {
                return _requestOfflineLicenseFileCommand ?? (_requestOfflineLicenseFileCommand = new RelayCommand(() =>
                {
                    try
                    {
                        // Opens a mailto link, which the shell hands to the default mail program
                        // with the subject filled in; a failure, for example no registered
                        // handler, is shown in the error form.
                        Process.Start("mailto:sales@calendar-vendor.example?subject=Offline License File Request");
                    }
                    catch (Exception ex)
                    {
                        FormError.ShowError(ex);
                    }
                }));
            }
        }

        /// <summary>
        /// Gets a command to show the proxy server options dialog.
        /// </summary>
        public ICommand ShowProxyServerOptionsCommand
        {
            get
            {
                return _showProxyServerOptionsCommand ?? (_showProxyServerOptionsCommand = new RelayCommand(() =>
                {
                    // Only raises the static event; showing the proxy dialog is left to whoever
                    // handles it.
                    ShowProxyOptionsCommanded?.Invoke(this, null);
                }));
            }
        }

        /// <summary>
        /// Gets the currently selected subscription type.
        /// </summary>
        private ActivationType SelectedActivationType
        {
            // The three radio properties derive from this single value, so each change
            // re-announces all three to keep exactly one checked.
            get => _selectedActivationType;
            set
            {
                if (_selectedActivationType != value)
                {
                    _selectedActivationType = value;
                    RaisePropertyChanged(() => IsActivateOnlineSelected);
                    RaisePropertyChanged(() => IsRequestLicenseFileSelected);
                    RaisePropertyChanged(() => IsOfflineLicenseFileSelected);
                }
            }
        }
        #endregion

        /// <summary>
        /// Refreshes the view model data.
        /// </summary>
        public void Refresh()
        {
            // Trial users and users without a subscription get no current license summary.
            if (BaseViewModel.Licensing.Subscription != null && !LicenseValidator.Instance.IsTrial)
            {
                string userText = BaseViewModel.Licensing.Subscription.LicenseQuantity == 1 ? "person" : "people";
                
                // Uses the same three-computers-per-license rule as the activation messages, for
                // example quantity 1 gives "1 person on up to 3 computers".
                CurrentLicenseInfo = $"The current {LicenseValidator.Instance.LicenseType.GetDescription()} license is registered to {BaseViewModel.Licensing.Subscription.LicensedTo} and can be used by {BaseViewModel.Licensing.Subscription.LicenseQuantity} {userText} on up to {BaseViewModel.Licensing.Subscription.LicenseQuantity * 3} computers. If your license has been upgraded or modified, you can activate your new license below.";
            }
        }

        #region Private Methods
        /// <summary>
        /// Gets the text for a successful activation.
        /// </summary>
        private string GetActivationResultText(Subscription subscription)
        {
            // The name shown is the one typed in RegisteredTo, not a name read from the
            // subscription.
            string userText = subscription.License_Quantity == 1 ? "person" : "people";

            return $"{LicenseValidator.Instance.LicenseType.GetDescription()} has been successfully activated. This license is registered to {RegisteredTo} and can be used by {subscription.License_Quantity} {userText} on up to {subscription.License_Quantity * 3} computers.{Environment.NewLine}{Environment.NewLine}";
        }

        /// <summary>
        /// Performs the offline activation.
        /// </summary>
        private void PerformOfflineActivation()
        {
            // A missing or empty file name makes this return at once, which is what stops the
            // reset to "" in the failure paths from looping.
            if (File.Exists(_licenseFileName))
            {
                FileInfo fileInfo = new FileInfo(_licenseFileName);

                // Only files with a .license extension, in any letter case, are processed; any
                // other file is ignored without a message.
                if (fileInfo.Extension.Equals(".license", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // attempt to read license info from file
                        Subscription subscription = Pribedex.PrintableCal.Data.Licensing.Licensing.ReadLicenseFile(LicenseFileName, RegisteredTo);

                        // The file is read against the entered name, and a null result is treated
                        // as an unknown failure.
                        if (subscription != null)
                        {
                            // In trial mode the file unlocks all features until the trial date
                            // instead of showing the license details.
                            if (LicenseValidator.Instance.IsTrial)
                            {
                                LicenseFileActivationResult = $"All the features of PrintableCal Ultimate have been unlocked and will be available until your trial period expires on {LicenseValidator.Instance.TrialExpirationDate.ToLongDateString()}.";

                                // update licensing
                                if (BaseViewModel.Licensing.Trial == null)
                                {
                                    // A trial view model is created only when none exists, taking
                                    // its expiry from the validator and its code from the file's
                                    // subscription.
                                    BaseViewModel.Licensing.Trial = new TrialViewModel(new TrialActivation
                                    {
                                        Expiration_Date = LicenseValidator.Instance.TrialExpirationDate,
                                        Subscription_Code = subscription.Subscription_Code
                                    });
                                }

                            }
                            else
                            {
                                LicenseFileActivationResult = GetActivationResultText(subscription);
                            }

                            IsActivated = true;

                            // copy license file to data folder for persisted storage
                            File.Copy(_licenseFileName, Path.Combine(FileUtils.RoamingDataPath, fileInfo.Name), true);

                            // As in online activation, the subscription is cached and saved; here
                            // the file name is kept so the copied file can be found again in the
                            // roaming data folder.
                            BaseViewModel.ProgramSettings.CachedSubscription = subscription.ToCache();
                            // Only the bare file name is stored, because the file was just copied,
                            // overwriting any earlier copy, into the roaming data folder.
                            BaseViewModel.ProgramSettings.OfflineLicenseFileName = fileInfo.Name;
                            BaseViewModel.ProgramSettings.Save();

                            // initiate revalidation
                            BaseViewModel.Licensing.RefreshSubscription(true);
                        }
                        else
                        {
                            // Clearing the name lets the same file be selected again, and the
                            // re-entry into activation stops because the empty name does not
                            // exist.
                            LicenseFileName = "";
                            LicenseFileActivationResult = "An unknown error occurred while attempting to activate using the specified license file. Please contact support@calendar-vendor.example for assistance.";
                        }
                    }
                    catch (Exception ex)
                    {
                        LicenseFileName = "";
                        LicenseFileActivationResult = "An error occurred while attempting to activate using the specified license file:" + Environment.NewLine + ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Prompts for a license file to import.
        /// </summary>
        private void SelectLicenseFile()
        {
            // Only the first selected file is used, through FileName.
            OpenFileDialog dialog = new OpenFileDialog
            {
                AddExtension = true,
                CheckFileExists = true,
                DefaultExt = "license",
                Filter = "PrintableCal License Files (*.license)|*.license",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyComputer),
                Multiselect = true,
                Title = "Select License File"
            };

            // ShowDialog returns a nullable bool, so comparing with true treats a cancel or a
            // closed dialog as no selection.
            if (dialog.ShowDialog() == true)
            {
                LicenseFileName = dialog.FileName;
            }
        }
        
        /// <summary>
        /// Updates the <see cref="IsValidLicenseInfoEntered" /> flag.
        /// </summary>
        private void UpdateIsValidLicenseInfoEnteredFlag()
        {
            bool isValid = false;

            // A null name yields null, and null > 1 is false; a trimmed name needs at least two
            // characters, so "A" fails and "Al" passes.
            if (RegisteredTo?.Trim().Length > 1)
            {
                // A key in any format Guid.TryParse accepts is valid without the length check
                // below.
                if (Guid.TryParse(LicenseKey, out var _))
                {
                    isValid = true;
                }
                else
                {
                    string patternString = "^[a-zA-Z0-9]+$";
                    Regex pattern = new Regex(patternString);

                    // Dashes are removed before checking, so a key with 38 letters and digits
                    // split by dashes passes, while 37 characters or any other symbol fails; a
                    // null key becomes empty and fails.
                    string target = (LicenseKey ?? "").Replace("-", "").Trim();
                    if (target.Length==38 && pattern.IsMatch(target))
                    {
                        isValid = true;
                    }
                }
            }
            IsValidLicenseInfoEntered = isValid;
        }

        /// <summary>
        /// Updates the offline request text.
        /// </summary>
        private void UpdateOfflineRequestText()
        {
            // When the flag is false the previous request text is left in place rather than
            // cleared.
            if (IsValidLicenseInfoEntered)
            {
                // The request holds three lines in order: license key, registered name and this
                // computer's name, which are what is needed to issue a license file for this
                // machine.
                OfflineLicenseRequestText = $"{LicenseKey}{Environment.NewLine}{RegisteredTo}{Environment.NewLine}{Environment.MachineName}";
            }
        }
        #endregion
    }
}
