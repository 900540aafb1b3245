// Plays the host's part: the scene's SteamManager object, the Steam client's state and the SDK
// core's session, options, catalogue and surveys. Then it creates the Steam extension, calls each
// of its jobs, dispatching Steam callbacks as the frame loop would, and prints each result.
using System;
using System.Collections.Generic;
using System.Linq;
using Gpp.Core;
using Gpp.Extensions.Steam;
using Gpp.Models;
using Gpp.Surveys;
using Steamworks;
using UnityEngine;

// Only a named object is created here; no component is added to it, so nothing on this line runs
// SteamAPI.Init.
new GameObject("SteamManager");
// The client state is set before steam.Init below, so any SteamAPI.Init that follows sees a
// running, logged-on client, because Init copies Running into Initialized.
SteamClientStandIn.Running = true;
SteamClientStandIn.LoggedOn = true;
SteamClientStandIn.SteamId = 76561198000000001;
SteamClientStandIn.AppId = 480;
// Each tuple is app id, available flag and name, in the form SteamApps.BGetDLCDataByIndex reads
// them; DLC 1002 is marked unavailable.
SteamClientStandIn.Dlcs.Add((1001, true, "Soundtrack"));
SteamClientStandIn.Dlcs.Add((1002, false, "Expansion"));
// Handle 11 exists from the start. Handle 12 arrives only further down, after GetSteamInput, so
// only its arrival reaches handlers as a queued event.
SteamClientStandIn.Controllers.Add((11, ESteamInputType.k_ESteamInputType_PS5Controller));
GppSDK.Session = new GppSession { CountryCode = "US", LanguageCode = "en" };
GppSDK.Options.Configuration.Stage = "dev";
// The key "STEAM" is what ConvertUpperStoreString gives for StoreType.Steam. The price "1999" is
// 19.99 in minor units, and providers maps the store name to Steam's product id "100".
GppSDK.PlatformApi.StoreMappers["STEAM"] = new List<MapperIapProduct>
{
    new MapperIapProduct
    {
        gppProductId = "gems_100", gppProductName = "100 Gems", sku = "sku.gems.100", price = "1999",
        currency = "USD", priceInfoSignature = "signature-gems-100", providers = { ["steam"] = "100" }
    },
};
var survey = new PopupSurvey { DefaultLanguage = "en", ToastPosition = "top" };
survey.Messages["en"] = new SurveyMessage { Title = "Thanks!", Description = "How was your purchase?" };
survey.PopupCondition.Duration = 5;
GppSurveyDataManager.PurchaseSurveys["all"] = survey;

// Prints either the error's code and message or the value passed through the given formatter, so
// each job's output takes one call.
string Show<T>(Result<T> result, Func<T, string> value) =>
    result.IsError ? $"error {result.Error.Code} {result.Error.Message}" : value(result.Value);

var steam = new GppSteam();
steam.Init();
steam.GetAuthSessionTicket(result => Console.WriteLine("Auth session ticket: " + Show(result, token => token)));
// The ticket response that SteamUser.GetAuthSessionTicket queued waits until this call hands it to
// the handlers registered at that moment.
SteamAPI.RunCallbacks();
Console.WriteLine($"Online: {steam.IsOnline()}, Steam user id: {steam.GetSteamUserId()}, Steam Deck: {steam.IsSteamDeck()}");
Console.WriteLine("App id: " + steam.GetAppId());
steam.GetUserDLCAppIdList(result => Console.WriteLine("DLC app ids: " + Show(result, ids => string.Join(", ", ids))));

steam.GetSteamInput();
// These three calls only change Controllers and queue events; RunCallbacks below dispatches them
// to whatever handlers exist then.
SteamClientStandIn.ConnectController(12, ESteamInputType.k_ESteamInputType_XBoxOneController);
// Controller 11 leaves Controllers at once, before its disconnect event is dispatched.
SteamClientStandIn.DisconnectController(11);
// Queues configuration revision 1.0 for handle 12. m_bUsesSteamInputAPI comes out true because
// handle 12 is still in Controllers when the event is built.
SteamClientStandIn.LoadConfiguration(12, 1, 0);
SteamAPI.RunCallbacks();

steam.GetProducts(result => Console.WriteLine("Products: " + Show(result, products => string.Join(", ",
    products.Select(product => $"{product.ProductName} ({product.GppProductId}, {product.Sku}) {product.PriceString}")))));
steam.Purchase("gems_100", result => Console.WriteLine("Purchase: " + Show(result,
    purchase => $"{purchase.ProductId}, entitlement {purchase.EntitlementId}, transaction {purchase.TransactionId}")));
// Dispatches any overlay response that a StartMicroTxn call queued; OverlayApproves stays false
// here, so such a response carries m_bAuthorized 0.
SteamAPI.RunCallbacks();
