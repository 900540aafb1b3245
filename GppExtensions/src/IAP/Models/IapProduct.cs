/*
 * Holds one store product for the PC purchase interfaces: nine strings fixed by the constructor,
 * plus Sku and GppProductId, which stay settable.
 */
namespace Gpp.Extensions.IAP.Models
{
    public class IapProduct
    {
        /// <summary>
        /// All nine parameters are strings in the same order as the properties below, so two
        /// swapped arguments still compile; pass them by name when the order is unclear.
        /// </summary>
        public IapProduct(string productName, string productId, string storeProductId, string price,
            string description, string currency, string itemId, string priceString, string currencySymbol)
        {
            ProductName = productName;
            ProductId = productId;
            StoreProductId = storeProductId;
            Price = price;
            Description = description;
            Currency = currency;
            ItemId = itemId;
            PriceString = priceString;
            CurrencySymbol = currencySymbol;
        }

        public string ProductName { get; }
        public string ProductId { get; }
        public string StoreProductId { get; }
        /// <summary>
        /// In minor units, such as "1999" for 19.99.
        /// </summary>
        public string Price { get; }
        public string Description { get; }
        public string Currency { get; }
        public string ItemId { get; }
        /// <summary>
        /// The currency symbol, a space and the price with two decimals, such as "$ 19.99".
        /// </summary>
        public string PriceString { get; }
        public string CurrencySymbol { get; }
        public string Sku { get; set; }
        public string GppProductId { get; set; }
    }
}
