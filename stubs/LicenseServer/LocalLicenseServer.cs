// Stand-in for the licence server (LICENSE_SERVER_URL). It lists the products, and refuses
// everything else: it knows no subscription and no trial, answers every licence key as invalid,
// and refuses every new trial and every deactivation.
using System.Linq;

namespace LicenseServer
{
    public sealed class LocalLicenseServer : LocalHttpServer
    {
        private readonly string _storeAddress;

        /// <param name="storeAddress">The store's base address, where the products' checkout pages are.</param>
        public LocalLicenseServer(string storeAddress)
        {
            _storeAddress = storeAddress;
        }

        protected override (int Status, string Text) Answer(string method, string path, string query, string body)
        {
            switch (method + " " + path)
            {
                case "GET /GetPrintableCalProducts":
                    return (200, "[" + string.Join(",", LocalStore.Plans.Select(plan =>
                        "{\"Id\":" + plan.Id + ",\"Name\":\"" + plan.Name + "\",\"CheckoutUrl\":\"" + _storeAddress
                        + "checkout/" + plan.Id + "?subscription_code={subscription_code}&quantity={quantity}\"}")) + "]");
                case "GET /GetSubscription":
                    return (404, "No subscription has this code.");
                case "GET /GetTrialActivation":
                    return (404, "No trial has this code.");
                case "POST /ActivateLicense":
                    return (200, "{\"Error\":5,\"Activations\":[],\"Subscription\":null}");
                case "POST /ActivateTrial":
                    return (403, "No trial can be started on this computer.");
                case "POST /DeactivateLicense":
                    return (403, "The licence key is not activated on these computers.");
                default:
                    return (404, "Not found");
            }
        }
    }
}
