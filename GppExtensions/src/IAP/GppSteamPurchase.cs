/*
 * Runs a Steam-backed PC purchase flow. GetProducts fetches store mappers from the platform API
 * and keeps only products that have a Steam provider and a currency. It caches them in
 * productList, which Purchase later searches, so GetProducts must succeed before Purchase is
 * called. Purchase chains four async steps: creating a reservation, starting the Steam purchase,
 * waiting for a Steamworks microtransaction authorization callback, and verifying the order
 * server-side. It sends purchase telemetry and may show surveys along the way, and the shared
 * isInPurchase flag rejects overlapping purchases. Displayed prices come from minor-unit price
 * strings and .NET culture data, with a one-entry currency symbol cache.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gpp.CommonUI;
using Gpp.Constants;
using Gpp.Core;
using Gpp.Extension;
using Gpp.Extensions.IAP.Models;
using Gpp.IAP;
using Gpp.Log;
using Gpp.Models;
using Gpp.Surveys;
using Steamworks;

namespace Gpp.Extensions.IAP
{
    public class GppSteamPurchase : IGppPCPurchase
    {
        /// <summary>
        /// Set just before the reservation request. It is cleared when the reservation fails, when
        /// the Steam purchase start fails, and at the end of the authorization callback.
        /// </summary>
        private bool isInPurchase;
        /// <summary>
        /// Keeps the Steamworks registration alive until the authorization response arrives, when
        /// it is disposed.
        /// </summary>
        private Callback<MicroTxnAuthorizationResponse_t> microTxnResponseCallback;
        /// <summary>
        /// One-entry cache: a symbol is reused only when it is non-empty and currencySymbolCurrency
        /// matches the requested ISO code.
        /// </summary>
        private string currencySymbol = string.Empty;
        private string currencySymbolCurrency;
        private string steamUserId;
        /// <summary>
        /// Replaced on each successful GetProducts call; Purchase requires the requested item id to
        /// be present here.
        /// </summary>
        private List<MapperIapProduct> productList = new List<MapperIapProduct>();

        /// <summary>
        /// Set the Steam user ID.
        /// </summary>
        public void SetSteamUserId(string steamUserId)
        {
            this.steamUserId = steamUserId;
        }

        /// <summary>
        /// Get the list of products.
        /// </summary>
        public void GetProducts(ResultCallback<List<IapProduct>> callback)
        {
            // The uppercased store string for StoreType.Steam is used both as the mapper query key
            // and as the provider filter below.
            GppSDK.GetPlatformApi().GetStoreMappers(GppExtension.ConvertUpperStoreString(GetStoreType()),
                (result) =>
                {
                    if (result.IsError)
                    {
                        callback.TryError(result.Error);
                        return;
                    }

                    // A product is kept only if one of its provider keys, uppercased, equals the
                    // store string and its currency is non-empty. Products without a currency
                    // therefore never reach the caller or Purchase. On error, the previous list
                    // stays unchanged.
                    this.productList = result.Value.data
                        .Where(product => product.providers.Any(provider =>
                            provider.Key.ToUpper() == GppExtension.ConvertUpperStoreString(GetStoreType())))
                        .Where(product => !string.IsNullOrEmpty(product.currency))
                        .ToList();

                    // gppProductId fills three constructor positions. The display price and symbol
                    // go through CreatePriceString and GetCurrencySymbol, so consecutive products
                    // with the same currency hit the symbol cache.
                    var iapProducts = this.productList
                        .Select(product => new IapProduct(product.gppProductName, product.gppProductId,
                            product.gppProductId, product.price, "",
                            product.currency, product.gppProductId,
                            CreatePriceString(product.currency, product.price),
                            GetCurrencySymbol(product.currency))
                        {
                            Sku = product.sku,
                            GppProductId = product.gppProductId
                        }).ToList();

                    callback.TryOk(iapProducts);
                });
        }

        /// <summary>
        /// Get the store type.
        /// </summary>
        public StoreType GetStoreType()
        {
            return StoreType.Steam;
        }

        /// <summary>
        /// Function of executing a purchase.
        /// </summary>
        public void Purchase(string itemId, ResultCallback<IapPurchase> callback)
        {
            // A call made while a purchase is in flight returns without ever invoking its
            // callback.
            if (this.isInPurchase)
            {
                return;
            }

            // First throws when no cached product matches, for example if GetProducts never ran.
            // The throw happens before the flag is set, so later purchases are not blocked.
            var iapProduct = this.productList.First(x => x.gppProductId == itemId);

            this.isInPurchase = true;

            // storeUserId is whatever SetSteamUserId last stored, and null if it was never called.
            var reservation = new Reservation()
            {
                store = GppExtension.ConvertUpperStoreString(GetStoreType()),
                price = iapProduct.price,
                currency = iapProduct.currency,
                storeCountry = GppSDK.GetSession().CountryCode,
                checkCount = 1,
                storeUserId = this.steamUserId,
            };

            GppSDK.GetPlatformApi().CreateReservation(reservation, (reservationResult) =>
            {
                if (reservationResult.IsError)
                {
                    this.isInPurchase = false;
                    callback.TryError(reservationResult.Error);
                    return;
                }

                // The reservation uid ties the Steam purchase to the reservation and is reported
                // in telemetry as reservation_id.
                GppSDK.GetPlatformApi().StartSteamPurchase(reservationResult.Value.uid, iapProduct.gppProductName,
                    this.steamUserId, iapProduct,
                    result =>
                    {
                        var tryStatus = result.IsError
                            ? IapPurchaseTryStatus.Failure
                            : IapPurchaseTryStatus.Success;
                        var purchaseType = IapPurchaseTryPurchaseType.Restore;
                        // Only a configured stage equal to "live", case-insensitively, reports
                        // purchase_type "purchase"; every other stage reports "restore".
                        if (GppSDK.GetOptions().Configuration.Stage.ToLower() == "live")
                        {
                            purchaseType = IapPurchaseTryPurchaseType.Purchase;
                        }
                        // One payload per purchase is shared by every telemetry send below; the
                        // branches overwrite store_error_code before sending. result_code is "1"
                        // on success and "0" on error.
                        var payload = new Dictionary<string, object>
                        {
                            { "market", GetStoreType().ToString() },
                            { "item_id", itemId },
                            { "item_amount", 1 },
                            { "local_price", reservation.price },
                            { "currency", iapProduct.currency },
                            { "result_code", result.IsError ? "0" : "1" },
                            { "transaction_id", string.Empty },
                            { "reservation_id", reservationResult.Value.uid },
                            { "store_error_code", 0 },
                            { "purchase_type", purchaseType.ToString().ToLower() },
                            { "status", tryStatus.ToString() }
                        };
                        if (result.IsError)
                        {
                            if (result.Error.Code == ErrorCode.IapPaymentErrorCode ||
                                result.Error.Code == ErrorCode.IapSteamOverlayAgreementErrorCode)
                            {
                                // For these two error codes, the error message is expected to
                                // carry the store's numeric error code.
                                payload["store_error_code"] = int.Parse(result.Error.Message);
                            }
                            this.isInPurchase = false;
                            GppSDK.SendGppTelemetry("client_purchase_try", payload);
                            callback.TryError(result.Error);
                            return;
                        }

                        // Registered only after the Steam purchase started without error.
                        // Steamworks later delivers the authorization outcome here, where
                        // m_bAuthorized equal to 1 means the user approved.
                        this.microTxnResponseCallback =
                            Callback<MicroTxnAuthorizationResponse_t>.Create(txnCallback =>
                            {
                                if (txnCallback.m_bAuthorized == 1)
                                {
                                    var iapOrder = new SteamIapOrder()
                                    {
                                        productId = iapProduct.gppProductId,
                                        transactionId = txnCallback.m_ulOrderID.ToString(),
                                        priceInfoSignature = iapProduct.priceInfoSignature
                                    };
                                    // Sent before verification, so the telemetry records a
                                    // successful try with store_error_code 0 even if verification
                                    // later fails.
                                    GppSDK.SendGppTelemetry("client_purchase_try", payload);
                                    // Verification sends the Steam order id plus the cached
                                    // priceInfoSignature. A verification error goes straight to
                                    // the callback with no extra telemetry.
                                    GppSDK.GetPlatformApi()
                                        .VerifySteamIAPOrder(iapOrder, verifyResult =>
                                        {
                                            if (verifyResult.IsError)
                                            {
                                                callback.TryError(verifyResult.Error);
                                                return;
                                            }

                                            // Surveys are triggered before the caller receives the
                                            // purchase result.
                                            CheckPurchaseSurvey(verifyResult.Value.firstIAPPurchasedByNamespace, verifyResult.Value.grantedSkuId);

                                            var iapPurchase = new IapPurchase()
                                            {
                                                ProductId = iapProduct.gppProductId,
                                                EntitlementId = verifyResult.Value.entitlementId,
                                                TransactionId = verifyResult.Value.transactionId
                                            };
                                            callback.TryOk(iapPurchase);
                                        });
                                }
                                else
                                {
                                    // Any response that is not authorized is reported as store
                                    // error -1 and surfaced as a user cancellation.
                                    payload["store_error_code"] = -1;
                                    GppSDK.SendGppTelemetry("client_purchase_try", payload);
                                    callback.TryError(ErrorCode.IapUserCancelErrorCode);
                                }

                                // Runs right after the verification request is issued, not after
                                // it completes. Disposing unregisters the callback so later
                                // authorization responses do not reach this purchase.
                                this.isInPurchase = false;
                                this.microTxnResponseCallback.Dispose();
                            });
                    });
            });
        }

        /// <summary>
        /// Can show up to two surveys in sequence. First comes the first-purchase survey, when the
        /// server flags this as the namespace's first purchase. Then comes one purchase survey,
        /// where a survey keyed "all" takes precedence over one keyed by the granted SKU.
        /// </summary>
        private void CheckPurchaseSurvey(bool firstIAPPurchasedByNamespace, string grantedSkuId)
        {
            //1. If firstIAPPurchasedByNamespace is true, popup first purchase survey
            if (firstIAPPurchasedByNamespace)
            {
                var firstPurchaseSurvey = GppSurveyDataManager.GetFirstPurchaseSurvey();
                if (firstPurchaseSurvey != null)
                {
                    ShowSurveyUi(firstPurchaseSurvey);
                }
            }

            //2. get PurchaseSurvey with skuID="all" first,  if not exist then get by skuID
            var purchaseSurvey =
                GppSurveyDataManager.GetPurchaseSurveyBySkuId("all") ??
                GppSurveyDataManager.GetPurchaseSurveyBySkuId(grantedSkuId);
            if (purchaseSurvey != null)
            {
                ShowSurveyUi(purchaseSurvey);
            }
        }

        /// <summary>
        /// Uses the messages for the session's language, falling back to the survey's default
        /// language. If neither exists, it only logs and nothing is shown.
        /// </summary>
        private void ShowSurveyUi(PopupSurvey survey)
        {
            if (survey.Messages.TryGetValue(GppSDK.GetSession().LanguageCode, out var lang))
            {
                GppUI.ShowSurvey(lang.Title, lang.Description,
                    GppSurveyDataManager.GetToastPosition(survey), (float)survey.PopupCondition.Duration);
                return;
            }

            if (survey.Messages.TryGetValue(survey.DefaultLanguage, out var defaultLang))
            {
                GppUI.ShowSurvey(defaultLang.Title, defaultLang.Description,
                    GppSurveyDataManager.GetToastPosition(survey), (float)survey.PopupCondition.Duration);
                return;
            }

            GppLog.Log("There are no language sets matching the survey.");
        }

        /// <summary>
        /// Get the currency symbol.
        /// </summary>
        private string GetCurrencySymbol(string currency)
        {
            // Cache hit: same currency as the previous lookup and a non-empty symbol.
            if (!string.IsNullOrEmpty(this.currencySymbol) && this.currencySymbolCurrency == currency)
            {
                return this.currencySymbol;
            }

            // Scans all specific cultures and builds a RegionInfo from each name; names RegionInfo
            // rejects become null and are skipped. The first region whose ISO currency code equals
            // the argument supplies the symbol. If none matches, the result is null, and the next
            // call misses the cache because of the IsNullOrEmpty check.
            this.currencySymbol = CultureInfo.GetCultures(CultureTypes.AllCultures)
                .Where(culture => !culture.IsNeutralCulture)
                .Select(culture =>
                {
                    try
                    {
                        return new RegionInfo(culture.Name);
                    }
                    catch
                    {
                        return null;
                    }
                })
                .Where(ri => ri != null && ri.ISOCurrencySymbol == currency)
                .Select(ri => ri.CurrencySymbol)
                .FirstOrDefault();
            // Recorded even when no symbol was found.
            this.currencySymbolCurrency = currency;

            return this.currencySymbol;
        }

        /// <summary>
        /// Create a price string.
        /// </summary>
        private string CreatePriceString(string currency, string price)
        {
            // The price is a string of minor units, padded to at least two digits so a decimal
            // point can go before the last two. Example: "5" becomes "05", then ".05", then
            // "0.05"; "1299" becomes "12.99".
            while (price.Length < 2)
            {
                price = "0" + price;
            }

            var tempPrice = price.Insert(price.Length - 2, ".");
            // A leading dot occurs only when the padded price is exactly two characters long.
            if (tempPrice[0] == '.')
            {
                tempPrice = "0" + tempPrice;
            }

            // The symbol comes first, followed by a space. A null symbol interpolates as empty,
            // giving for example " 12.99".
            return $"{this.GetCurrencySymbol(currency)} {tempPrice}";
        }
    }
}
