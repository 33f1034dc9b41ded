using System.Collections.Generic;

namespace Pribedex.PrintableCal.Data.Licensing
{
    /// <summary>The store's prices of the products for one region.</summary>
    public class PricesResponse
    {
        public bool Success { get; set; }
        public PriceList Response { get; set; }

        public class PriceList
        {
            public List<ProductPrice> Products { get; set; }
        }

        public class ProductPrice
        {
            public long ProductId { get; set; }
            /// <summary>The ISO 4217 code, e.g. "USD".</summary>
            public string Currency { get; set; }
            public Amount Price { get; set; }
        }

        public class Amount
        {
            /// <summary>The price for one person, before tax.</summary>
            public decimal Net { get; set; }
        }
    }
}
