// Stand-in for the game SDK's platform server: the catalogue is data that the host sets, and
// reservations, Steam orders and grants are kept in memory. It answers at once.
using System;
using System.Collections.Generic;
using Gpp.Models;
using Steamworks;

namespace Gpp.Core
{
    public class PlatformApi
    {
        /// <summary>
        /// The catalogue, by store name in upper case.
        /// </summary>
        public readonly Dictionary<string, List<MapperIapProduct>> StoreMappers = new Dictionary<string, List<MapperIapProduct>>();
        private readonly Dictionary<string, Reservation> reservations = new Dictionary<string, Reservation>();
        private readonly Dictionary<string, (Reservation reservation, MapperIapProduct product)> orders =
            new Dictionary<string, (Reservation, MapperIapProduct)>();
        private readonly HashSet<string> grantedStoreUsers = new HashSet<string>();
        private ulong lastOrderId;

        public void GetStoreMappers(string store, ResultCallback<StoreMappersResult> callback)
        {
            if (!StoreMappers.TryGetValue(store, out var products))
            {
                callback.TryError(ErrorCode.NotFound, $"No products for store {store}");
                return;
            }
            callback.TryOk(new StoreMappersResult { data = products });
        }

        public void CreateReservation(Reservation reservation, ResultCallback<ReservationResult> callback)
        {
            if (string.IsNullOrEmpty(reservation.storeUserId))
            {
                callback.TryError(ErrorCode.InvalidRequest, "A reservation needs a store user.");
                return;
            }
            var uid = Guid.NewGuid().ToString("N");
            reservations[uid] = reservation;
            callback.TryOk(new ReservationResult { uid = uid });
        }

        /// <summary>
        /// Starts an order in the Steam overlay and answers its order id.
        /// </summary>
        public void StartSteamPurchase(string reservationUid, string productName, string steamUserId,
            MapperIapProduct product, ResultCallback<string> callback)
        {
            if (!reservations.Remove(reservationUid, out var reservation))
            {
                callback.TryError(ErrorCode.NotFound, $"Unknown reservation {reservationUid}");
                return;
            }
            var orderId = ++lastOrderId;
            var steamResult = SteamClientStandIn.StartMicroTxn(ulong.Parse(steamUserId), orderId);
            if (steamResult != EResult.k_EResultOK)
            {
                callback.TryError(ErrorCode.IapPaymentErrorCode, ((int)steamResult).ToString());
                return;
            }
            orders[orderId.ToString()] = (reservation, product);
            callback.TryOk(orderId.ToString());
        }

        public void VerifySteamIAPOrder(SteamIapOrder order, ResultCallback<SteamIapOrderResult> callback)
        {
            if (!orders.TryGetValue(order.transactionId, out var started) ||
                started.product.gppProductId != order.productId ||
                started.product.priceInfoSignature != order.priceInfoSignature)
            {
                callback.TryError(ErrorCode.InvalidRequest, $"Order {order.transactionId} can't be granted.");
                return;
            }
            orders.Remove(order.transactionId);
            callback.TryOk(new SteamIapOrderResult
            {
                entitlementId = Guid.NewGuid().ToString("N"),
                transactionId = order.transactionId,
                grantedSkuId = started.product.sku,
                firstIAPPurchasedByNamespace = grantedStoreUsers.Add(started.reservation.storeUserId)
            });
        }
    }
}
