/*
 * Backs a purchase and upgrade dialog. It loads a product catalog and regional prices from
 * licensing web calls, formats each tier's price for the chosen billing period and user count, and
 * sets each tier's button label and visibility from the current license type and trial state. A
 * purchase command resolves the tier's monthly or annual product. It then either opens a checkout
 * page in the browser (trial, Lite or no subscription) or shows a modal upgrade window bound to
 * this view model, whose confirm command performs the upgrade. InitializeAsync fills the product
 * list and attaches license-change handlers, and Cleanup detaches them. Three page flags switch
 * between the version comparison, purchase instructions and activation views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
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
  public class PurchaseViewModel : BaseViewModel
  {
    /// <summary>
    /// Catalog ids matched against Product.Id. Each paid tier has a monthly and an annual id, and
    /// the purchase commands and UpdatePrices pick one of the pair by IsMonthlyBillingSelected.
    /// </summary>
    private const int DonationProductId = 0;
    /// <summary>
    /// Only used in UpdatePrices, where a subscription on this plan leaves every tier price as
    /// already formatted.
    /// </summary>
    private const int SuggestedProductId = 544089;
    private const int BasicMonthlyId = 594768;
    private const int BasicAnnualId = 594769;
    private const int StandardMonthlyId = 544087;
    private const int StandardAnnualId = 548817;
    private const int PremiumMonthlyId = 544088;
    private const int PremiumAnnualId = 548818;
    private const int UltimateMonthlyId = 544090;
    private const int UltimateAnnualId = 548819;

    /// <summary>
    /// Null until InitializeAsync's catalog request returns, and UpdatePrices does nothing while it
    /// is null. Once set, it is reused by later InitializeAsync calls, so it is not fetched again.
    /// </summary>
    private List<Product> _products;
    /// <summary>
    /// Set by a purchase command just before PurchaseProduct and read again by
    /// ConfirmUpgradeCommand from the upgrade window, so the window always acts on the tier chosen
    /// last. Null when the catalog has no matching id, and PurchaseProduct then does nothing.
    /// </summary>
    private Product _selectedProduct;

    public PurchaseViewModel()
    {
    }

    /// <summary>
    /// Raised with null args after a checkout or donation page has been sent to the browser.
    /// </summary>
    public event EventHandler ButtonClicked;

    /// <summary>
    /// Raised only when the subscription's plan id differs after the upgrade window closes.
    /// </summary>
    public event EventHandler LicenseUpgraded;

    #region Properties

    /// <summary>
    /// Creates the activation view model on first use and keeps it for later visits, then switches
    /// to the activation page.
    /// </summary>
    public ICommand ActivateCommand
    {
      get
      {
        return _activateCommand ?? (_activateCommand = new RelayCommand(() =>
        {
          if(ActivateLicense == null)
          {
            ActivateLicense = new ActivateLicenseViewModel();
          }

          IsPurchaseInstructionsPage = false;
          IsActivatePage = true;
        }));
      }
    }
    private ICommand _activateCommand;

    public ActivateLicenseViewModel ActivateLicense
    {
      get
      {
        return _activateLicense;
      }
      set
      {
        if(_activateLicense != value)
        {
          _activateLicense = value;
          RaisePropertyChanged();
        }
      }
    }
    private ActivateLicenseViewModel _activateLicense;

    public string BasicActionText
    {
      get
      {
        return _basicActionText;
      }
      set
      {
        if(_basicActionText != value)
        {
          _basicActionText = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _basicActionText = "Purchase";

    public string BasicPrice
    {
      get
      {
        return _basicPrice;
      }
      set
      {
        if(_basicPrice != value)
        {
          _basicPrice = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _basicPrice;

    public string BasicSalePrice
    {
      get
      {
        return _basicSalePrice;
      }
      set
      {
        if(_basicSalePrice != value)
        {
          _basicSalePrice = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _basicSalePrice;

    /// <summary>
    /// Runs from inside the modal upgrade window. IsUpgradeConfirmed is set before the await so the
    /// window can show the result text. IsUpgradeInProgress brackets the await and is cleared in
    /// the finally block whether the call returns or throws.
    /// </summary>
    public ICommand ConfirmUpgradeCommand
    {
      get
      {
        return _confirmUpgradeCommand ?? (_confirmUpgradeCommand = new RelayCommand(async () =>
        {
          try
          {
            IsUpgradeInProgress = true;
            IsUpgradeConfirmed = true;

            var response = await Licensing.UpgradeSubscriptionAsync(_selectedProduct);
            if(response.Success)
            {
              UpgradeConfirmationText = $"Your license has been successfully upgraded to {_selectedProduct.Name}.";
            }
            else
            {
              // The failure text carries the error message from the response so the user can see
              // why the upgrade was refused.
              UpgradeConfirmationText = $"Sorry! An error occurred while attempting to upgrade your license to {_selectedProduct.Name}:{Environment.NewLine}{response.Error.Message}{Environment.NewLine}{Environment.NewLine}Please contact support@vendor.example for assistance.";
            }
          }
          finally
          {
            IsUpgradeInProgress = false;
          }
        }));
      }
    }
    private ICommand _confirmUpgradeCommand;

    public string CouponCode
    {
      get
      {
        return _couponCode;
      }
      set
      {
        if(_couponCode != value)
        {
          _couponCode = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _couponCode;

    public string CurrencyType
    {
      get
      {
        return _currencyType;
      }
      set
      {
        if(_currencyType != value)
        {
          _currencyType = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _currencyType = "USD";

    /// <summary>
    /// Read live from the validator singleton on each access. Bindings learn of changes only
    /// through the notification raised in Instance_LicenseTypeChanged.
    /// </summary>
    public LicenseType CurrentLicenseType
    {
      get
      {
        return LicenseValidator.Instance.LicenseType;
      }
    }

    /// <summary>
    /// The setter only notifies and does not reprice. The sale prices follow a new value at the
    /// next UpdatePrices call, and a value of zero or less clears them.
    /// </summary>
    public int DiscountPercentage
    {
      get
      {
        return _discountPercentage;
      }
      set
      {
        if(_discountPercentage != value)
        {
          _discountPercentage = value;
          RaisePropertyChanged();
        }
      }
    }
    private int _discountPercentage;

    /// <summary>
    /// Looks up the product with DonationProductId and opens its checkout page. ButtonClicked is
    /// raised even when no such product exists. Any exception, including one from an unloaded
    /// catalog, is shown through FormError.
    /// </summary>
    public ICommand DonateCommand
    {
      get
      {
        return _donateCommand ?? (_donateCommand = new RelayCommand(() =>
        {
          try
          {
            var donateProduct = _products.FirstOrDefault(x => x.Id == DonationProductId);
            if(donateProduct != null)
            {
              ProcessUtils.OpenWebPage(donateProduct.CheckoutUrl);
            }

            ButtonClicked?.Invoke(this, null);
          }
          catch(Exception ex)
          {
            FormError.ShowError(ex);
          }
        }));
      }
    }
    private ICommand _donateCommand;

    public string IntroText
    {
      get
      {
        return _introText;
      }
      set
      {
        if(_introText != value)
        {
          _introText = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _introText = "PrintableCal is available in Lite, Basic, Standard, Premium, and Ultimate versions. You can upgrade at any time. Here's how the versions compare...";

    public bool IsActivatePage
    {
      get
      {
        return _isActivatePage;
      }
      set
      {
        if(_isActivatePage != value)
        {
          _isActivatePage = value;
          RaisePropertyChanged();
        }
      }
    }
    private bool _isActivatePage;

    public bool IsBasicVisible
    {
      get
      {
        return _isBasicVisible;
      }
      set
      {
        if(_isBasicVisible != value)
        {
          _isBasicVisible = value;
          RaisePropertyChanged();
        }
      }
    }
    private bool _isBasicVisible = true;

    public bool IsLiteVisible
    {
      get
      {
        return _isLiteVisible;
      }
      set
      {
        if(_isLiteVisible != value)
        {
          _isLiteVisible = value;
          RaisePropertyChanged();
        }
      }
    }
    private bool _isLiteVisible = true;

    /// <summary>
    /// The two billing flags act as a radio pair: setting one true clears the other, and every
    /// change reprices.
    /// </summary>
    public bool IsMonthlyBillingSelected
    {
      get
      {
        return _isMonthlyBillingSelected;
      }
      set
      {
        if(_isMonthlyBillingSelected != value)
        {
          _isMonthlyBillingSelected = value;
          RaisePropertyChanged();

          // Example: the default is yearly. Setting monthly true sets yearly false, whose setter
          // reprices and does not touch monthly again because monthly is already true. Monthly's
          // own UpdatePrices then runs, so prices are computed twice. The equality guard is what
          // stops the recursion.
          if(_isMonthlyBillingSelected)
          {
            IsYearlyBillingSelected = false;
          }

          UpdatePrices();
        }
      }
    }
    /// <summary>
    /// Defaults are monthly false and yearly true, so annual prices show first.
    /// </summary>
    private bool _isMonthlyBillingSelected;

    public bool IsPremiumVisible
    {
      get
      {
        return _isPremiumVisible;
      }
      set
      {
        if(_isPremiumVisible != value)
        {
          _isPremiumVisible = value;
          RaisePropertyChanged();
        }
      }
    }
    private bool _isPremiumVisible = true;

    public bool IsPurchaseInstructionsPage
    {
      get
      {
        return _isPurchaseInstructionsPage;
      }
      set
      {
        if(_isPurchaseInstructionsPage != value)
        {
          _isPurchaseInstructionsPage = value;
          RaisePropertyChanged();
        }
      }
    }
    private bool _isPurchaseInstructionsPage;

    public bool IsStandardVisible
    {
      get
      {
        return _isStandardVisible;
      }
      set
      {
        if(_isStandardVisible != value)
        {
          _isStandardVisible = value;
          RaisePropertyChanged();
        }
      }
    }
    private bool _isStandardVisible = true;

    /// <summary>
    /// Read live from the validator singleton. The notification comes from Instance_IsTrialChanged.
    /// </summary>
    public bool IsTrial
    {
      get
      {
        return LicenseValidator.Instance.IsTrial;
      }
    }

    public bool IsUpgradeConfirmed
    {
      get
      {
        return _isUpgradeConfirmed;
      }
      set
      {
        if(_isUpgradeConfirmed != value)
        {
          _isUpgradeConfirmed = value;
          RaisePropertyChanged();
        }
      }
    }
    private bool _isUpgradeConfirmed;

    public bool IsUpgradeInProgress
    {
      get
      {
        return _isUpgradeInProgress;
      }
      set
      {
        if(_isUpgradeInProgress != value)
        {
          _isUpgradeInProgress = value;
          RaisePropertyChanged();
        }
      }
    }
    private bool _isUpgradeInProgress;

    public bool IsVersionComparisonPage
    {
      get
      {
        return _isVersionComparisonPage;
      }
      set
      {
        if(_isVersionComparisonPage != value)
        {
          _isVersionComparisonPage = value;
          RaisePropertyChanged();
        }
      }
    }
    private bool _isVersionComparisonPage = true;

    public bool IsYearlyBillingSelected
    {
      get
      {
        return _isYearlyBillingSelected;
      }
      set
      {
        if(_isYearlyBillingSelected != value)
        {
          _isYearlyBillingSelected = value;
          RaisePropertyChanged();

          // Mirrors the monthly setter: clearing monthly here reprices once more, and the guard
          // ends the chain.
          if(_isYearlyBillingSelected)
          {
            IsMonthlyBillingSelected = false;
          }

          UpdatePrices();
        }
      }
    }
    private bool _isYearlyBillingSelected = true;

    /// <summary>
    /// Feeds both the displayed prices and the {quantity} placeholder of the checkout URL.
    /// UpdateVersionVisibility overwrites it with the subscription's quantity for non-trial
    /// licenses.
    /// </summary>
    public int NumberOfUsers
    {
      get
      {
        return _numberOfUsers;
      }
      set
      {
        if(_numberOfUsers != value)
        {
          _numberOfUsers = value;
          RaisePropertyChanged();
          UpdatePrices();
        }
      }
    }
    private int _numberOfUsers = 1;

    public string PremiumActionText
    {
      get
      {
        return _premiumActionText;
      }
      set
      {
        if(_premiumActionText != value)
        {
          _premiumActionText = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _premiumActionText = "Purchase";

    public string PremiumPrice
    {
      get
      {
        return _premiumPrice;
      }
      set
      {
        if(_premiumPrice != value)
        {
          _premiumPrice = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _premiumPrice;

    public string PremiumSalePrice
    {
      get
      {
        return _premiumSalePrice;
      }
      set
      {
        if(_premiumSalePrice != value)
        {
          _premiumSalePrice = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _premiumSalePrice;

    public ICommand PurchaseBasicCommand
    {
      get
      {
        // Enabled during a trial or for any non-trial license other than Basic, so the current
        // tier's own button is disabled.
        return _purchaseBasicCommand ?? (_purchaseBasicCommand = new RelayCommand(() =>
        {
          try
          {
            // FirstOrDefault yields null when the catalog lacks the id, and PurchaseProduct then
            // does nothing. A null _products throws here and is reported by the catch.
            _selectedProduct = IsMonthlyBillingSelected ? _products.FirstOrDefault(x => x.Id == BasicMonthlyId) : _products.FirstOrDefault(x => x.Id == BasicAnnualId);
            PurchaseProduct();
          }
          catch(Exception ex)
          {
            FormError.ShowError(ex);
          }
        }, () => IsTrial || (!IsTrial && CurrentLicenseType != LicenseType.Basic)));
      }
    }
    private ICommand _purchaseBasicCommand;

    public ICommand PurchasePremiumCommand
    {
      get
      {
        // Same pattern as the Basic command, disabled only for a non-trial Premium license.
        return _purchasePremiumCommand ?? (_purchasePremiumCommand = new RelayCommand(() =>
        {
          try
          {
            _selectedProduct = IsMonthlyBillingSelected ? _products.FirstOrDefault(x => x.Id == PremiumMonthlyId) : _products.FirstOrDefault(x => x.Id == PremiumAnnualId);
            PurchaseProduct();
          }
          catch(Exception ex)
          {
            FormError.ShowError(ex);
          }
        }, () => IsTrial || (!IsTrial && CurrentLicenseType != LicenseType.Premium)));
      }
    }
    private ICommand _purchasePremiumCommand;

    public ICommand PurchaseStandardCommand
    {
      get
      {
        // Same pattern as the Basic command, disabled only for a non-trial Standard license.
        return _purchaseStandardCommand ?? (_purchaseStandardCommand = new RelayCommand(() =>
        {
          try
          {
            _selectedProduct = IsMonthlyBillingSelected ? _products.FirstOrDefault(x => x.Id == StandardMonthlyId) : _products.FirstOrDefault(x => x.Id == StandardAnnualId);
            PurchaseProduct();
          }
          catch(Exception ex)
          {
            FormError.ShowError(ex);
          }
        }, () => IsTrial || (!IsTrial && CurrentLicenseType != LicenseType.Standard)));
      }
    }
    private ICommand _purchaseStandardCommand;

    public ICommand PurchaseUltimateCommand
    {
      get
      {
        // Same pattern as the Basic command, disabled only for a non-trial Ultimate license.
        return _purchaseUltimateCommand ?? (_purchaseUltimateCommand = new RelayCommand(() =>
        {
          try
          {
            _selectedProduct = IsMonthlyBillingSelected ? _products.FirstOrDefault(x => x.Id == UltimateMonthlyId) : _products.FirstOrDefault(x => x.Id == UltimateAnnualId);
            PurchaseProduct();
          }
          catch(Exception ex)
          {
            FormError.ShowError(ex);
          }
        }, () => IsTrial || (!IsTrial && CurrentLicenseType != LicenseType.Ultimate)));
      }
    }
    private ICommand _purchaseUltimateCommand;

    public string StandardActionText
    {
      get
      {
        return _standardActionText;
      }
      set
      {
        if(_standardActionText != value)
        {
          _standardActionText = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _standardActionText = "Purchase";

    public string StandardPrice
    {
      get
      {
        return _standardPrice;
      }
      set
      {
        if(_standardPrice != value)
        {
          _standardPrice = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _standardPrice;

    public string StandardSalePrice
    {
      get
      {
        return _standardSalePrice;
      }
      set
      {
        if(_standardSalePrice != value)
        {
          _standardSalePrice = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _standardSalePrice;

    public string Title
    {
      get
      {
        return _title;
      }
      set
      {
        if(_title != value)
        {
          _title = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _title = "Purchase PrintableCal";

    public string UltimateActionText
    {
      get
      {
        return _ultimateActionText;
      }
      set
      {
        if(_ultimateActionText != value)
        {
          _ultimateActionText = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _ultimateActionText = "Purchase";

    public string UltimatePrice
    {
      get
      {
        return _ultimatePrice;
      }
      set
      {
        if(_ultimatePrice != value)
        {
          _ultimatePrice = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _ultimatePrice;

    public string UltimateSalePrice
    {
      get
      {
        return _ultimateSalePrice;
      }
      set
      {
        if(_ultimateSalePrice != value)
        {
          _ultimateSalePrice = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _ultimateSalePrice;

    public string UpgradeConfirmationText
    {
      get
      {
        return _upgradeConfirmationText;
      }
      set
      {
        if(_upgradeConfirmationText != value)
        {
          _upgradeConfirmationText = value;
          RaisePropertyChanged();
        }
      }
    }
    private string _upgradeConfirmationText;
    #endregion Properties

    #region Methods

    #region Event Handlers

    /// <summary>
    /// Removes the handlers InitializeInternal attached to the validator singleton. Without this,
    /// the singleton keeps this view model reachable and keeps updating it.
    /// </summary>
    public override void Cleanup()
    {
      LicenseValidator.Instance.LicenseTypeChanged -= Instance_LicenseTypeChanged;
      LicenseValidator.Instance.IsTrialChanged -= Instance_IsTrialChanged;
    }

    /// <summary>
    /// Always resets to the version comparison page. Returns false when a catalog or price call
    /// throws. InitializeInternal still runs afterwards, so labels, visibility and handlers are set
    /// even on failure.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> InitializeAsync()
    {
      var success = true;

      try
      {
        IsActivatePage = false;
        IsPurchaseInstructionsPage = false;
        IsVersionComparisonPage = true;

        if(_products == null)
        {
          // The catalog request runs synchronously on the calling thread. Only the price request
          // is awaited.
          _products = WebUtils.PerformWebRequest<List<Product>>("https://licensing.vendor.example/GetPrintableCalProducts");

          // The region comes from the current culture, e.g. en-US gives "US", so prices are
          // requested for the user's locale.
          var pricingInfoResponse = await Pribedex.PrintableCal.Data.Licensing.Licensing.GetPricesAsync(new RegionInfo(CultureInfo.CurrentCulture.LCID).TwoLetterISORegionName);

          // An unsuccessful response that does not throw skips SetPrice for every product and
          // leaves success true.
          if(pricingInfoResponse.Success)
          {
            foreach(var product in pricingInfoResponse.Response.Products)
            {
              // Price entries are matched to catalog products by id, and entries with no catalog
              // match are ignored.
              var prod = _products.FirstOrDefault(x => x.Id == product.ProductId);
              if(prod != null)
              {
                prod.SetPrice(product.Currency, product.Price.Net);
                // Overwritten per matched entry, so it ends as the currency of the last match.
                CurrencyType = product.Currency;
              }
            }
          }
        }
      }
      catch
      {
        // Lite users are sent to the web license page and everyone else gets a message box. Either
        // way the method reports false.
        if(CurrentLicenseType == LicenseType.Lite)
        {
          ProcessUtils.OpenWebPage("https://www.vendor.example/License");
        }
        else
        {
          MessageBox.Show("PrintableCal is unable to connect to the license server. Please contact sales@vendor.example for assistance with upgrading your license.", "Unable to Connect");
        }

        success = false;
      }

      // Runs after both the success and the failure path.
      InitializeInternal();
      return success;
    }

    /// <summary>
    /// Order matters: UpdateVersionVisibility may change NumberOfUsers, whose setter reprices.
    /// Example: a subscription for 5 users moves the count from 1 to 5, so the prices from the
    /// first UpdatePrices call, made with 1 user, are replaced.
    /// </summary>
    private void InitializeInternal()
    {
      UpdatePrices();
      UpdateActionText();
      UpdateVersionVisibility();

      // Attached on every call. Cleanup removes one subscription of each.
      LicenseValidator.Instance.LicenseTypeChanged += Instance_LicenseTypeChanged;
      LicenseValidator.Instance.IsTrialChanged += Instance_IsTrialChanged;

      // The billing fields start at their defaults without passing through the setters, so bound
      // controls are told to read them now.
      RaisePropertyChanged(() => IsMonthlyBillingSelected);
      RaisePropertyChanged(() => IsYearlyBillingSelected);
    }

    /// <summary>
    /// Refreshes the trial flag, labels and visibility. Prices change only if
    /// UpdateVersionVisibility alters NumberOfUsers.
    /// </summary>
    private void Instance_IsTrialChanged(object sender, EventArgs e)
    {
      RaisePropertyChanged(() => IsTrial);

      UpdateActionText();
      UpdateVersionVisibility();
    }

    /// <summary>
    /// Same as the trial handler, but for the license type.
    /// </summary>
    private void Instance_LicenseTypeChanged(object sender, EventArgs e)
    {
      RaisePropertyChanged(() => CurrentLicenseType);

      UpdateActionText();
      UpdateVersionVisibility();
    }

    #endregion Event Handlers

    /// <summary>
    /// Two paths. New purchases build a checkout URL and switch to the instructions page. Existing
    /// subscriptions open a modal upgrade window and compare plan ids afterwards.
    /// </summary>
    private void PurchaseProduct()
    {
      if(_selectedProduct != null)
      {
        // Trial, Lite or no subscription means there is nothing to upgrade, so the browser
        // checkout path is taken.
        if(IsTrial || CurrentLicenseType == LicenseType.Lite || Licensing.Subscription == null)
        {
          // Example: with 3 users, "{quantity}" becomes "3". A coupon "SAVE" then adds
          // "&coupon=SAVE".
          var url = _selectedProduct.CheckoutUrl.Replace("{subscription_code}", ProgramSettings.SubscriptionCode).Replace("{quantity}", NumberOfUsers.ToString());
          if(!string.IsNullOrEmpty(CouponCode))
          {
            url += $"&coupon={CouponCode}";
          }

          ProcessUtils.OpenWebPage(url);
          ButtonClicked?.Invoke(this, null);

          IsVersionComparisonPage = false;
          IsPurchaseInstructionsPage = true;
        }
        else
        {
          // Captured before the dialog so a plan change made inside it can be detected.
          var currentPlan = Licensing.Subscription.PlanId;

          IsUpgradeConfirmed = false;
          IsUpgradeInProgress = false;
          // Resets the state left by a previous upgrade so the window opens in its prompt state.
          UpgradeConfirmationText = $"Click the Continue button to upgrade your license to {_selectedProduct.Name}.";

          UpgradeWindow window = new UpgradeWindow(this);
          // ShowDialog blocks until the window closes. ConfirmUpgradeCommand executes while it is
          // open.
          window.ShowDialog();

          if(Licensing.Subscription.PlanId != currentPlan)
          {
            LicenseUpgraded?.Invoke(this, null);
          }
        }
      }
    }

    /// <summary>
    /// Non-trial labels are relative to the current tier: lower tiers read Downgrade, higher ones
    /// Upgrade, and the own tier reads Current License. A trial labels every tier Purchase. A
    /// license type outside these cases leaves the labels unchanged.
    /// </summary>
    private void UpdateActionText()
    {
      if(!IsTrial)
      {
        switch(CurrentLicenseType)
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
      else
      {
        BasicActionText = "Purchase";
        StandardActionText = "Purchase";
        PremiumActionText = "Purchase";
        UltimateActionText = "Purchase";
      }
    }

    /// <summary>
    /// Fills each tier's price from a "PRICE/month" or "PRICE/year" template. Example: a localized
    /// price of "$10.00" for the current user count yields "$10.00/year". A missing product gives
    /// null through ?., and Replace with null removes the placeholder, leaving "/year".
    /// </summary>
    private void UpdatePrices()
    {
      if(_products != null)
      {
        // Despite the names, these hold the annual products when yearly billing is selected.
        Product monthlyBasic;
        Product monthlyStandard;
        Product monthlyPremium;
        Product monthlyUltimate;

        var format = "PRICE/month";
        if(IsMonthlyBillingSelected)
        {
          monthlyBasic = _products.FirstOrDefault(x => x.Id == BasicMonthlyId);
          monthlyStandard = _products.FirstOrDefault(x => x.Id == StandardMonthlyId);
          monthlyPremium = _products.FirstOrDefault(x => x.Id == PremiumMonthlyId);
          monthlyUltimate = _products.FirstOrDefault(x => x.Id == UltimateMonthlyId);
        }
        else
        {
          format = "PRICE/year";
          monthlyBasic = _products.FirstOrDefault(x => x.Id == BasicAnnualId);
          monthlyStandard = _products.FirstOrDefault(x => x.Id == StandardAnnualId);
          monthlyPremium = _products.FirstOrDefault(x => x.Id == PremiumAnnualId);
          monthlyUltimate = _products.FirstOrDefault(x => x.Id == UltimateAnnualId);
        }

        BasicPrice = format.Replace("PRICE", monthlyBasic?.GetLocalizedPrice(NumberOfUsers));
        StandardPrice = format.Replace("PRICE", monthlyStandard?.GetLocalizedPrice(NumberOfUsers));
        PremiumPrice = format.Replace("PRICE", monthlyPremium?.GetLocalizedPrice(NumberOfUsers));
        UltimatePrice = format.Replace("PRICE", monthlyUltimate?.GetLocalizedPrice(NumberOfUsers));

        // Sale prices use the same template with the discount applied, and they are emptied when
        // there is no positive discount.
        if(DiscountPercentage > 0)
        {
          BasicSalePrice = format.Replace("PRICE", monthlyBasic?.GetLocalizedPrice(NumberOfUsers, DiscountPercentage));
          StandardSalePrice = format.Replace("PRICE", monthlyStandard?.GetLocalizedPrice(NumberOfUsers, DiscountPercentage));
          PremiumSalePrice = format.Replace("PRICE", monthlyPremium?.GetLocalizedPrice(NumberOfUsers, DiscountPercentage));
          UltimateSalePrice = format.Replace("PRICE", monthlyUltimate?.GetLocalizedPrice(NumberOfUsers, DiscountPercentage));
        }
        else
        {
          BasicSalePrice = "";
          StandardSalePrice = "";
          PremiumSalePrice = "";
          UltimateSalePrice = "";
        }

        // For a paid, non-trial subscription, the current plan's tier shows that plan's own period
        // regardless of the toggle. Example: on an annual Standard plan with monthly selected,
        // StandardPrice ends in "/year" while the other tiers end in "/month".
        if(Licensing.Subscription != null && LicenseValidator.Instance.LicenseType != LicenseType.Lite && !LicenseValidator.Instance.IsTrial)
        {
          var product = _products.FirstOrDefault(x => x.Id == Licensing.Subscription.PlanId);
          // A plan id not in the catalog gives null, which matches no case and changes nothing.
          switch(product?.Id)
          {
            case SuggestedProductId:
              break;
            case BasicMonthlyId:
              BasicPrice = $"{product.GetLocalizedPrice(NumberOfUsers)}/{"month"}";
              break;
            case BasicAnnualId:
              BasicPrice = $"{product.GetLocalizedPrice(NumberOfUsers)}/{"year"}";
              break;
            case StandardMonthlyId:
              StandardPrice = $"{product.GetLocalizedPrice(NumberOfUsers)}/{"month"}";
              break;
            case StandardAnnualId:
              StandardPrice = $"{product.GetLocalizedPrice(NumberOfUsers)}/{"year"}";
              break;
            case PremiumMonthlyId:
              PremiumPrice = $"{product.GetLocalizedPrice(NumberOfUsers)}/{"month"}";
              break;
            case PremiumAnnualId:
              PremiumPrice = $"{product.GetLocalizedPrice(NumberOfUsers)}/{"year"}";
              break;
            case UltimateMonthlyId:
              UltimatePrice = $"{product.GetLocalizedPrice(NumberOfUsers)}/{"month"}";
              break;
            case UltimateAnnualId:
              UltimatePrice = $"{product.GetLocalizedPrice(NumberOfUsers)}/{"year"}";
              break;
          }
        }
      }
    }

    /// <summary>
    /// Non-trial licenses show the current tier and the tiers above it, with Lite shown only for
    /// Lite itself. A trial with trial data hides Lite, shows every paid tier and puts the
    /// long-form expiry date in the intro text. A trial without trial data changes nothing.
    /// Ultimate has no visibility flag here.
    /// </summary>
    private void UpdateVersionVisibility()
    {
      if(!IsTrial)
      {
        switch(CurrentLicenseType)
        {
          case LicenseType.Lite:
            IntroText = "PrintableCal is available in Lite, Basic, Standard, Premium, and Ultimate versions. You can upgrade or downgrade at any time. Here's how the versions compare...";
            IsLiteVisible = true;
            IsBasicVisible = true;
            IsStandardVisible = true;
            IsPremiumVisible = true;
            break;
          case LicenseType.Basic:
            IntroText = "You currently using PrintableCal Basic. You can upgrade to a Standard, Premium, or Ultimate license by using the buttons below. Your purchase will be prorated based on what you've already spent on your current license. Here's how the versions compare...";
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
      else
      {
        if(Licensing.Trial != null)
        {
          IntroText =
            $"You're currently using the PrintableCal Ultimate trial version. Your trial will end on {Licensing.Trial.Expiration.ToLongDateString()}. You can purchase a Basic, Standard, Premium, or Ultimate license by using the buttons below. Here's how the versions compare...";
          IsLiteVisible = false;
          IsBasicVisible = true;
          IsStandardVisible = true;
          IsPremiumVisible = true;
        }
      }

      // Syncs the user count to the subscription's quantity, or 1 without a subscription. The
      // setter reprices only if the value changes.
      if(!IsTrial)
      {
        NumberOfUsers = Licensing.Subscription?.LicenseQuantity ?? 1;
      }
    }

    #endregion Methods
  }
}
