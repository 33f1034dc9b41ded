// Stand-in for the store (STORE_URL). It lists a price for each product, in US dollars whatever the
// region, and takes no payment: every checkout page and every plan change is answered as unpaid.
using System.Globalization;
using System.Linq;

namespace LicenseServer
{
    public sealed class LocalStore : LocalHttpServer
    {
        /// <summary>The plans sold: id, name and price for one person in US dollars.</summary>
        public static readonly (long Id, string Name, decimal Price)[] Plans =
        {
            (594768, "PrintableCal Basic (monthly)", 2.99m), (594769, "PrintableCal Basic (annual)", 29.99m),
            (544087, "PrintableCal Standard (monthly)", 4.99m), (548817, "PrintableCal Standard (annual)", 49.99m),
            (544088, "PrintableCal Premium (monthly)", 7.99m), (548818, "PrintableCal Premium (annual)", 79.99m),
            (544090, "PrintableCal Ultimate (monthly)", 9.99m), (548819, "PrintableCal Ultimate (annual)", 99.99m)
        };

        public const string Unpaid = "No payment has been made: the store takes none.";

        protected override (int Status, string Text) Answer(string method, string path, string query, string body)
        {
            if (method == "GET" && path == "/prices")
                return (200, "{\"Success\":true,\"Response\":{\"Products\":[" + string.Join(",", Plans.Select(plan =>
                    "{\"ProductId\":" + plan.Id + ",\"Currency\":\"USD\",\"Price\":{\"Net\":" + plan.Price.ToString(CultureInfo.InvariantCulture) + "}}")) + "]}}");
            if (method == "POST" && path == "/subscriptions/move")
                return (402, Unpaid);
            if (path.StartsWith("/checkout/"))
                return (402, Unpaid);
            return (404, "Not found");
        }
    }
}
