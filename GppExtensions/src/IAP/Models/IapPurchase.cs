/*
 * Holds a purchase's product, entitlement and transaction ids, with enums for a purchase try's
 * outcome and kind.
 */
namespace Gpp.Extensions.IAP.Models
{
    public class IapPurchase
    {
        public string ProductId { get; set; }
        public string EntitlementId { get; set; }
        public string TransactionId { get; set; }
    }

    public enum IapPurchaseTryStatus
    {
        Success,
        Failure,
    }

    public enum IapPurchaseTryPurchaseType
    {
        Purchase,
        Restore,
    }
}
