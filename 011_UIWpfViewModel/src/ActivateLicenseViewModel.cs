/*
 * Runs the license activation screen, which offers three routes: online activation, a request for
 * an offline license file, and activation from a chosen .license file. The online command first
 * deactivates any computers the user ticked in PreviouslyActivatedComputers, then activates this
 * machine. On success it caches the subscription in ProgramSettings, saves, and refreshes
 * Licensing. On failure it fills the result and purchase texts, and for a limit error it refills
 * the computer list for the next attempt. Setting LicenseFileName, from the file dialog or a
 * binding, runs offline activation at once. Edits to LicenseKey or RegisteredTo recompute the flag
 * that gates the online command and then rebuild the offline request text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;

namespace UI.Wpf.ViewModel
{
    /// <summary>
    /// Each bindable property compares the new value with the stored one before assigning it.
    /// Bindings are therefore notified only on a real change, and setting the same value twice has
    /// no effect.
    /// </summary>
    public class ActivateLicenseViewModel: BaseViewModel
    {
        /// <summary>
        /// Raised when the service reports the key's subscription as expired. The command sets no
        /// result text of its own for that case, so only the error flag changes here.
        /// </summary>
        public event EventHandler ExpiredLicenseKeyEntered;
        /// <summary>
        /// Static, so one subscriber receives the request from every instance.
        /// ShowProxyServerOptionsCommand raises it with the instance as sender and null event args.
        /// </summary>
        public static event EventHandler ShowProxyOptionsCommanded;
        
        /// <summary>
        /// The chosen activation route. The view sees it only through the three boolean
        /// Is...Selected properties, which behave like a radio group.
        /// </summary>
        private enum ActivationType
        {
            Online = 0,
            RequestFile = 1,
            SelectFile = 2
        }

        private ICommand _activateOnlineCommand;
        private string _activationResultText;
        private ICommand _browseForLicenseFileCommand;
        private ICommand _copyOfflineLicenseRequestCommand;
        private string _currentLicenseInfo;
        /// <summary>
        /// Product whose Id matches the subscription plan from the last Limit or NoSeats error. It
        /// is null when nothing matched, and then the purchase command shows a message box instead
        /// of opening a checkout page.
        /// </summary>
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
        /// <summary>
        /// Product list from the licensing service. It is downloaded at most once per instance, on
        /// the first Limit or NoSeats error, and reused after that.
        /// </summary>
        private List<Product> _products;
        private ICommand _purchaseAnotherLicenseCommand;
        private string _purchaseMoreLicensesText;
        /// <summary>
        /// Field initializers run before the constructor body, so the saved registration name is
        /// already in place when Refresh runs and is shown prefilled.
        /// </summary>
        private string _registeredTo = ProgramSettings.RegisteredTo;
        private ICommand _requestOfflineLicenseFileCommand;
        /// <summary>
        /// Starts at Online, the enum's zero value, so the online route is selected when the view
        /// model is created.
        /// </summary>
        private ActivationType _selectedActivationType;
        private ICommand _showProxyServerOptionsCommand;
        
        public ActivateLicenseViewModel()
        {
            // Refresh only fills CurrentLicenseInfo when a non-trial subscription exists.
            // Otherwise the text stays null after construction.
            Refresh();
        }
        
        /// <summary>
        /// Filled only after a Limit error from the online command. The user ticks IsSelected on
        /// entries, and those computers are deactivated at the start of the next click. The list is
        /// cleared after each activation call that returns.
        /// </summary>
        public ObservableCollection<ActivatedComputerViewModel> PreviouslyActivatedComputers { get; } =
            new ObservableCollection<ActivatedComputerViewModel>();

        public ICommand ActivateOnlineCommand
        {
            get
            {
                // Built lazily once and then cached. The MvvmLight WPF RelayCommand takes its
                // CanExecuteChanged from CommandManager.RequerySuggested, which is why the finally
                // block below calls InvalidateRequerySuggested. The async lambda runs as a
                // fire-and-forget handler, so each failure must be caught inside it.
                return _activateOnlineCommand ?? (_activateOnlineCommand =
                           new RelayCommand(async () =>
                           {
                               // Setting IsActivating to true also forces IsActivated to false
                               // through its setter. Together with the CanExecute lambda, this
                               // blocks a second click while the request is running.
                               IsActivating = true;
                               IsProxyServerOptionsButtonVisible = false;
                               // The previous message, error flag and proxy button are reset so
                               // nothing from an earlier attempt is shown during the new one.
                               ActivationResultText = "";
                               IsActivationError = false;
                               
                               try
                               {
                                   // Attempt activation
                                   string computerName = Environment.MachineName;

                                   // ToList takes a snapshot of the ticked entries, because the
                                   // collection is cleared further down in this method.
                                   List<ActivatedComputerViewModel> tempActivations =
                                       PreviouslyActivatedComputers.Where(x => x.IsSelected).ToList();

                                   // Deactivation runs only when at least one entry is ticked, and
                                   // it finishes before the activation call. If it throws,
                                   // activation is skipped and the catch block reports the error.
                                   if (tempActivations.Count > 0)
                                   {
                                       await Pribedex.PrintableCal.Data.Licensing.Licensing.DeactivateLicenseAsync(LicenseKey,
                                           tempActivations.Select(x =>
                                                   new Activation(x.ComputerName,
                                                       x.RegisteredTo))
                                               .ToList());
                                   }
                                   
                                   // Asks the service to activate this machine's name under the
                                   // entered key and registration name.
                                   ActivationResult result =
                                       await Pribedex.PrintableCal.Data.Licensing.Licensing.ActivateLicenseAsync(LicenseKey,
                                           computerName, RegisteredTo);

                                   // Cleared whenever the call returns, whatever the outcome. Only
                                   // the Limit branch refills it, so the list shows only after a
                                   // limit error.
                                   PreviouslyActivatedComputers.Clear();

                                   if (result.Error == ActivationResult.ErrorType.None)
                                   {
                                       // A None error alone is not taken as success. This
                                       // machine's name must also appear among the returned
                                       // activations, compared case-insensitively. A null
                                       // Activations list or a null computer name counts as not
                                       // found.
                                       if (result.Activations?.Any(x => x.ComputerName?.Equals(computerName,
                                               StringComparison.OrdinalIgnoreCase) == true) == true)
                                       {
                                           // Trim removes the two trailing newlines that
                                           // GetActivationResultText appends.
                                           ActivationResultText =
                                               GetActivationResultText(result.Subscription)
                                                   .Trim();
                                           IsActivated = true;
                                           // The subscription is cached and the offline file name
                                           // blanked, so the saved settings no longer refer to a
                                           // license file once online activation succeeds.
                                           ProgramSettings.CachedSubscription =
                                               result.Subscription.ToCache();
                                           ProgramSettings.OfflineLicenseFileName = "";
                                           ProgramSettings.Save();
                                           Licensing.RefreshSubscription(true);
                                       }
                                       else
                                       {
                                           ActivationResultText =
                                               "An unexpected error occurred while attempting to activate. Please contact support@calendar-vendor.example for assistance.";
                                           IsActivationError = true;
                                       }
                                   }
                                   else
                                   {
                                       // Every non-None result sets the error flag before the text
                                       // for its specific case is chosen.
                                       IsActivationError = true;
                                       
                                       switch (result.Error)
                                       {
                                           case ActivationResult.ErrorType.Expired:
                                               ExpiredLicenseKeyEntered?.Invoke(this, null);
                                               break;

                                           case ActivationResult.ErrorType.Canceled:
                                               ActivationResultText =
                                                   "The specified license key is associated with a subscription that has been canceled. If you've received a new license key, please use that one instead.";
                                               break;

                                           case ActivationResult.ErrorType.Limit:
                                               string multipleComputersText =
                                                   result.Subscription.License_Quantity ==
                                                   1 ? "person" : "people";
                                               // The computer limit shown is three times the
                                               // license quantity. For example, a License_Quantity
                                               // of 2 gives "2 people on up to 6 computers". The
                                               // two newlines leave a blank line before the
                                               // instructions.
                                               ActivationResultText = string.Format(
                                                                          "This license can be used by {0} {1} on up to {2} computers. The maximum number of activations has been reached. Would you like to deactivate the license on any of the computers where it was previously activated?{3}{4}Check the boxes next to the computer(s) that no longer require the license, and then click the 'Activate' button again to activate the license on this computer.",
                                                                          result.Subscription.License_Quantity,
                                                                          multipleComputersText,
                                                                          result.Subscription.License_Quantity * 3,
                                                                          Environment.NewLine,
                                                                          Environment.NewLine);
                                               // This text counts computers, using the same
                                               // quantity times three, whereas the NoSeats case
                                               // below counts people.
                                               PurchaseMoreLicensesText =
                                                                      string.Format(
                                                                          "If you need to access PrintableCal on more than {0} computers, please purchase another license.",
                                                                          result.Subscription.License_Quantity * 3);

                                               // Download product info
                                               if (_products == null)
                                               {
                                                   // Downloaded only on the first Limit or NoSeats
                                                   // error for this instance. If the request throws,
                                                   // control jumps to the catch block. That block
                                                   // replaces the limit message with the connection
                                                   // message, and the computer list stays empty.
                                                   _products =
                                                       await WebUtils
                                                           .PerformWebRequestAsync<List<Product>>(
                                                               
                                                               "https://licensing.calendar-vendor.example/GetPrintableCalProducts");
                                               }

                                               // FirstOrDefault gives null when no product has the
                                               // subscription's plan ID. The purchase command
                                               // handles that with a message box.
                                               _currentProduct =
                                                   _products.FirstOrDefault(x =>
                                                       x.Id == result.Subscription
                                                           .Subscription_Plan_ID);

                                               // Each activation the service returned becomes a
                                               // selectable row, so the user can pick which
                                               // computers to release on the next click.
                                               foreach (Activation activation in result.Activations)
                                               {
                                                   PreviouslyActivatedComputers.Add(
                                                       new ActivatedComputerViewModel(
                                                           activation.ComputerName,
                                                           activation.RegisteredTo));
                                               }
                                               
                                               break;

                                           case ActivationResult.ErrorType.NoSeats:
                                               multipleComputersText =
                                                   result.Subscription.License_Quantity == 1
                                                       ? "person"
                                                       : "people";
                                               // With a License_Quantity of 1 this reads "1 person
                                               // on up to 3 computers".
                                               ActivationResultText = string.Format(
                                                                          "This license can be used by {0} {1} on up to {2} computers. If you've previously activated, please make sure the name you used previously matches the name entered here.",
                                                                          result.Subscription
                                                                              .License_Quantity,
                                                                          multipleComputersText,
                                                                          result.Subscription
                                                                              .License_Quantity *
                                                                          3);

                                               // A quantity of 1 gets a fixed singular sentence.
                                               // Other quantities put the number into the plural
                                               // sentence, for example "more than 4 people".
                                               if (result.Subscription.License_Quantity == 1)
                                               {
                                                   PurchaseMoreLicensesText =
                                                       "If more than 1 person needs to access PrintableCal, please purchase another license.";
                                               }
                                               else
                                               {
                                                   PurchaseMoreLicensesText =
                                                       string.Format(
                                                           "If more than {0} people need to access PrintableCal, please purchase another license.",
                                                           result.Subscription.License_Quantity);
                                               }

                                               // Download product info
                                               if (_products == null)
                                               {
                                                   _products =
                                                       await WebUtils
                                                           .PerformWebRequestAsync<List<Product>>(
                                                               "https://licensing.calendar-vendor.example/GetPrintableCalProducts");
                                               }

                                               // Unlike the Limit case, no computer list is filled
                                               // here, so there is nothing to tick for
                                               // deactivation.
                                               _currentProduct =
                                                   _products.FirstOrDefault(x =>
                                                       x.Id == result.Subscription
                                                           .Subscription_Plan_ID);

                                               break;

                                           // Any error type not handled above is reported as an
                                           // invalid license key.
                                           default:
                                               ActivationResultText =
                                                   "The specified license key is invalid. Please verify the license key has been correctly entered, including any dashes. For best results, paste the license key using Ctrl+V. If you're certain the license key is correct, please contact support@calendar-vendor.example for assistance.";
                                               break;
                                       }
                                   }
                               }
                               catch (Exception ex)
                               {
                                   // Exceptions from deactivation, activation or the product
                                   // download all end up here. The message adds the exception text
                                   // and points to proxy, firewall or offline options, and the
                                   // proxy options button is shown.
                                   ActivationResultText =
                                       "An error occurred while attempting to activate your license:" +
                                       Environment.NewLine + ex.Message + Environment.NewLine +
                                       Environment.NewLine +
                                       "If you connect to the internet through a proxy server, please enter your proxy settings. Also verify your firewall isn't blocking PrintableCal. If you don't have an internet connection, select the option to request a license file for offline activation.";
                                   IsActivationError = true;
                                   IsProxyServerOptionsButtonVisible = true;
                               }
                               finally
                               {
                                   // Refresh UI
                                   IsActivating = false;
                                   // The command's CanExecute depends on IsActivating and
                                   // IsActivated, which changed during the run. The requery makes
                                   // WPF re-enable or disable bound buttons right away rather than
                                   // at the next input event.
                                   CommandManager.InvalidateRequerySuggested();
                                   // Raises a change for the collection property itself, in
                                   // addition to the collection's own notifications from Clear and
                                   // Add.
                                   RaisePropertyChanged(() => PreviouslyActivatedComputers);
                               }
                           }, () => IsValidLicenseInfoEntered && !IsActivating && !IsActivated));
            }
        }
        
        public string ActivationResultText
        {
            get { return _activationResultText; }
            set
            {
                if (_activationResultText != value)
                {
                    _activationResultText = value;
                    RaisePropertyChanged("ActivationResultText");
                }
            }
        }
        
        public ICommand BrowseForLicenseFileCommand
        {
            get
            {
                // Enabled only while not activated. Any exception that escapes the dialog or the
                // activation it triggers is shown through FormError instead of propagating.
                return _browseForLicenseFileCommand ??
                       (_browseForLicenseFileCommand = new RelayCommand(() =>
                       {
                           try
                           {
                               SelectLicenseFile();
                           }
                           catch (Exception ex)
                           {
                               FormError.ShowError(ex);
                           }
                       }, () => !IsActivated));
            }
        }

        public ICommand CopyOfflineLicenseRequestCommand
        {
            get
            {
                return _copyOfflineLicenseRequestCommand ??
                       (_copyOfflineLicenseRequestCommand = new RelayCommand(() =>
                       {
                           try
                           {
                               // Copies the current request text, which is set only after a valid
                               // key and name have been entered. Any exception from the clipboard
                               // call is shown through FormError.
                               System.Windows.Clipboard.SetText(OfflineLicenseRequestText);
                           }
                           catch (Exception ex)
                           {
                               FormError.ShowError(ex);
                           }
                       }));
            }
        }
        
        public string CurrentLicenseInfo
        {
            get { return _currentLicenseInfo; }
            set
            {
                if (_currentLicenseInfo != value)
                {
                    _currentLicenseInfo = value;
                    RaisePropertyChanged("CurrentLicenseInfo");
                }
            }
        }
        
        public bool IsActivated
        {
            get { return _isActivated; }
            set
            {
                if (_isActivated != value)
                {
                    _isActivated = value;
                    RaisePropertyChanged("IsActivated");

                    // IsActivated and IsActivating exclude each other: turning one on switches the
                    // other off through its setter. The change check stops the two setters from
                    // calling each other again, because the second setter sees its value already
                    // false.
                    if (_isActivated)
                    {
                        IsActivating = false;
                    }
                }
            }
        }

        public bool IsActivateOnlineSelected
        {
            get { return _selectedActivationType == ActivationType.Online; }
            set
            {
                // Assigning false is ignored, so a radio button being cleared does nothing. The
                // route changes only when another option is set to true.
                if (value) SelectedActivationType = ActivationType.Online;
            }
        }
        
        public bool IsActivating
        {
            get { return _isActivating; }
            set
            {
                if (_isActivating != value)
                {
                    _isActivating = value;
                    RaisePropertyChanged("IsActivating");

                    if (_isActivating)
                    {
                        IsActivated = false;
                    }
                }
            }
        }

        public bool IsActivationError
        {
            get{ return _isActivationError; }
            set
            {
                if (_isActivationError != value)
                {
                    _isActivationError = value;
                    RaisePropertyChanged("IsActivationError");
                }
            }
        }

        public bool IsOfflineLicenseFileSelected
        {
            get { return _selectedActivationType == ActivationType.SelectFile; }
            set
            {
                if (value)
                {
                    SelectedActivationType = ActivationType.SelectFile;

                    // Choosing the file route opens the file dialog straight away if no file has
                    // been picked yet. Cancelling leaves the route selected with an empty file
                    // name.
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
                    RaisePropertyChanged("IsProxyServerOptionsButtonVisible");
                }
            }
        }

        public bool IsRequestLicenseFileSelected
        {
            get { return _selectedActivationType == ActivationType.RequestFile; }
            set
            {
                if (value) SelectedActivationType = ActivationType.RequestFile;
            }
        }

        /// <summary>
        /// Set only by UpdateIsValidLicenseInfoEnteredFlag. It is read by the online command's
        /// CanExecute and by UpdateOfflineRequestText.
        /// </summary>
        public bool IsValidLicenseInfoEntered
        {
            get { return _isValidLicenseInfoEntered; }
            set
            {
                if (_isValidLicenseInfoEntered != value)
                {
                    _isValidLicenseInfoEntered = value;
                    RaisePropertyChanged("IsValidLicenseInfoEntered");
                }
            }
        }

        public string LicenseFileActivationResult
        {
            get { return _licenseFileActivationResult; }
            set
            {
                if (_licenseFileActivationResult != value)
                {
                    _licenseFileActivationResult = value;
                    RaisePropertyChanged("LicenseFileActivationResult");
                }
            }
        }

        public string LicenseFileName
        {
            get { return _licenseFileName; }
            set
            {
                if (_licenseFileName != value)
                {
                    _licenseFileName = value;
                    RaisePropertyChanged("LicenseFileName");
                    
                    // Every change of name runs PerformOfflineActivation, including the clear done
                    // after a failed activation. An empty name fails File.Exists there, so the
                    // clear does not start a second attempt.
                    PerformOfflineActivation();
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
                    RaisePropertyChanged("LicenseKey");
                    RaisePropertyChanged(() => IsValidLicenseInfoEntered);

                    // The flag must be recomputed before the request text is rebuilt, because
                    // UpdateOfflineRequestText writes only when the flag is true.
                    UpdateIsValidLicenseInfoEnteredFlag();
                    UpdateOfflineRequestText();
                }
            }
        }

        public string OfflineLicenseRequestText
        {
            get { return _offlineLicenseRequestText; }
            set
            {
                if (_offlineLicenseRequestText != value)
                {
                    _offlineLicenseRequestText = value;
                    RaisePropertyChanged("OfflineLicenseRequestText");
                }
            }
        }
        
        public ICommand PurchaseAnotherLicenseCommand
        {
            get
            {
                return _purchaseAnotherLicenseCommand ??
                       (_purchaseAnotherLicenseCommand = new RelayCommand(
                           () =>
                           {
                               try
                               {
                                   if (_currentProduct != null)
                                   {
                                       // Fills the checkout URL template with the saved
                                       // subscription code and a fixed quantity of 1, so each
                                       // purchase adds one license to the existing subscription.
                                       string url = _currentProduct.CheckoutUrl
                                           .Replace("{subscription_code}",
                                               ProgramSettings.SubscriptionCode)
                                           .Replace("{quantity}", "1");

                                       ProcessUtils.OpenWebPage(url);
                                   }
                                   else
                                   {
                                       // Reached when no product matched the plan, or when no
                                       // Limit or NoSeats error has happened yet on this instance.
                                       MessageBox.Show(
                                           "An error occurred with the in-app purchase. Please visit https://www.calendar-vendor.example to purchase another license.",
                                           "Whoops");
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
                    RaisePropertyChanged("PurchaseMoreLicensesText");
                }
            }
        }

        public string RegisteredTo
        {
            get { return _registeredTo; }
            set
            {
                if (_registeredTo != value)
                {
                    _registeredTo = value;
                    RaisePropertyChanged("RegisteredTo");

                    // Same order as in LicenseKey: validate first, then rebuild the request text.
                    // The name entered here is also the one passed to activation and to
                    // ReadLicenseFile.
                    UpdateIsValidLicenseInfoEnteredFlag();
                    UpdateOfflineRequestText();
                }
            }
        }

        public ICommand RequestOfflineLicenseFileCommand
        {
            get
            {
                return _requestOfflineLicenseFileCommand ??
                       (_requestOfflineLicenseFileCommand = new RelayCommand(() =>
                       {
                           try
                           {
                               // Opens the default mail handler through the mailto scheme, with
                               // the subject already filled in. Any exception from Process.Start
                               // is shown through FormError.
                               Process.Start(
                                   "mailto:sales@calendar-vendor.example?subject=Offline License File Request");
                           }
                           catch (Exception ex)
                           {
                               FormError.ShowError(ex);
                           }
                       }));
            }
        }

        public ICommand ShowProxyServerOptionsCommand
        {
            get
            {
                // Only raises the static event. The proxy options dialog itself lives with whoever
                // subscribed.
                return _showProxyServerOptionsCommand ??
                       (_showProxyServerOptionsCommand = new RelayCommand(
                           () => ShowProxyOptionsCommanded?.Invoke(this, null)));
            }
        }

        /// <summary>
        /// Private, so the view can change the route only through the boolean properties. Each
        /// change notifies all three booleans, and exactly one of them reads true afterwards.
        /// </summary>
        private ActivationType SelectedActivationType
        {
            get { return _selectedActivationType; }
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

        public void Refresh()
        {
            // Writes only for a non-trial subscription. During a trial, or with no subscription,
            // CurrentLicenseInfo keeps its previous value. For example, a LicenseQuantity of 3
            // gives "3 people on up to 9 computers".
            if (Licensing.Subscription != null && !LicenseValidator.Instance.IsTrial)
            {
                string multipleComputersText = Licensing.Subscription.LicenseQuantity == 1
                    ? "person"
                    : "people";
                CurrentLicenseInfo = string.Format(
                    "The current {0} license is registered to {1} and can be used by {2} {3} on up to {4} computers. If your license has been upgraded or modified, you can activate your new license below.", 
                    LicenseValidator.Instance.LicenseType.GetDescription(),
                    Licensing.Subscription.LicensedTo, 
                    Licensing.Subscription.LicenseQuantity, 
                    multipleComputersText, 
                    Licensing.Subscription.LicenseQuantity * 3);
            }
        }

        /// <summary>
        /// Builds the success message from the subscription's quantity and the RegisteredTo entered
        /// on this screen, not from a name stored in the subscription. The two trailing newlines
        /// are trimmed in the online path but kept in the file path.
        /// </summary>
        private string GetActivationResultText(Subscription subscription)
        {
            string multipleComputersText = subscription.License_Quantity == 1 ? "person" : "people";

            return string.Format(
                "{0} has been successfully activated. This license is registered to {1} and can be used by {2} {3} on up to {4} computers.{5}{6}",
                LicenseValidator.Instance.LicenseType.GetDescription(), RegisteredTo,
                subscription.License_Quantity, multipleComputersText,
                subscription.License_Quantity * 3, Environment.NewLine, Environment.NewLine);
        }

        private void PerformOfflineActivation()
        {
            // Does nothing for a path that does not exist or whose extension is not ".license"
            // (any letter case). An empty or unrelated name therefore leaves the previous result
            // text as it is.
            if (File.Exists(_licenseFileName))
            {
                FileInfo info = new FileInfo(_licenseFileName);

                if (info.Extension.Equals(".license", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Reads the file against the entered RegisteredTo. A null result and a
                        // thrown exception both clear LicenseFileName and report a failure.
                        Subscription subscription = Pribedex.PrintableCal.Data.Licensing.Licensing.ReadLicenseFile(LicenseFileName,
                            RegisteredTo);

                        if (subscription != null)
                        {
                            // During a trial, a valid file still leads to activation, but the
                            // message shows the trial expiry date instead of the license details.
                            // A trial record is created only if none exists, and it carries the
                            // file's subscription code.
                            if (LicenseValidator.Instance.IsTrial)
                            {
                                LicenseFileActivationResult =
                                    "All the features of PrintableCal Ultimate have been unlocked and will be available until your trial period expires on " +
                                    LicenseValidator.Instance.TrialExpirationDate.ToLongDateString() +
                                    ".";

                                if (Licensing.Trial == null)
                                {
                                    Licensing.Trial = new TrialViewModel(new TrialActivation
                                    {
                                        Expiration_Date = LicenseValidator.Instance.TrialExpirationDate,
                                        Subscription_Code = subscription.Subscription_Code
                                    });
                                }
                            }
                            else
                            {
                                LicenseFileActivationResult =
                                    GetActivationResultText(subscription);
                            }

                            // The file is copied into the roaming data folder under its own name,
                            // overwriting any copy with that name. Only the bare file name goes
                            // into settings, not the original path.
                            IsActivated = true;
                            File.Copy(_licenseFileName, Path.Combine(FileUtils.RoamingDataPath, info.Name), true);
                            ProgramSettings.CachedSubscription = subscription.ToCache();
                            ProgramSettings.OfflineLicenseFileName = info.Name;
                            ProgramSettings.Save();
                            Licensing.RefreshSubscription(true);
                        }
                        else
                        {
                            // Clearing the name calls the LicenseFileName setter again. Its
                            // PerformOfflineActivation call stops at File.Exists for the empty
                            // string.
                            LicenseFileName = "";
                            LicenseFileActivationResult =
                                "An unknown error occurred while attempting to activate using the specified license file. Please contact support@calendar-vendor.example for assistance.";
                        }
                    }
                    catch (Exception ex)
                    {
                        LicenseFileName = "";
                        LicenseFileActivationResult =
                            "An error occurred while attempting to activate using the specified license file:" +
                            Environment.NewLine + ex.Message;
                    }
                }
            }
        }

        // Select file dialog
        private void SelectLicenseFile()
        {
            // The filter shows only .license files and CheckFileExists makes the dialog reject
            // names that do not exist. The chosen path comes back through FileName.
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

            // ShowDialog returns a nullable bool. Cancelling or closing gives false, so
            // LicenseFileName stays unchanged and no activation runs.
            if (dialog.ShowDialog() == true)
            {
                LicenseFileName = dialog.FileName;
            }
        }
        
        private void UpdateIsValidLicenseInfoEnteredFlag()
        {
            bool valid = false;

            // Requires a name of at least two characters after trimming. For example, " A " trims
            // to length 1 and fails. A null RegisteredTo gives a null length, which compares as
            // false.
            if (RegisteredTo?.Trim().Length > 1)
            {
                // Check for GUID entry
                if (Guid.TryParse(LicenseKey, out _))
                {
                    // Any string that Guid.TryParse accepts passes, with or without braces or
                    // dashes.
                    valid = true;
                }
                else
                {
                    //Check for Offline License entry
                    string tempKey = (LicenseKey ?? "").Replace("-", "").Trim();

                    // Otherwise the dashes are removed and outer whitespace trimmed, and exactly
                    // 38 letters or digits must remain. Dashes can sit anywhere in the key, but
                    // any inner space or other symbol fails the pattern.
                    if (tempKey.Length == 38 &&
                        Regex.IsMatch(tempKey, "^[a-zA-Z0-9]+$"))
                    {
                        valid = true;
                    }
                }
            }

            // Assigned through the property so that bindings are notified and the online command's
            // CanExecute reads the new value at the next requery.
            IsValidLicenseInfoEntered = valid;
        }
        
        private void UpdateOfflineRequestText()
        {
            // Writes only when the entry is valid, so after an invalid edit the previous request
            // text remains. The request has three lines: the key, the registered name and this
            // machine's name.
            if (IsValidLicenseInfoEntered)
            {
                OfflineLicenseRequestText = LicenseKey + Environment.NewLine + RegisteredTo + Environment.NewLine + Environment.MachineName;
            }
        }
    }
}
