/*
 * Finds the user's subscription state for display. It tries a cached copy in program settings that
 * has not expired, then either an offline license file or an online lookup, and finally a trial
 * activation record. Any subscription found is cached back into settings and wrapped in a
 * SubscriptionViewModel. A trialing subscription that has a cancellation date also produces a
 * TrialViewModel. After a successful upgrade the cache is cleared and the lookup runs again, so
 * the new plan is shown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Licensing;
using Licensing = Pribedex.PrintableCal.Data.Licensing.Licensing;

namespace UI.Wpf.ViewModel
{
    public class LicensingViewModel : BaseViewModel
    {
        private SubscriptionViewModel _subscription;

        /// <summary>
        /// The static Licensing settings and calendars are set first because the SubscriptionCode
        /// check and RefreshSubscription read them. With no stored code the refresh is skipped, and
        /// Subscription loads lazily the first time it is read.
        /// </summary>
        public LicensingViewModel(Calendars calendars)
        {
            Licensing.Settings = ProgramSettings;
            Licensing.Calendars = calendars;
            IsNewInstallation = string.IsNullOrEmpty(Licensing.SubscriptionCode);
            Welcome = new WelcomeViewModel(this);
            if (IsNewInstallation == false)
            {
                RefreshSubscription(false);
            }
        }

        public bool IsNewInstallation { get; private set; }

        public SubscriptionViewModel Subscription
        {
            get
            {
                // Lazy load: the first read refreshes without clearing the cache. If every source
                // fails, _subscription stays null and each later read tries again.
                if (_subscription == null)
                {
                    RefreshSubscription(false);
                }

                return _subscription;
            }
            private set
            {
                if (ReferenceEquals(_subscription, value)) return;
                _subscription = value;
                RaisePropertyChanged(nameof(Subscription));
            }
        }

        public TrialViewModel Trial { get; set; }

        public WelcomeViewModel Welcome { get; }

        public void RefreshSubscription(bool clearCache)
        {
            // Clearing and saving the cached subscription before anything reads it forces a fresh
            // lookup from the slower sources.
            if (clearCache)
            {
                ProgramSettings.CachedSubscription = null;
                ProgramSettings.Save();
            }
            Subscription subscription = null;
            // Cache expiry is stored as DateTime ticks and compared with local time. A missing
            // cache, zero ticks or an expired cache leaves subscription null, so the lookups below
            // run.
            if (ProgramSettings.CachedSubscription?.CacheExpirationTicks > 0)
            {
                var cExp = new DateTime(ProgramSettings.CachedSubscription.CacheExpirationTicks);
                if (cExp > DateTime.Now)
                {
                    subscription = Pribedex.PrintableCal.Data.Licensing.Subscription.FromCache(ProgramSettings.CachedSubscription);
                    Licensing.UpdateLicenseType(subscription, ProgramSettings.RegisteredTo);
                }

                // A trialing subscription with a cancellation date becomes a trial that expires on
                // that date.
                if (subscription?.Status == "trialing")
                {
                    if (subscription.Cancellation_Effectivity != null)
                    {
                        var t = new TrialActivation()
                        {
                            Expiration_Date = subscription.Cancellation_Effectivity.Value,
                            Subscription_Code = subscription.Subscription_Code
                        };
                        Trial = new TrialViewModel(t);
                    }
                }
            }
            if (subscription == null)
            {
                // The offline license path is only built when a file name is set; it is resolved
                // under the roaming data folder.
                var licFile = string.IsNullOrEmpty(ProgramSettings.OfflineLicenseFileName)
                    ? null
                    : Path.Combine(FileUtils.RoamingDataPath, ProgramSettings.OfflineLicenseFileName);
                // The two sources are exclusive: a configured offline file that exists is read,
                // and the online lookup runs only otherwise.
                if (string.IsNullOrEmpty(ProgramSettings.OfflineLicenseFileName) == false &&
                    File.Exists(licFile))
                {
                    try
                    {
                        subscription = Licensing.ReadLicenseFile(licFile, ProgramSettings.RegisteredTo);
                    }
                    catch (Exception ex)
                    {
                        // A bad license file is reported and the validator is set to unlicensed.
                        // Subscription stays null, so the trial record fallback below can still
                        // run.
                        FormError.ShowError(
                            $"There's a problem with the license file you used for offline activation:{Environment.NewLine}{ex.Message}{Environment.NewLine}{Environment.NewLine}To reactivate your license, click the 'Activate' button on the PrintableCal tab of the ribbon, or request assistance from support@helpdesk.example.");
                        LicenseValidator.Instance.LicenseType = LicenseType.Unlicensed;
                    }
                }
                else
                {
                    try
                    {
                        subscription = Licensing.GetSubscription(Licensing.SubscriptionCode,
                            ProgramSettings.RegisteredTo);
                    }
                    catch
                    {
                        // Any failure of the online lookup is treated the same as finding no
                        // subscription.
                        subscription = null;
                    }
                }

                if (subscription != null)
                {
                    // The result is stored in settings so a later refresh can take the cached
                    // path.
                    ProgramSettings.CachedSubscription = subscription.ToCache();
                    ProgramSettings.Save();
                    if (subscription.Status == "trialing")
                    {
                        if (subscription.Cancellation_Effectivity != null)
                        {
                            var t = new TrialActivation()
                            {
                                Expiration_Date = subscription.Cancellation_Effectivity.Value,
                                Subscription_Code = subscription.Subscription_Code
                            };
                            Trial = new TrialViewModel(t);
                        }
                    }
                }
            }

            if (subscription != null)
            {
                Subscription = new SubscriptionViewModel(subscription);
                return;
            }
            else if (string.IsNullOrEmpty(ProgramSettings.SubscriptionCode) == false)
            {
                // With no subscription found but a stored code, a trial activation record is
                // looked up. It is turned into a synthetic trialing subscription, which is shown
                // and cached like a real one.
                var tAct = Licensing.GetTrialActivation(Licensing.SubscriptionCode);
                if (tAct != null)
                {
                    Trial = new TrialViewModel(tAct);
                    var sub = new Subscription()
                    {
                        Status = "trialing",
                        Cancellation_Effectivity = tAct.Expiration_Date,
                        Subscription_Code = tAct.Subscription_Code
                    };
                    Subscription = new SubscriptionViewModel(sub);
                    ProgramSettings.CachedSubscription = sub.ToCache();
                    ProgramSettings.Save();
                }
            }

            else
            {
                // No source produced anything, so the state is marked as a new installation.
                IsNewInstallation = true;
            }
        }

        /// <summary>
        /// Returns null when there is no subscription. Only a successful move reloads with a
        /// cleared cache, so the new plan replaces the cached one. Reading Subscription here may
        /// itself trigger a refresh.
        /// </summary>
        public async Task<PaddleSubscriptionMoveUserResponse> UpgradeSubscriptionAsync(Product product)
        {
            PaddleSubscriptionMoveUserResponse response = null;
            if (Subscription != null)
            {
                response = await Subscription.UpgradeSubscriptionAsync(product);
                if (response?.Success == true)
                {
                    RefreshSubscription(true);
                }
            }
            return response;
        }
    }
}
