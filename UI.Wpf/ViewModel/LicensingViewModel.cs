/*
 * Works out the current licence state and exposes it as a subscription view model and, for trials,
 * a trial view model. RefreshSubscription tries an unexpired cached subscription, then an offline
 * licence file or the web, caching what it gets, and finally a trial activation found by
 * subscription code. The constructor refreshes at once unless no subscription code is stored;
 * otherwise the Subscription getter refreshes on first read.
 */
using System.Threading.Tasks;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;

namespace UI.Wpf.ViewModel;

public class LicensingViewModel : BaseViewModel
{
	private SubscriptionViewModel _subscription;

	public LicensingViewModel(Calendars calendars)
	{
		// The static licensing settings and calendars are assigned before SubscriptionCode is read
		// below and before any refresh.
		Pribedex.PrintableCal.Data.Licensing.Licensing.Settings = ProgramSettings;
		Pribedex.PrintableCal.Data.Licensing.Licensing.Calendars = calendars;
		IsNewInstallation = string.IsNullOrEmpty(Pribedex.PrintableCal.Data.Licensing.Licensing.SubscriptionCode);
		Welcome = new WelcomeViewModel(this);

		if(!IsNewInstallation)
		{
			RefreshSubscription(false);
		}
	}

	public bool IsNewInstallation { get; private set; }

	public SubscriptionViewModel Subscription
	{
		get
		{
			// A refresh can end without a subscription, for example when nothing is cached,
			// fetching fails and no trial is found, so each read while null tries again.
			if(_subscription == null)
			{
				RefreshSubscription(false);
			}

			return _subscription;
		}
		private set
		{
			if(_subscription == value)
				return;

			_subscription = value;
			RaisePropertyChanged(nameof(Subscription));
		}
	}

	public TrialViewModel Trial { get; set; }

	public WelcomeViewModel Welcome { get; }

	public void RefreshSubscription(bool clearCache)
	{
		// Clearing wipes and saves the cache, so the cached branch below is skipped and the file
		// or web source is used.
		if(clearCache)
		{
			ProgramSettings.CachedSubscription = null;
			ProgramSettings.Save();
		}

		//Try to see if we have an unexpired cached subscription
		Subscription subscription = null;
		// Ticks of 0 or less mean no expiry was stored; otherwise the cache is used only while its
		// expiry is later than local now.
		if(ProgramSettings.CachedSubscription?.CacheExpirationTicks > 0L)
		{
			var cacheExpiration = new System.DateTime(ProgramSettings.CachedSubscription.CacheExpirationTicks);
			if(cacheExpiration > System.DateTime.Now) //This is NOT past the cached expiration
			{
				subscription = Pribedex.PrintableCal.Data.Licensing.Subscription.FromCache(ProgramSettings.CachedSubscription);
				Pribedex.PrintableCal.Data.Licensing.Licensing.UpdateLicenseType(subscription, ProgramSettings.RegisteredTo);
			}

			if(subscription?.Status == "trialing")
			{
				if(subscription.Cancellation_Effectivity.HasValue)
				{
					var existingTrial = new TrialActivation
						{ Expiration_Date = subscription.Cancellation_Effectivity.Value, Subscription_Code = subscription.Subscription_Code };

					Trial = new TrialViewModel(existingTrial);
				}
			}
		}

		//if not, then read the offline license file or contact the api and try refreshing the cache
		if(subscription == null)
		{
			var licenseFilePath = System.IO.Path.Combine(FileUtils.RoamingDataPath, ProgramSettings.OfflineLicenseFileName);
			// The file is used only when a file name is set and the file exists; otherwise the
			// subscription code is looked up online.
			if(!string.IsNullOrEmpty(ProgramSettings.OfflineLicenseFileName) && System.IO.File.Exists(licenseFilePath))
			{
				//read a license stored in a local file
				try
				{
					subscription = Pribedex.PrintableCal.Data.Licensing.Licensing.ReadLicenseFile(licenseFilePath, ProgramSettings.RegisteredTo);
				}
				catch(System.Exception ex)
				{
					//invalid license in the settings file
					FormError.ShowError("There's a problem with the license file you used for offline activation:" + System.Environment.NewLine +
										ex.Message + System.Environment.NewLine + System.Environment.NewLine +
										"To reactivate your license, click the 'Activate' button on the PrintableCal tab of the ribbon, or request assistance from support@calendar-help.example.");

					// A bad file leaves subscription null, so nothing is cached and the trial-code
					// lookup below runs.
					LicenseValidator.Instance.LicenseType = LicenseType.None;
				}
			}
			else
			{
				//go out to the web and get the subscription
				try
				{
					subscription = Pribedex.PrintableCal.Data.Licensing.Licensing.GetSubscription(Pribedex.PrintableCal.Data.Licensing.Licensing.SubscriptionCode, ProgramSettings.RegisteredTo);
				}
				catch //timeout, offline, or unable to reach web site, etc. Handled below...
				{
					subscription = null;
				}
			}

			//got it from the license file or the web
			if(subscription != null)
			{
				// Storing the result lets the next refresh use the cache while its expiry lasts
				// instead of reading the file or the web again.
				ProgramSettings.CachedSubscription = subscription.ToCache();
				ProgramSettings.Save();
				if (subscription.Status == "trialing")
				{
					if (subscription.Cancellation_Effectivity.HasValue)
					{
						var existingTrial = new TrialActivation
						{ Expiration_Date = subscription.Cancellation_Effectivity.Value, Subscription_Code = subscription.Subscription_Code };

						Trial = new TrialViewModel(existingTrial);
					}
				}
			}
		}

		//Didn't get any info and didn't have anything cached, so check if this is a trial (existing licensing code)
		if(subscription != null)
		{
			Subscription = new SubscriptionViewModel(subscription);
		}
		else if(!string.IsNullOrEmpty(ProgramSettings.SubscriptionCode))
		{
			var existingTrial = Pribedex.PrintableCal.Data.Licensing.Licensing.GetTrialActivation(Pribedex.PrintableCal.Data.Licensing.Licensing.SubscriptionCode);
			if(existingTrial != null)
			{
				Trial = new TrialViewModel(existingTrial);
				// A trialing subscription built from the activation's expiry and code gives the UI
				// a Subscription and is cached like a fetched one.
				var fakeSubscription = new Subscription
				{
					Status               = "trialing",
					Cancellation_Effectivity = existingTrial.Expiration_Date,
					Subscription_Code    = existingTrial.Subscription_Code
				};
				Subscription          = new SubscriptionViewModel(fakeSubscription);
				ProgramSettings.CachedSubscription = fakeSubscription.ToCache();
				ProgramSettings.Save();
			}
		}
		else
		{
			// Reached only when no subscription code is stored; a stored code whose trial lookup
			// returns null leaves Subscription and IsNewInstallation unchanged.
			IsNewInstallation = true;
		}
	}

	public async System.Threading.Tasks.Task<PaddleSubscriptionMoveUserResponse> UpgradeSubscriptionAsync(Product product)
	{
		PaddleSubscriptionMoveUserResponse result = null;

		if(Subscription != null)
		{
			result = await Subscription.UpgradeSubscriptionAsync(product);
			if(result?.Success == true)
			{
				// Only an explicit Success refreshes, with the cache cleared so the upgraded plan
				// is read afresh rather than from the old cached copy.
				RefreshSubscription(true);
			}
		}

		return result;
	}
}
