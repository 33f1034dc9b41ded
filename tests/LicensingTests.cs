/*
 * Runs the licensing client against local licence, store and update servers, whose addresses go
 * into three environment variables for the length of each test. Each test gets a new instance: the
 * field initializers save the variables' earlier values and start the servers, then the
 * constructor redirects the variables, empties the program's user folders and gives Licensing
 * fresh settings, so every test begins unlicensed. The tests check that a key activation, a trial
 * and a deactivation are refused, that paid features stay locked, that prices come from the store
 * while no purchase goes through, and that only a higher version counts as an update. Dispose puts
 * the variables back and stops the servers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using LicenseServer;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Licensing;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Licensing, purchase and update check against the stand-ins of the licence server, the store
    /// and the update server, with the settings in a temporary home.
    /// </summary>
    public class LicensingTests : IDisposable
    {
        private static readonly string[] Variables = { "LICENSE_SERVER_URL", "STORE_URL", "UPDATE_SERVER_URL" };
        /// <summary>
        /// Read while the instance is built, before the constructor overwrites the variables, so
        /// Dispose can restore them; an unset variable is saved as null, and setting null removes
        /// it again.
        /// </summary>
        private readonly Dictionary<string, string> _saved = Variables.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        private readonly LocalStore _store = new LocalStore();
        private readonly LocalLicenseServer _licenseServer;
        private readonly LocalUpdateServer _updateServer = new LocalUpdateServer();
        /// <summary>
        /// A new random key for each test instance, so no test reuses another test's subscription
        /// code.
        /// </summary>
        private readonly string _key = Guid.NewGuid().ToString();

        public LicensingTests()
        {
            // The licence server is told where the store is; field initializers run before this
            // body, so the store is already running.
            _licenseServer = new LocalLicenseServer(_store.BaseAddress);
            Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", _licenseServer.BaseAddress);
            Environment.SetEnvironmentVariable("STORE_URL", _store.BaseAddress);
            Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", _updateServer.BaseAddress);
            // Removes the roaming and local data folders, so no settings or cached subscription
            // from an earlier test are read.
            UserFolders.Clear();
            Licensing.Settings = new ProgramSettings();
        }

        public void Dispose()
        {
            foreach (var variable in _saved) Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            _licenseServer.Dispose();
            _store.Dispose();
            _updateServer.Dispose();
        }

        [Fact]
        public async Task KeyTrialAndDeactivationAreRefusedAndTheLicenceStaysUnlicensed()
        {
            ActivationResult result = await Licensing.ActivateLicenseAsync(_key, Environment.MachineName, "Test User");
            Assert.Equal(ActivationResult.ErrorType.Invalid, result.Error);
            Assert.Null(result.Subscription);
            // Checks that the key actually reached the server as a POST to ActivateLicense, and
            // not only that an Invalid result came back.
            Assert.Contains(_licenseServer.Requests, request => request.StartsWith("POST /ActivateLicense") && request.Contains(_key));

            // The server's refusal of a trial arrives as a WebException carrying the server's
            // message.
            var refusal = await Assert.ThrowsAsync<WebException>(() => Licensing.ActivateTrialAsync(Environment.MachineName));
            Assert.Equal("No trial can be started on this computer.", refusal.Message);
            await Assert.ThrowsAsync<WebException>(() => Licensing.DeactivateLicenseAsync(_key, new List<Activation> { new Activation("OTHER-PC", "Test User") }));
            // After the three refusals nothing is kept: no subscription or trial activation is
            // cached, the code is empty and the type stays Lite.
            Assert.Null(Licensing.GetSubscription(_key, "Test User"));
            Assert.Null(Licensing.GetTrialActivation(_key));

            Assert.Equal("", Licensing.SubscriptionCode);
            Assert.False(LicenseValidator.Instance.IsTrial);
            Assert.Equal(LicenseType.Lite, LicenseValidator.Instance.LicenseType);
        }

        [Fact]
        public void PaidFeaturesAreUnavailableWhileUnlicensedAndFreeOnesAvailable()
        {
            // A null subscription puts the validator into the unlicensed state, whatever an
            // earlier test left.
            Licensing.UpdateLicenseType(null, "");
            Assert.False(LicenseValidator.Instance.IsFeatureAvailable(FeatureType.ImportTemplate));
            Assert.False(LicenseValidator.Instance.IsFeatureAvailable(FeatureType.Export));
            Assert.True(LicenseValidator.Instance.IsFeatureAvailable(FeatureType.CustomizeTemplate));
            Assert.Equal(1, LicenseValidator.Instance.MaxDataSources);
            // The type cannot be set directly; the setter throws, so a licence comes in only
            // through UpdateLicenseType.
            Assert.Throws<InvalidOperationException>(() => LicenseValidator.Instance.LicenseType = LicenseType.Ultimate);

            // Neither a subscription made in code nor one written into the settings' cache is put in force.
            var made = new Subscription { Subscription_Plan_ID = 544090, Subscription_Code = _key, License_Quantity = 1 };
            Licensing.UpdateLicenseType(made, "Test User");
            Assert.Equal(LicenseType.Lite, LicenseValidator.Instance.LicenseType);
            // A subscription made in code caches with an expiration of 0, so it is never taken as
            // valid.
            Assert.Equal(0, made.ToCache().CacheExpirationTicks);
            // A hand-made cache entry, the base64 of plain JSON with the latest possible
            // expiration, is still rejected by FromCache.
            string written = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"ExpirationTicks\":" + DateTime.MaxValue.Ticks + ",\"Subscription\":{\"Subscription_Plan_ID\":544090}}"));
            Assert.Null(Subscription.FromCache(new CachedSubscription { CacheExpirationTicks = DateTime.MaxValue.Ticks, SealedSubscription = written }));
        }

        [Fact]
        public async Task PricesComeFromTheStoreAndNoPurchaseCompletes()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Pins the currency format to "$" and "." so the expected strings hold on any machine;
            // the finally restores the thread's culture.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            try
            {
                var products = WebUtils.PerformWebRequest<List<Product>>("https://licensing.vendor.example/GetPrintableCalProducts");
                PricesResponse prices = await Licensing.GetPricesAsync("US");
                Assert.True(prices.Success);
                // Sets each store price on the product with the same id; prices for ids missing
                // from the list are skipped through the null-conditional.
                foreach (var price in prices.Response.Products)
                    products.FirstOrDefault(x => x.Id == price.ProductId)?.SetPrice(price.Currency, price.Price.Net);
                Product standard = products.Single(x => x.Id == 548817);
                // 1 × 49.99 shows as $49.99 and 2 as $99.98; with 50 as the second argument the
                // price is halved, and 24.995 shows as $25.00.
                Assert.Equal("$49.99", standard.GetLocalizedPrice(1));
                Assert.Equal("$99.98", standard.GetLocalizedPrice(2));
                Assert.Equal("$25.00", standard.GetLocalizedPrice(1, 50));

                // Fills the checkout address's two placeholders with the key and a quantity of 1.
                string checkout = standard.CheckoutUrl.Replace("{subscription_code}", _key).Replace("{quantity}", "1");
                var unpaid = Assert.Throws<WebException>(() => new WebClient().DownloadString(checkout));
                // The store answers the unpaid checkout with status 402, which WebClient raises as
                // a WebException.
                Assert.Equal((HttpStatusCode)402, ((HttpWebResponse)unpaid.Response).StatusCode);
                // Moving plan 548817 to 548819 also fails with the store's unpaid message, and
                // afterwards no subscription exists and the type is still Lite.
                var move = await Licensing.UpgradeSubscriptionAsync(new Subscription { Subscription_Code = _key, Subscription_Plan_ID = 548817 }, 548819);
                Assert.False(move.Success);
                Assert.Equal(LocalStore.Unpaid, move.Error.Message);
                Assert.Null(Licensing.GetSubscription(_key, "Test User"));
                Assert.Equal(LicenseType.Lite, LicenseValidator.Instance.LicenseType);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public async Task UpdateCheckReportsANewerVersionOnly()
        {
            Version running = VersionInfo.CurrentVersion;
            VersionInfo.CurrentVersion = new Version(2, 0, 0, 0);
            try
            {
                _updateServer.Version = "2.1.0.0";
                UpdateInfo newer = await CheckForUpdate();
                Assert.True(newer.UpdateIsAvailable);
                Assert.Equal(new Version(2, 1, 0, 0), newer.AvailableVersion);
                Assert.Equal("2.1.0", VersionInfo.GetVersion(newer.AvailableVersion));

                _updateServer.Version = "2.0.0.0";
                UpdateInfo same = await CheckForUpdate();
                Assert.False(same.UpdateIsAvailable);
                // An equal version is neither an update nor an error.
                Assert.Null(same.ErrorMessage);

                // The check the add-in makes by itself at start asks only when the settings allow it.
                _updateServer.Version = "2.1.0.0";
                // An automatic check with automatic checking turned off makes no request; the
                // automatic check that follows, with default settings, does.
                new UpdateChecker(new ProgramSettings { AutoUpdateCheckEnabled = false }, true).CheckForUpdate();
                Assert.True((await CheckForUpdate(automatic: true)).UpdateIsAvailable);
                // Three requests: the newer, the equal and the last automatic check; the disabled
                // check added none.
                Assert.Equal(3, _updateServer.Requests.Count);
            }
            finally
            {
                VersionInfo.CurrentVersion = running;
            }
        }

        /// <summary>
        /// Turns the checker's two events into one awaitable task; TrySet keeps a second event from
        /// throwing.
        /// </summary>
        private static async Task<UpdateInfo> CheckForUpdate(bool automatic = false)
        {
            var checker = new UpdateChecker(new ProgramSettings(), automatic);
            var outcome = new TaskCompletionSource<UpdateInfo>();
            checker.UpdateCheckCompleted += (sender, info) => outcome.TrySetResult(info);
            checker.UpdateCheckFailed += (sender, info) => outcome.TrySetException(new Exception(info.ErrorMessage));
            checker.CheckForUpdate();
            // Waits at most 30 seconds; on a timeout Assert.Same fails instead of the test
            // hanging.
            Assert.Same(outcome.Task, await Task.WhenAny(outcome.Task, Task.Delay(TimeSpan.FromSeconds(30))));
            // Returns the result, or rethrows a failure as an exception carrying the server's
            // error message.
            return await outcome.Task;
        }
    }
}
