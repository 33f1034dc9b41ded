namespace Pribedex.PrintableCal.Data.Licensing
{
    /// <summary>A subscription as last read from the licence server, kept with the settings until it expires.</summary>
    public class CachedSubscription
    {
        public long CacheExpirationTicks { get; set; }
    }
}
