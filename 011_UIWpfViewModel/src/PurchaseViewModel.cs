/*
 * Drives a WPF purchase screen that compares license tiers, shows each tier's price for the chosen
 * billing period and user count, and starts either a web checkout or an in-place subscription
 * upgrade. InitializeAsync loads the product list once, merges regional prices into it, then fills
 * prices, button captions and tier visibility, and subscribes to the license validator's change
 * events, which Cleanup removes again. Each of the four purchase commands picks a monthly or
 * yearly product into _selectedProduct and hands off to PurchaseProduct. PurchaseProduct either
 * opens a checkout URL or shows a modal upgrade window built with this view model.
 * ConfirmUpgradeCommand performs the upgrade for _selectedProduct and reports the outcome through
 * UpgradeConfirmationText. Billing, user-count and license changes all flow back into
 * UpdatePrices, UpdateActionText and UpdateVersionVisibility.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using UI.Wpf.View.Windows;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;

namespace UI.Wpf.ViewModel
{
    /// <summary>
    /// Every settable property raises change notification only when the new value differs from the
    /// stored one, so assigning the same value again is silent and does not re-run any side effects
    /// in the setter.
    /// </summary>
    public class PurchaseViewModel: BaseViewModel
    {
        #region Private Fields

        /// <summary>
        /// Each command field is created on the first read of its property and then reused, so a
        /// property returns the same command instance for the view model's lifetime.
        /// </summary>
        private ICommand _activateCommand;
        /// <summary>
        /// Stays null until ActivateCommand first runs; later runs reuse the same instance, so
        /// anything typed into it survives switching pages.
        /// </summary>
        private ActivateLicenseViewModel _activateLicense;
        private string _basicActionText = "Purchase";
        private string _basicPrice;
        private string _basicSalePrice;
        private ICommand _confirmUpgradeCommand;
        private string _couponCode;
        /// <summary>
        /// Starts as USD and is overwritten during InitializeAsync by the currency of the last
        /// regional price entry that matched a loaded product.
        /// </summary>
        private string _currencyType = "USD";
        /// <summary>
        /// Remains 0 unless set from outside. UpdatePrices fills the four sale-price strings only
        /// while this is above 0; otherwise it clears them to empty strings.
        /// </summary>
        private int _discountPercentage;
        private ICommand _donateCommand;
        private string _introText = "PrintableCal is available in Lite, Basic, Standard, Premium, and Ultimate versions. You can upgrade at any time. Here's how the versions compare...";
        private bool _isActivatePage;
        private bool _isBasicVisible = true;
        private bool _isLiteVisible = true;
        /// <summary>
        /// The monthly and yearly flags are kept apart by their setters, and yearly is the starting
        /// choice. UpdatePrices checks only the monthly flag, so any state other than monthly shows
        /// yearly products.
        /// </summary>
        private bool _isMonthlyBillingSelected;
        private bool _isPremiumVisible = true;
        private bool _isPurchaseInstructionsPage;
        private bool _isStandardVisible = true;
        private bool _isUpgradeConfirmed;
        private bool _isUpgradeInProgress;
        /// <summary>
        /// Page flags for the three steps: the comparison page is the starting page.
        /// PurchaseProduct moves to the instructions page, ActivateCommand moves to the activation
        /// page, and InitializeAsync resets to the comparison page.
        /// </summary>
        private bool _isVersionComparisonPage = true;
        private bool _isYearlyBillingSelected = true;
        /// <summary>
        /// Starts at 1. For non-trial users, UpdateVersionVisibility replaces it with the
        /// subscription's license quantity.
        /// </summary>
        private int _numberOfUsers = 1;
        private string _premiumActionText = "Purchase";
        private string _premiumPrice;
        private string _premiumSalePrice;
        /// <summary>
        /// Null until InitializeAsync fetches it. UpdatePrices does nothing while it is null. The
        /// purchase and donate commands query it directly, so they need a completed InitializeAsync
        /// first.
        /// </summary>
        private List<Product> _products;
        private ICommand _purchaseBasicCommand;
        private ICommand _purchasePremiumCommand;
        private ICommand _purchaseStandardCommand;
        private ICommand _purchaseUltimateCommand;
        /// <summary>
        /// Written by the purchase commands and read by PurchaseProduct and ConfirmUpgradeCommand.
        /// It is null when the chosen product id is not in the loaded list.
        /// </summary>
        private Product _selectedProduct;
        private string _standardActionText = "Purchase";
        private string _standardPrice;
        private string _standardSalePrice;
        private string _title = "Purchase PrintableCal";
        private string _ultimateActionText = "Purchase";
        private string _ultimatePrice;
        private string _ultimateSalePrice;
        private string _upgradeConfirmationText;

        #endregion

        #region Events

        /// <summary>
        /// Raised with null event args right after a checkout or donate page has been opened in the
        /// browser.
        /// </summary>
        public event EventHandler ButtonClicked;

        #endregion

        #region Public Properties

        public ICommand ActivateCommand
        {
            get {
                // Creates the activation view model only on the first run, then switches from the
                // purchase instructions page to the activation page. IsVersionComparisonPage is
                // not touched here.
                return _activateCommand ?? (_activateCommand = new RelayCommand(() => {
                     if (ActivateLicense == null) {
                         ActivateLicense = new ActivateLicenseViewModel();
                     }

                     IsPurchaseInstructionsPage = false;
                     IsActivatePage = true;
                 }));
            }
        }

        public ActivateLicenseViewModel ActivateLicense
        {
            get { return _activateLicense; }
            set
            {
                if (_activateLicense != value) {
                    _activateLicense = value;
                    RaisePropertyChanged(() => ActivateLicense);
                }
            }
        }

        public string BasicActionText
        {
            get { return _basicActionText; }
            set
            {
                if (_basicActionText != value) {
                    _basicActionText = value;
                    RaisePropertyChanged(() => BasicActionText);
                }
            }
        }

        public string BasicPrice
        {
            get { return _basicPrice; }
            set
            {
                if (_basicPrice != value) {
                    _basicPrice = value;
                    RaisePropertyChanged(() => BasicPrice);
                }
            }
        }

        public string BasicSalePrice
        {
            get { return _basicSalePrice; }
            set
            {
                if (_basicSalePrice != value) {
                    _basicSalePrice = value;
                    RaisePropertyChanged(() => BasicSalePrice);
                }
            }
        }

        public ICommand ConfirmUpgradeCommand
        {
            get {
                // The command body is an async lambda. The finally block clears
                // IsUpgradeInProgress whether the server call succeeds, reports failure or throws.
                return _confirmUpgradeCommand ?? (_confirmUpgradeCommand = new RelayCommand(async () => {
                    try
                    {
                        IsUpgradeInProgress = true;
                        // Set before the await and never cleared here, so the confirmed state
                        // remains after a failure. PurchaseProduct resets both flags before each
                        // new dialog.
                        IsUpgradeConfirmed = true;

                        // ConfigureAwait(true) resumes on the captured UI context, which the
                        // following assignments to bound properties rely on.
                        var response = await Licensing.UpgradeSubscriptionAsync(_selectedProduct).ConfigureAwait(true);
                        if (response.Success)
                        {
                            UpgradeConfirmationText = "Your license has been successfully upgraded to " + _selectedProduct.Name + ".";
                        }
                        else
                        {
                            // On failure, the server's error message is placed on its own line
                            // between the apology and the support line.
                            UpgradeConfirmationText = "Sorry! An error occurred while attempting to upgrade your license to " + _selectedProduct.Name + ":" + Environment.NewLine + response.Error.Message + Environment.NewLine + Environment.NewLine + "Please contact support@calendar-vendor.example for assistance.";
                        }
                    }
                    finally
                    {
                        IsUpgradeInProgress = false;
                    }
                }));
            }
        }

        public string CouponCode
        {
            get { return _couponCode; }
            set
            {
                if (_couponCode != value) {
                    _couponCode = value;
                    RaisePropertyChanged(() => CouponCode);
                }
            }
        }

        public string CurrencyType
        {
            get { return _currencyType; }
            set
            {
                if (_currencyType != value) {
                    _currencyType = value;
                    RaisePropertyChanged(() => CurrencyType);
                }
            }
        }

        /// <summary>
        /// Read live from the shared LicenseValidator instance with no backing field, so change
        /// notification comes only from Instance_LicenseTypeChanged.
        /// </summary>
        public LicenseType CurrentLicenseType
        {
            get { return LicenseValidator.Instance.LicenseType; }
        }

        public int DiscountPercentage
        {
            get { return _discountPercentage; }
            // The setter only notifies and does not recompute prices. New sale prices appear on
            // the next UpdatePrices call, for example after a billing or user-count change.
            set
            {
                if (_discountPercentage != value) {
                    _discountPercentage = value;
                    RaisePropertyChanged(() => DiscountPercentage);
                }
            }
        }

        public ICommand DonateCommand
        {
            get {
                // Opens the checkout URL of the product whose Id is 0, if the list has one.
                // ButtonClicked is raised even when no such product exists. Any exception,
                // including one from querying a still-null product list, is shown through
                // FormError.
                return _donateCommand ?? (_donateCommand = new RelayCommand(() => {
                                    try
                                    {
                                        var product = _products.FirstOrDefault(x => x.Id == 0);
                                        if (product != null) {
                                            ProcessUtils.OpenWebPage(product.CheckoutUrl);
                                        }

                                        ButtonClicked?.Invoke(this, null);
                                    }
                                    catch (Exception ex)
                                    {
                                        FormError.ShowError(ex);
                                    }
                }));
            }
        }

        public string IntroText
        {
            get { return _introText; }
            set
            {
                if (_introText != value) {
                    _introText = value;
                    RaisePropertyChanged(() => IntroText);
                }
            }
        }

        public bool IsActivatePage
        {
            get { return _isActivatePage; }
            set
            {
                if (_isActivatePage != value) {
                    _isActivatePage = value;
                    RaisePropertyChanged(() => IsActivatePage);
                }
            }
        }

        public bool IsBasicVisible
        {
            get { return _isBasicVisible; }
            set
            {
                if (_isBasicVisible != value) {
                    _isBasicVisible = value;
                    RaisePropertyChanged(() => IsBasicVisible);
                }
            }
        }

        public bool IsLiteVisible
        {
            get { return _isLiteVisible; }
            set
            {
                if (_isLiteVisible != value) {
                    _isLiteVisible = value;
                    RaisePropertyChanged(() => IsLiteVisible);
                }
            }
        }

        public bool IsMonthlyBillingSelected
        {
            get { return _isMonthlyBillingSelected; }
            set
            {
                // Turning monthly on turns yearly off. The yearly setter also calls UpdatePrices,
                // so prices are computed twice for one click. Turning monthly off does not turn
                // yearly back on.
                if (_isMonthlyBillingSelected != value) {
                    _isMonthlyBillingSelected = value;
                    RaisePropertyChanged(() => IsMonthlyBillingSelected);

                    if (_isMonthlyBillingSelected) {
                        IsYearlyBillingSelected = false;
                    }

                    UpdatePrices();
                }
            }
        }

        public bool IsPremiumVisible
        {
            get { return _isPremiumVisible; }
            set
            {
                if (_isPremiumVisible != value) {
                    _isPremiumVisible = value;
                    RaisePropertyChanged(() => IsPremiumVisible);
                }
            }
        }

        public bool IsPurchaseInstructionsPage
        {
            get { return _isPurchaseInstructionsPage; }
            set
            {
                if (_isPurchaseInstructionsPage != value) {
                    _isPurchaseInstructionsPage = value;
                    RaisePropertyChanged(() => IsPurchaseInstructionsPage);
                }
            }
        }

        public bool IsStandardVisible
        {
            get { return _isStandardVisible; }
            set
            {
                if (_isStandardVisible != value) {
                    _isStandardVisible = value;
                    RaisePropertyChanged(() => IsStandardVisible);
                }
            }
        }

        public bool IsTrial
        {
            // Read live from the LicenseValidator singleton. Instance_IsTrialChanged raises its
            // change notification, and every CanExecute of the purchase commands depends on it.
            get { return LicenseValidator.Instance.IsTrial; }
        }

        public bool IsUpgradeConfirmed
        {
            get { return _isUpgradeConfirmed; }
            set
            {
                if (_isUpgradeConfirmed != value) {
                    _isUpgradeConfirmed = value;
                    RaisePropertyChanged(() => IsUpgradeConfirmed);
                }
            }
        }

        public bool IsUpgradeInProgress
        {
            get { return _isUpgradeInProgress; }
            set
            {
                if (_isUpgradeInProgress != value) {
                    _isUpgradeInProgress = value;
                    RaisePropertyChanged(() => IsUpgradeInProgress);
                }
            }
        }

        public bool IsVersionComparisonPage
        {
            get { return _isVersionComparisonPage; }
            set
            {
                if (_isVersionComparisonPage != value) {
                    _isVersionComparisonPage = value;
                    RaisePropertyChanged(() => IsVersionComparisonPage);
                }
            }
        }

        public bool IsYearlyBillingSelected
        {
            get { return _isYearlyBillingSelected; }
            set
            {
                // Mirrors the monthly setter: turning yearly on clears monthly, and every actual
                // change recomputes the prices.
                if (_isYearlyBillingSelected != value) {
                    _isYearlyBillingSelected = value;
                    RaisePropertyChanged(() => IsYearlyBillingSelected);

                    if (_isYearlyBillingSelected) {
                        IsMonthlyBillingSelected = false;
                    }

                    UpdatePrices();
                }
            }
        }

        public int NumberOfUsers
        {
            get { return _numberOfUsers; }
            set
            {
                // No range check is made, so any integer, including 0 or a negative value, is
                // passed on to GetLocalizedPrice by the UpdatePrices call below.
                if (_numberOfUsers != value) {
                    _numberOfUsers = value;
                    RaisePropertyChanged(() => NumberOfUsers);

                    UpdatePrices();
                }
            }
        }

        public string PremiumActionText
        {
            get { return _premiumActionText; }
            set
            {
                if (_premiumActionText != value) {
                    _premiumActionText = value;
                    RaisePropertyChanged(() => PremiumActionText);
                }
            }
        }

        public string PremiumPrice
        {
            get { return _premiumPrice; }
            set
            {
                if (_premiumPrice != value) {
                    _premiumPrice = value;
                    RaisePropertyChanged(() => PremiumPrice);
                }
            }
        }

        public string PremiumSalePrice
        {
            get { return _premiumSalePrice; }
            set
            {
                if (_premiumSalePrice != value) {
                    _premiumSalePrice = value;
                    RaisePropertyChanged(() => PremiumSalePrice);
                }
            }
        }

        public ICommand PurchaseBasicCommand
        {
            get {
                // Chooses the Basic product for the selected billing period: monthly when the
                // monthly flag is set, otherwise yearly. CanExecute reduces to "trial, or current
                // type is not Basic", so the button is disabled only for a paying Basic user.
                return _purchaseBasicCommand ?? (_purchaseBasicCommand = new RelayCommand(() => {
                                                                                                                try
                                                                                                                {
                                                                                                                    // If the chosen id is missing from the list,
                                                                                                                    // _selectedProduct becomes null and PurchaseProduct
                                                                                                                    // returns without doing anything.
                                                                                                                    _selectedProduct = IsMonthlyBillingSelected ? _products.FirstOrDefault(x => x.Id == 594768) : _products.FirstOrDefault(x => x.Id == 594769);

                                                                                                                    PurchaseProduct();
                                                                                                                }
                                                                                                                catch (Exception ex)
                                                                                                                {
                                                                                                                    FormError.ShowError(ex);
                                                                                                                }
                                                                                                            },
                                                                                   () => IsTrial || (!IsTrial && CurrentLicenseType != LicenseType.Basic)));
            }
        }

        public ICommand PurchasePremiumCommand
        {
            get
            {
                // Same pattern as the Basic command, using the Premium product ids. It is disabled
                // only for a non-trial user whose current license type is Premium.
                return _purchasePremiumCommand ?? (_purchasePremiumCommand = new RelayCommand(() => {
                                                                                                                try
                                                                                                                {
                                                                                                                    _selectedProduct = IsMonthlyBillingSelected ? _products.FirstOrDefault(x => x.Id == 544088) : _products.FirstOrDefault(x => x.Id == 548818);

                                                                                                                    PurchaseProduct();
                                                                                                                }
                                                                                                                catch (Exception ex)
                                                                                                                {
                                                                                                                    FormError.ShowError(ex);
                                                                                                                }
                                                                                                            },
                                                                                   () => IsTrial || (!IsTrial && CurrentLicenseType != LicenseType.Premium)));
            }
        }

        public ICommand PurchaseStandardCommand
        {
            get
            {
                // Same pattern as the Basic command, using the Standard product ids. It is
                // disabled only for a non-trial user whose current license type is Standard.
                return _purchaseStandardCommand ?? (_purchaseStandardCommand = new RelayCommand(() => {
                                                                                                                try
                                                                                                                {
                                                                                                                    _selectedProduct = IsMonthlyBillingSelected ? _products.FirstOrDefault(x => x.Id == 544087) : _products.FirstOrDefault(x => x.Id == 548817);

                                                                                                                    PurchaseProduct();
                                                                                                                }
                                                                                                                catch (Exception ex)
                                                                                                                {
                                                                                                                    FormError.ShowError(ex);
                                                                                                                }
                                                                                                            },
                                                                                   () => IsTrial || (!IsTrial && CurrentLicenseType != LicenseType.Standard)));
            }
        }

        public ICommand PurchaseUltimateCommand
        {
            get
            {
                // Same pattern as the Basic command, using the Ultimate product ids. It is
                // disabled only for a non-trial user whose current license type is Ultimate.
                return _purchaseUltimateCommand ?? (_purchaseUltimateCommand = new RelayCommand(() => {
                                                                                                                try
                                                                                                                {
                                                                                                                    _selectedProduct = IsMonthlyBillingSelected ? _products.FirstOrDefault(x => x.Id == 544090) : _products.FirstOrDefault(x => x.Id == 548819);

                                                                                                                    PurchaseProduct();
                                                                                                                }
                                                                                                                catch (Exception ex)
                                                                                                                {
                                                                                                                    FormError.ShowError(ex);
                                                                                                                }
                                                                                                            },
                                                                                   () => IsTrial || (!IsTrial && CurrentLicenseType != LicenseType.Ultimate)));
            }
        }

        public string StandardActionText
        {
            get { return _standardActionText; }
            set
            {
                if (_standardActionText != value) {
                    _standardActionText = value;
                    RaisePropertyChanged(() => StandardActionText);
                }
            }
        }

        public string StandardPrice
        {
            get { return _standardPrice; }
            set
            {
                if (_standardPrice != value) {
                    _standardPrice = value;
                    RaisePropertyChanged(() => StandardPrice);
                }
            }
        }

        public string StandardSalePrice
        {
            get { return _standardSalePrice; }
            set
            {
                if (_standardSalePrice != value) {
                    _standardSalePrice = value;
                    RaisePropertyChanged(() => StandardSalePrice);
                }
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title != value) {
                    _title = value;
                    RaisePropertyChanged(() => Title);
                }
            }
        }

        public string UltimateActionText
        {
            get { return _ultimateActionText; }
            set
            {
                if (_ultimateActionText != value) {
                    _ultimateActionText = value;
                    RaisePropertyChanged(() => UltimateActionText);
                }
            }
        }

        public string UltimatePrice
        {
            get { return _ultimatePrice; }
            set
            {
                if (_ultimatePrice != value) {
                    _ultimatePrice = value;
                    RaisePropertyChanged(() => UltimatePrice);
                }
            }
        }

        public string UltimateSalePrice
        {
            get { return _ultimateSalePrice; }
            set
            {
                if (_ultimateSalePrice != value) {
                    _ultimateSalePrice = value;
                    RaisePropertyChanged(() => UltimateSalePrice);
                }
            }
        }

        public string UpgradeConfirmationText
        {
            get { return _upgradeConfirmationText; }
            set
            {
                if (_upgradeConfirmationText != value) {
                    _upgradeConfirmationText = value;
                    RaisePropertyChanged(() => UpgradeConfirmationText);
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Detaches the two handlers that InitializeInternal attached. Without this, the
        /// LicenseValidator singleton keeps a reference to this view model and keeps calling its
        /// handlers.
        /// </summary>
        public override void Cleanup()
        {
            LicenseValidator.Instance.LicenseTypeChanged -= Instance_LicenseTypeChanged;
            LicenseValidator.Instance.IsTrialChanged -= Instance_IsTrialChanged;
        }

        /// <summary>
        /// Resets to the comparison page, loads products and prices on the first call only, and
        /// always finishes with InitializeInternal. It returns false only when loading threw.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            bool success = true;

            try
            {

                IsActivatePage = false;
                IsPurchaseInstructionsPage = false;
                IsVersionComparisonPage = true;

                // Later calls reuse the cached list, including any prices merged into it earlier.
                // If the price request throws after the list was assigned, the list stays without
                // those prices and is not fetched again.
                if (_products == null) {
                    // This call runs before the first await, so it executes synchronously on the
                    // caller's thread. Its exceptions land in the catch block below.
                    _products = WebUtils.PerformWebRequest<List<Product>>("https://licensing-server.example/GetProducts");

                    // The region code comes from the current culture. For example, a culture of
                    // en-US gives "US", which is passed to GetPricesAsync.
                    var pricesResponse = await Pribedex.PrintableCal.Data.Licensing.Licensing.GetPricesAsync(new RegionInfo(CultureInfo.CurrentCulture.LCID).TwoLetterISORegionName);
                    if (pricesResponse.Success) {
                        // Only entries whose ProductId matches a loaded product are applied. Each
                        // match also overwrites CurrencyType, so the last matching entry decides
                        // the currency shown.
                        foreach (var product in pricesResponse.Response.Products) {
                            var localProduct = _products.FirstOrDefault(x => x.Id == product.ProductId);
                            if (localProduct != null) {
                                localProduct.SetPrice(product.Currency, product.Price.Net);
                                CurrencyType = product.Currency;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure to load products or prices lands here. Lite users are sent to a web
                // page, while other users get a message box.
                if (CurrentLicenseType == LicenseType.Lite)
                {
                    ProcessUtils.OpenWebPage("https://www.calendar-vendor.example/License");
                }
                else
                {
                    MessageBox.Show("PrintableCal is unable to connect to the license server. Please contact sales@calendar-vendor.example for assistance with upgrading your license.", "Unable to Connect");
                }
                success = false;
            }

            // Runs even after a failure. With _products still null, the prices stay unset, but
            // captions, visibility and event subscriptions are still set up.
            InitializeInternal();

            return success;
        }

        private void InitializeInternal()
        {
            // Prices are computed first. UpdateVersionVisibility may then change NumberOfUsers,
            // and that setter recomputes the prices with the subscription's quantity.
            UpdatePrices();
            UpdateActionText();
            UpdateVersionVisibility();

            // These subscriptions are paired with the removals in Cleanup, which should be called
            // when the view model is done.
            LicenseValidator.Instance.LicenseTypeChanged += Instance_LicenseTypeChanged;
            LicenseValidator.Instance.IsTrialChanged += Instance_IsTrialChanged;

            // Raised explicitly so bindings read the billing flags even when they have not changed
            // since construction.
            RaisePropertyChanged(() => IsMonthlyBillingSelected);
            RaisePropertyChanged(() => IsYearlyBillingSelected);
        }

        private void Instance_IsTrialChanged(object sender, EventArgs e)
        {
            // Trial status changes which captions and which tiers apply, so both are rebuilt after
            // notifying the IsTrial binding.
            RaisePropertyChanged(() => IsTrial);
            UpdateActionText();
            UpdateVersionVisibility();
        }

        private void Instance_LicenseTypeChanged(object sender, EventArgs e)
        {
            // A new license type changes the captions, the visible tiers and the intro text, so
            // all of them are rebuilt.
            RaisePropertyChanged(() => CurrentLicenseType);
            UpdateActionText();
            UpdateVersionVisibility();
        }

        private void PurchaseProduct()
        {
            // A null selection means the chosen product id was not in the list; nothing is opened
            // and no event is raised.
            if (_selectedProduct == null) {
                return;
            }

            // Trial, Lite, or no known subscription goes through web checkout. Only an existing
            // paid subscription is upgraded in place through the dialog.
            if (IsTrial || CurrentLicenseType == LicenseType.Lite || Licensing.Subscription == null) {
                // Fills the {subscription_code} and {quantity} placeholders. For example, with 3
                // users the quantity placeholder becomes "3".
                var url = _selectedProduct.CheckoutUrl.Replace("{subscription_code}", ProgramSettings.SubscriptionCode).Replace("{quantity}", NumberOfUsers.ToString());

                if (!string.IsNullOrEmpty(CouponCode)) {
                    // The coupon is appended as a raw query parameter after the placeholders have
                    // been filled.
                    url = url + "&coupon=" + CouponCode;
                }

                ProcessUtils.OpenWebPage(url);

                // The host is notified before the page flags switch from the comparison page to
                // the purchase instructions page.
                ButtonClicked?.Invoke(this, null);
                IsVersionComparisonPage = false;
                IsPurchaseInstructionsPage = true;
            }
            else {
                // The plan id is captured before the modal dialog so that a change made while the
                // dialog was open can be detected afterwards.
                var previousPlanId = Licensing.Subscription.PlanId;

                // Both flags and the prompt are reset so that each dialog opens in its initial
                // state, even after an earlier attempt in this session.
                IsUpgradeConfirmed = false;
                IsUpgradeInProgress = false;
                UpgradeConfirmationText = "Click the Continue button to upgrade your license to " + _selectedProduct.Name + ".";

                var upgradeWindow = new UpgradeWindow(this);
                // ShowDialog blocks until the window closes, so the plan comparison below sees the
                // result of anything done in the dialog.
                upgradeWindow.ShowDialog();

                // LicenseUpgraded fires only when the plan id differs. A failed or abandoned
                // upgrade raises nothing.
                if (Licensing.Subscription.PlanId != previousPlanId)
                {
                    LicenseUpgraded?.Invoke(this, null);
                }
            }
        }

        private void UpdateActionText()
        {
            // In trial, every tier shows Purchase regardless of the license type that the
            // validator reports.
            if (IsTrial)
            {
                BasicActionText = "Purchase";
                StandardActionText = "Purchase";
                PremiumActionText = "Purchase";
                UltimateActionText = "Purchase";
            }
            else
            {
                // For a paid license, lower tiers show Downgrade, the user's own tier shows
                // Current License and higher tiers show Upgrade. A license type not listed leaves
                // the captions as they were.
                switch (CurrentLicenseType)
                {
                    case LicenseType.Lite:
                        BasicActionText = "Purchase";
                        StandardActionText = "Purchase";
                        PremiumActionText = "Purchase";
                        UltimateActionText = "Purchase";
                        break;
                    case LicenseType.Basic:
                        BasicActionText = "Current License";
                        StandardActionText = "Upgrade";
                        PremiumActionText = "Upgrade";
                        UltimateActionText = "Upgrade";
                        break;
                    case LicenseType.Standard:
                        BasicActionText = "Downgrade";
                        StandardActionText = "Current License";
                        PremiumActionText = "Upgrade";
                        UltimateActionText = "Upgrade";
                        break;
                    case LicenseType.Premium:
                        BasicActionText = "Downgrade";
                        StandardActionText = "Downgrade";
                        PremiumActionText = "Current License";
                        UltimateActionText = "Upgrade";
                        break;
                    case LicenseType.Ultimate:
                        BasicActionText = "Downgrade";
                        StandardActionText = "Downgrade";
                        PremiumActionText = "Downgrade";
                        UltimateActionText = "Current License";
                        break;
                }
            }
        }

        private void UpdatePrices()
        {
            // Does nothing until InitializeAsync has loaded the products, so any price strings
            // already set keep their values.
            if (_products != null) {
                Product basicProduct;
                Product standardProduct;
                Product premiumProduct;
                Product ultimateProduct;

                // The word PRICE is replaced with the localized price. For example, a price text
                // of X for yearly billing becomes "X/year".
                string textFormat = "PRICE/month";

                if (IsMonthlyBillingSelected) {
                    basicProduct = _products.FirstOrDefault(x => x.Id == 594768);
                    standardProduct = _products.FirstOrDefault(x => x.Id == 544087);
                    premiumProduct = _products.FirstOrDefault(x => x.Id == 544088);
                    ultimateProduct = _products.FirstOrDefault(x => x.Id == 544090);
                }
                else {
                    textFormat = "PRICE/year";

                    basicProduct = _products.FirstOrDefault(x => x.Id == 594769);
                    standardProduct = _products.FirstOrDefault(x => x.Id == 548817);
                    premiumProduct = _products.FirstOrDefault(x => x.Id == 548818);
                    ultimateProduct = _products.FirstOrDefault(x => x.Id == 548819);
                }

                // When a product id is missing, the null price makes Replace remove PRICE, leaving
                // only "/month" or "/year".
                BasicPrice = textFormat.Replace("PRICE", basicProduct?.GetLocalizedPrice(NumberOfUsers));
                StandardPrice = textFormat.Replace("PRICE", standardProduct?.GetLocalizedPrice(NumberOfUsers));
                PremiumPrice = textFormat.Replace("PRICE", premiumProduct?.GetLocalizedPrice(NumberOfUsers));
                UltimatePrice = textFormat.Replace("PRICE", ultimateProduct?.GetLocalizedPrice(NumberOfUsers));

                // Sale prices are computed with the same user count and the discount percentage.
                // With no discount, they are cleared to empty strings rather than left with stale
                // values.
                if (DiscountPercentage > 0) {
                    BasicSalePrice = textFormat.Replace("PRICE", basicProduct?.GetLocalizedPrice(NumberOfUsers, DiscountPercentage));
                    StandardSalePrice = textFormat.Replace("PRICE", standardProduct?.GetLocalizedPrice(NumberOfUsers, DiscountPercentage));
                    PremiumSalePrice = textFormat.Replace("PRICE", premiumProduct?.GetLocalizedPrice(NumberOfUsers, DiscountPercentage));
                    UltimateSalePrice = textFormat.Replace("PRICE", ultimateProduct?.GetLocalizedPrice(NumberOfUsers, DiscountPercentage));
                }
                else {
                    BasicSalePrice = "";
                    StandardSalePrice = "";
                    PremiumSalePrice = "";
                    UltimateSalePrice = "";
                }

                // Only a paid, non-trial, non-Lite subscriber gets this override. Their own tier
                // shows the price of the plan they hold, in that plan's billing period, whichever
                // period is selected. For example, a yearly Standard subscriber viewing monthly
                // prices still sees Standard at the yearly rate ending in "/year".
                if (Licensing.Subscription != null && LicenseValidator.Instance.LicenseType != LicenseType.Lite && !LicenseValidator.Instance.IsTrial) {
                    var currentProduct = _products.FirstOrDefault(x => x.Id == Licensing.Subscription.PlanId);

                    // Case 544089, ids not listed, and a plan missing from the list (which makes
                    // the switch value null) all leave the prices computed above. Sale prices are
                    // never overridden.
                    switch (currentProduct?.Id) {
                        case 544089:
                            break;
                        case 594768:
                            BasicPrice = currentProduct.GetLocalizedPrice(NumberOfUsers) + "/month";
                            break;

                        case 594769:
                            BasicPrice = currentProduct.GetLocalizedPrice(NumberOfUsers) + "/year";
                            break;

                        case 544087: // Standard / month
                            StandardPrice = currentProduct.GetLocalizedPrice(NumberOfUsers) + "/month";
                            break;

                        case 548817:
                            StandardPrice = currentProduct.GetLocalizedPrice(NumberOfUsers) + "/year";
                            break;
                        case 544088:
                            PremiumPrice = currentProduct.GetLocalizedPrice(NumberOfUsers) + "/month";
                            break;
                        case 548818:
                            PremiumPrice = currentProduct.GetLocalizedPrice(NumberOfUsers) + "/year";
                            break;
                        case 544090:
                            UltimatePrice = currentProduct.GetLocalizedPrice(NumberOfUsers) + "/month";
                            break;
                        case 548819:
                            UltimatePrice = currentProduct.GetLocalizedPrice(NumberOfUsers) + "/year";
                            break;
                    }
                }
            }
        }

        private void UpdateVersionVisibility()
        {
            // In trial, the Lite column is hidden and the paid tiers are shown. When no trial
            // record exists, the intro text and flags keep their previous values.
            if (IsTrial)
            {
                if (Licensing.Trial != null) {
                    IntroText = "You're currently using the PrintableCal Ultimate trial version. Your trial will end on " + Licensing.Trial.Expiration.ToLongDateString() +
                                ". You can purchase a Basic, Standard, Premium, or Ultimate license by using the buttons below. Here's how the versions compare...";

                    IsLiteVisible = false;
                    IsBasicVisible = true;
                    IsStandardVisible = true;
                    IsPremiumVisible = true;
                }
            }
            else {
                // Each paid tier hides the tiers below it and keeps its own tier and those above
                // it visible. This method has no flag for the Ultimate column.
                switch (CurrentLicenseType) {
                    case LicenseType.Lite:
                        IntroText = "PrintableCal is available in Lite, Basic, Standard, Premium, and Ultimate versions. You can upgrade or downgrade at any time. Here's how the versions compare...";
                        IsLiteVisible = true;
                        IsBasicVisible = true;
                        IsStandardVisible = true;
                        IsPremiumVisible = true;
                        break;
                    case LicenseType.Basic:
                        IntroText =
                            "You currently using PrintableCal Basic. You can upgrade to a Standard, Premium, or Ultimate license by using the buttons below. Your purchase will be prorated based on what you've already spent on your current license. Here's how the versions compare...";
                        IsLiteVisible = false;
                        IsBasicVisible = true;
                        IsStandardVisible = true;
                        IsPremiumVisible = true;
                        break;
                    case LicenseType.Standard:
                        IntroText = "You currently using PrintableCal Standard. You can upgrade to a Premium or Ultimate license by using the buttons below. Your purchase will be prorated based on what you've already spent on your current license. Here's how the versions compare...";
                        IsLiteVisible = false;
                        IsBasicVisible = false;
                        IsStandardVisible = true;
                        IsPremiumVisible = true;
                        break;
                    case LicenseType.Premium:
                        IntroText = "You currently using PrintableCal Premium. You can upgrade to an Ultimate license by using the button below. Your purchase will be prorated based on what you've already spent on your current license. Here's how the versions compare...";
                        IsLiteVisible = false;
                        IsBasicVisible = false;
                        IsStandardVisible = false;
                        IsPremiumVisible = true;
                        break;
                    case LicenseType.Ultimate:
                        IntroText = "You currently using PrintableCal Ultimate. We're actually not sure how you got here...must be a bug!";
                        IsLiteVisible = false;
                        IsBasicVisible = false;
                        IsStandardVisible = false;
                        IsPremiumVisible = false;
                        break;
                }
            }

            if (!IsTrial)
            {
                // Non-trial users get the user count from their subscription, or 1 when there is
                // none. Assigning through the property recomputes the prices when the count
                // changes, replacing any count entered earlier.
                NumberOfUsers = Licensing.Subscription?.LicenseQuantity ?? 1;
            }
        }

        #endregion

        /// <summary>
        /// Raised by PurchaseProduct only when the subscription's plan id differs after the upgrade
        /// dialog closes.
        /// </summary>
        public event EventHandler LicenseUpgraded;
    }
}
