/*
 * Wraps a subscription record for the UI. The constructor translates the plan ID into a license
 * tier once, and the other properties expose the billing links, the licensee name and the seat
 * count. LicensedTo and LicenseQuantity fall back to defaults when no subscription was given.
 * Upgrades are passed to the static licensing layer with the wrapped record and the chosen
 * product's Id.
 */
using System;
using System.Threading.Tasks;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data.Licensing;

namespace UI.Wpf.ViewModel
{
    public class SubscriptionViewModel : BaseViewModel
    {
        #region fields

        private readonly Subscription _subscription;

        #endregion fields

        public SubscriptionViewModel(Subscription subscription)
        {
            _subscription = subscription;
            if (subscription != null)
            {
                // Each tier is reached by two plan IDs, and any ID not listed maps to Lite; for
                // example 548818 gives Premium and an unknown 1 gives Lite.
                switch (subscription.Subscription_Plan_ID)
                {
                    case 544087:
                    case 548817:
                        LicenseType = LicenseType.Standard;
                        break;

                    case 544088:
                    case 548818:
                        LicenseType = LicenseType.Premium;
                        break;

                    case 544090:
                    case 548819:
                        LicenseType = LicenseType.Ultimate;
                        break;

                    default:
                        LicenseType = LicenseType.Lite;
                        break;
                }
            }
        }

        public string BillingUrl => _subscription.Billing_URL;

        public string CancellationUrl => _subscription.Cancellation_URL;

        public string LicensedTo
        {
            get
            {
                // The name comes from the first non-empty source: the registered name in program
                // settings, then the subscription email, then a fixed placeholder.
                if (!string.IsNullOrEmpty(ProgramSettings.RegisteredTo))
                {
                    return ProgramSettings.RegisteredTo;
                }
                if (!string.IsNullOrEmpty(_subscription?.Email_Address))
                {
                    return _subscription.Email_Address;
                }
                return "Name Unknown";
            }
        }

        public int LicenseQuantity
        {
            get { return _subscription?.License_Quantity ?? 1; }
        }

        public LicenseType LicenseType { get; }

        public long PlanId => _subscription.Subscription_Plan_ID;

        public async Task<PaddleSubscriptionMoveUserResponse> UpgradeSubscriptionAsync(Product product)
        {
            return await Pribedex.PrintableCal.Data.Licensing.Licensing.UpgradeSubscriptionAsync(_subscription, product.Id);
        }
    }
}
