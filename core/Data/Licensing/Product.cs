using System;
using System.Globalization;
using System.Linq;

namespace Pribedex.PrintableCal.Data.Licensing
{
    /// <summary>A plan that can be bought, as the licence server lists it, with its price from the store.</summary>
    public class Product
    {
        private string _currency;
        private decimal? _price;

        public long Id { get; set; }
        public string Name { get; set; }

        /// <summary>The store's checkout page, with "{subscription_code}" and "{quantity}" to fill in.</summary>
        public string CheckoutUrl { get; set; }

        /// <summary>Sets the store's price for one person, in the currency with that ISO 4217 code.</summary>
        public void SetPrice(string currency, decimal net)
        {
            _currency = currency;
            _price = net;
        }

        public string GetLocalizedPrice(int users)
        {
            return GetLocalizedPrice(users, 0);
        }

        /// <summary>
        /// The price for that many people less the discount, written in the current culture with the
        /// currency's symbol, e.g. "$59.98"; null while the store has given no price.
        /// </summary>
        public string GetLocalizedPrice(int users, int discountPercent)
        {
            if (_price == null) return null;
            decimal amount = Math.Round(_price.Value * users * (100 - discountPercent) / 100m, 2, MidpointRounding.AwayFromZero);
            var format = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
            format.CurrencySymbol = CurrencySymbol(_currency);
            return amount.ToString("C", format);
        }

        /// <summary>The symbol that the current region, or else the first region using the currency, writes it with.</summary>
        private static string CurrencySymbol(string currency)
        {
            var regions = new[] { CultureInfo.CurrentCulture }.Concat(CultureInfo.GetCultures(CultureTypes.SpecificCultures))
                .Where(culture => !culture.IsNeutralCulture && culture.LCID != CultureInfo.InvariantCulture.LCID)
                .Select(culture => new RegionInfo(culture.Name));
            return regions.FirstOrDefault(region => region.ISOCurrencySymbol == currency)?.CurrencySymbol ?? currency;
        }
    }
}
