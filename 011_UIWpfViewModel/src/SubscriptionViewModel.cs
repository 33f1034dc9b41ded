/*
 * Wraps a subscription record for display: the constructor maps its plan ID to a license tier
 * once, and properties expose its billing links, licensee name and seat count. Upgrades pass the
 * stored subscription to the shared licensing layer.
 */
using System.Threading.Tasks;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data.Licensing;

namespace UI.Wpf.ViewModel
{
    public class SubscriptionViewModel : BaseViewModel
    {
        private readonly Subscription _subscription;

        public SubscriptionViewModel(Subscription subscription)
        {
            _subscription = subscription;

            if (subscription != null)
            {
                // Each tier is matched by two plan IDs, and any other ID gives Unknown. With a
                // null subscription no case runs, so LicenseType keeps the enum's default value.
                switch (subscription.Subscription_Plan_ID)
                {
                    case 544087:
                    case 548817:
                        LicenseType = LicenseType.Basic;
                        break;
                    case 544088:
                    case 548818:
                        LicenseType = LicenseType.Pro;
                        break;
                    case 544090:
                    case 548819:
                        LicenseType = LicenseType.Ultimate;
                        break;
                    default:
                        LicenseType = LicenseType.Unknown;
                        break;
                }
            }
        }

        public string BillingUrl => _subscription.Billing_URL;

        public string CancellationUrl => _subscription.Cancellation_URL;

        /// <summary>
        /// Tries, in order, the name saved in program settings, then the subscription's email, then
        /// the literal text, so the result is never null or empty.
        /// </summary>
        public string LicensedTo => !string.IsNullOrEmpty(ProgramSettings.RegisteredTo)
            ? ProgramSettings.RegisteredTo
            : !string.IsNullOrEmpty(_subscription?.Email_Address)
                ? _subscription.Email_Address
                : "Name Unknown" ;

        /// <summary>
        /// A null subscription counts as one seat.
        /// </summary>
        public int LicenseQuantity => _subscription?.License_Quantity ?? 1;

        public LicenseType LicenseType { get; }

        public long PlanId => _subscription.Subscription_Plan_ID;

        public async Task<PaddleSubscriptionMoveUserResponse> UpgradeSubscriptionAsync(Product product)
        {
            // Sends the stored subscription and the chosen product's Id to the licensing layer and
            // returns its response as is.
            return await Pribedex.PrintableCal.Data.Licensing.Licensing.UpgradeSubscriptionAsync(_subscription, product.Id);
        }
    }
}
