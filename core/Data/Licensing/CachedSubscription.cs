namespace Pribedex.PrintableCal.Data.Licensing
{
    /// <summary>A subscription as last read from the licence server, kept with the settings until it expires.</summary>
    public class CachedSubscription
    {
        public long CacheExpirationTicks { get; set; }

        /// <summary>
        /// The subscription and CacheExpirationTicks, encrypted for the current user by
        /// Subscription.ToCache, so that neither can be changed in the settings file.
        /// </summary>
        public string SealedSubscription { get; set; }
    }
}
