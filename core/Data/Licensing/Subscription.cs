using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Pribedex.PrintableCal.Common;

namespace Pribedex.PrintableCal.Data.Licensing
{
    /// <summary>A subscription as the licence server describes it.</summary>
    public class Subscription
    {
        /// <summary>How long a subscription read from the licence server is used without asking it again.</summary>
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromDays(7);

        /// <summary>Sets the cache's seal apart from other data encrypted for the user.</summary>
        private static readonly byte[] SealEntropy = Encoding.UTF8.GetBytes("PrintableCal cached subscription");

        /// <summary>Whether the licence server issued this subscription (through Licensing), rather than code making it.</summary>
        internal bool IsIssued;

        /// <summary>"trialing" during a trial.</summary>
        public string Status { get; set; }

        /// <summary>When the subscription ends (for a trial, when the trial ends); null while it runs on.</summary>
        public DateTime? Cancellation_Effectivity { get; set; }

        /// <summary>The licence key.</summary>
        public string Subscription_Code { get; set; }

        public long Subscription_Plan_ID { get; set; }
        public string Billing_URL { get; set; }
        public string Cancellation_URL { get; set; }
        public string Email_Address { get; set; }

        /// <summary>The number of people it licenses, each on up to three computers.</summary>
        public int License_Quantity { get; set; }

        /// <summary>
        /// This subscription sealed for the settings (encrypted for the current user), usable for
        /// CacheLifetime from now. Only an issued subscription is sealed; for any other the cache is
        /// empty (no expiration), which counts as no cache.
        /// </summary>
        public CachedSubscription ToCache()
        {
            if (!IsIssued) return new CachedSubscription();
            var seal = new Seal { ExpirationTicks = DateTime.Now.Add(CacheLifetime).Ticks, Subscription = this };
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(WebUtils.ToJson(seal)), SealEntropy, DataProtectionScope.CurrentUser);
            return new CachedSubscription { CacheExpirationTicks = seal.ExpirationTicks, SealedSubscription = Convert.ToBase64String(data) };
        }

        /// <summary>
        /// The subscription sealed in the cache; null when the seal was not made by ToCache for this
        /// user or does not match the cache's expiration.
        /// </summary>
        public static Subscription FromCache(CachedSubscription cached)
        {
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(cached.SealedSubscription), SealEntropy, DataProtectionScope.CurrentUser);
                var seal = WebUtils.FromJson<Seal>(Encoding.UTF8.GetString(data));
                if (seal.ExpirationTicks != cached.CacheExpirationTicks) return null;
                seal.Subscription.IsIssued = true;
                return seal.Subscription;
            }
            catch (Exception)
            {
                return null;
            }
        }

        [DataContract]
        private class Seal
        {
            [DataMember] public long ExpirationTicks { get; set; }
            [DataMember] public Subscription Subscription { get; set; }
        }
    }
}
