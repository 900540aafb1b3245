// Stand-in for the game SDK core's requests and replies of its platform server.
using System.Collections.Generic;

namespace Gpp.Models
{
    public class MapperIapProduct
    {
        public string gppProductId;
        public string gppProductName;
        public string sku;
        /// <summary>
        /// In minor units, such as "1999" for 19.99.
        /// </summary>
        public string price;
        public string currency;
        public string priceInfoSignature;
        /// <summary>
        /// The store's product id, by store name.
        /// </summary>
        public Dictionary<string, string> providers = new Dictionary<string, string>();
    }

    public class StoreMappersResult
    {
        public List<MapperIapProduct> data;
    }

    public class Reservation
    {
        public string store;
        public string price;
        public string currency;
        public string storeCountry;
        public int checkCount;
        public string storeUserId;
    }

    public class ReservationResult
    {
        public string uid;
    }

    public class SteamIapOrder
    {
        public string productId;
        public string transactionId;
        public string priceInfoSignature;
    }

    public class SteamIapOrderResult
    {
        public string entitlementId;
        public string transactionId;
        public string grantedSkuId;
        public bool firstIAPPurchasedByNamespace;
    }
}
