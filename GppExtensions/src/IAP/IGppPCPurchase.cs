using System.Collections.Generic;
using Gpp.Constants;
using Gpp.Core;
using Gpp.Extensions.IAP.Models;

namespace Gpp.IAP
{
    /// <summary>
    /// A PC store's products and purchase.
    /// </summary>
    public interface IGppPCPurchase
    {
        StoreType GetStoreType();
        void GetProducts(ResultCallback<List<IapProduct>> callback);
        void Purchase(string itemId, ResultCallback<IapPurchase> callback);
    }
}
