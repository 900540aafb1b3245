/*
 * Tests drive GppSteam and GppSteamPurchase against SteamClientStandIn, whose static flags set
 * what the Steam client reports and whose queued events arrive only when SteamAPI.RunCallbacks
 * runs. The constructor sets that state, the GppSDK session and options, and the STEAM store
 * mappers. Dispose resets all of it, so each test starts from the same shared statics. Start inits
 * the SDK and loads the product list that purchases depend on. Purchase pumps callbacks once so
 * the overlay's answer can reach the callback. Results are read back through captured callbacks
 * and through text written to the redirected console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gpp.Core;
using Gpp.Extensions.IAP;
using Gpp.Extensions.IAP.Models;
using Gpp.Extensions.Steam;
using Gpp.Models;
using Gpp.Surveys;
using Steamworks;
using UnityEngine;
using Xunit;

public class GppSteamTests : IDisposable
{
    private const ulong SteamId = 76561198000000001;
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    /// <summary>
    /// Start adds the SteamManager component to this object, as the first test asserts, and Dispose
    /// destroys it so no component outlives the test.
    /// </summary>
    private readonly GameObject scene = new GameObject("SteamManager");

    public GppSteamTests()
    {
        Console.SetOut(log);
        // Every test starts with a running, logged-on client; tests clear LoggedOn afterwards to
        // get the ticket, online and purchase failures.
        SteamClientStandIn.Running = SteamClientStandIn.LoggedOn = true;
        SteamClientStandIn.SteamId = SteamId;
        SteamClientStandIn.AppId = 480;
        GppSDK.Session = new GppSession { CountryCode = "US", LanguageCode = "en" };
        GppSDK.Options = new GppOptions { Configuration = { Stage = "dev" } };
        GppSDK.PlatformApi = new PlatformApi();
        // GetProducts returns only gems and coins from these four mappers: no_currency has an
        // empty currency and elsewhere's provider key is "other". Coins passes under a "STEAM" key
        // while gems uses "steam", so both spellings match.
        GppSDK.PlatformApi.StoreMappers["STEAM"] = new List<MapperIapProduct>
        {
            Product("gems", "1999", "USD", "steam"),
            Product("coins", "5", "USD", "STEAM"),
            Product("no_currency", "100", "", "steam"),
            Product("elsewhere", "100", "USD", "other"),
        };
    }

    public void Dispose()
    {
        // Destroying the scene object removes its components and sends each one OnDestroy; the
        // survey statics below are reset too because every test shares them.
        UnityEngine.Object.Destroy(scene);
        SteamClientStandIn.Reset();
        GppSurveyDataManager.FirstPurchaseSurvey = null;
        GppSurveyDataManager.PurchaseSurveys.Clear();
        Console.SetOut(console);
    }

    /// <summary>
    /// Each mapper gets a sku and a signature built from its id, plus one provider entry from store
    /// to id. Price is a string in minor units, so "1999" USD later reads "$ 19.99".
    /// </summary>
    private static MapperIapProduct Product(string id, string price, string currency, string store) =>
        new MapperIapProduct
        {
            gppProductId = id, gppProductName = id + " name", sku = "sku." + id, price = price, currency = currency,
            priceInfoSignature = "signature." + id, providers = { [store] = id }
        };

    /// <summary>
    /// Builds a survey with a message in one language only. The purchase test shows such a survey
    /// appears when it has a message in the session language or in its DefaultLanguage, and is
    /// skipped otherwise.
    /// </summary>
    private static PopupSurvey Survey(string title, string defaultLanguage, string language)
    {
        var survey = new PopupSurvey { DefaultLanguage = defaultLanguage, ToastPosition = "top" };
        survey.Messages[language] = new SurveyMessage { Title = title, Description = "?" };
        return survey;
    }

    /// <summary>
    /// Fails the test with the error's code and message when the result is an error; otherwise it
    /// unwraps the value so calls can be chained.
    /// </summary>
    private static T Ok<T>(Result<T> result)
    {
        Assert.False(result.IsError, result.Error?.Code + " " + result.Error?.Message);
        return result.Value;
    }

    /// <summary>
    /// Init has to come before GetProducts, and Purchase of a product that GetProducts left out
    /// throws, so purchases need this loaded list.
    /// </summary>
    private static GppSteam Start()
    {
        var steam = new GppSteam();
        steam.Init();
        steam.GetProducts(result => Ok(result));
        return steam;
    }

    /// <summary>
    /// The answer stays null when the callback was not invoked during the single RunCallbacks pass,
    /// which the one-purchase-at-a-time test relies on.
    /// </summary>
    private static Result<IapPurchase> Purchase(GppSteam steam, string itemId)
    {
        Result<IapPurchase> answer = null;
        steam.Purchase(itemId, result => answer = result);
        // The overlay's approval or refusal is queued, so without this pass no purchase answer
        // arrives.
        SteamAPI.RunCallbacks();
        return answer;
    }

    [Fact]
    public void Startup_AddsSteamManagerToTheSceneObject_OrLogsWhenThereIsNone()
    {
        Start();
        Assert.NotNull(scene.GetComponent<SteamManager>());
        Assert.True(SteamManager.Initialized);

        // After the scene is destroyed and only Running is restored after Reset, a new GppSteam
        // logs the missing manager. Its ticket request then fails at once, without a RunCallbacks
        // pass.
        UnityEngine.Object.Destroy(scene);
        SteamClientStandIn.Reset();
        SteamClientStandIn.Running = true;
        var steam = new GppSteam();
        Assert.Contains("SteamManager is null.", log.ToString());
        Result<string> ticket = null;
        steam.GetAuthSessionTicket(result => ticket = result);
        Assert.Equal(ErrorCode.ISteamClientNotInitializedError, ticket.Error.Code);
        Assert.False(steam.IsOnline());
    }

    [Fact]
    public void AuthSessionTicket_IsTheClientsTicketInHex_ThenCached()
    {
        var steam = Start();
        Assert.Null(steam.GetLatestAuthSessionTicket());
        Result<string> first = null, second = null;
        // The ticket request answers only after RunCallbacks delivers the client's response, so
        // first is still null here.
        steam.GetAuthSessionTicket(result => first = result);
        Assert.Null(first);
        SteamAPI.RunCallbacks();

        // The expected ticket is the Steam id (8 bytes), app id 480 (4 bytes) and 1 (4 bytes) in
        // BitConverter order: 16 bytes, giving 32 lowercase hex characters.
        var ticket = BitConverter.GetBytes(SteamId).Concat(BitConverter.GetBytes(480u)).Concat(BitConverter.GetBytes(1u));
        var expected = Convert.ToHexStringLower(ticket.ToArray());
        Assert.Equal(expected, Ok(first));
        // The second request is answered synchronously from the cached ticket, without another
        // RunCallbacks pass.
        steam.GetAuthSessionTicket(result => second = result);
        Assert.Equal(expected, Ok(second));
        Assert.Equal(expected, steam.GetLatestAuthSessionTicket());
    }

    [Fact]
    public void AuthSessionTicket_FailedResponse_GivesErrorGetFailedToken()
    {
        // With the client logged off, the ticket response fails, is mapped to ErrorGetFailedToken,
        // and nothing is cached.
        SteamClientStandIn.LoggedOn = false;
        var steam = Start();
        Result<string> answer = null;
        steam.GetAuthSessionTicket(result => answer = result);
        SteamAPI.RunCallbacks();
        Assert.Equal(ErrorCode.ErrorGetFailedToken, answer.Error.Code);
        Assert.Null(steam.GetLatestAuthSessionTicket());
    }

    [Fact]
    public void PlayerState_AndAppId()
    {
        SteamClientStandIn.OnSteamDeck = true;
        var steam = Start();
        Assert.True(steam.IsOnline());
        Assert.Equal("76561198000000001", steam.GetSteamUserId());
        Assert.True(steam.IsSteamDeck());
        Assert.Equal("480", steam.GetAppId());
        // IsOnline reads the client state on each call, so clearing LoggedOn after Start turns it
        // false.
        SteamClientStandIn.LoggedOn = false;
        Assert.False(steam.IsOnline());
    }

    [Fact]
    public void DlcList_IsTheAppIdsInDecimal_EmptyWhenNone_AndAnErrorWhenSteamFails()
    {
        var steam = Start();
        List<string> ids = null;
        steam.GetUserDLCAppIdList(result => ids = Ok(result));
        Assert.Empty(ids);

        // App id 4000000000 exceeds the int range and still prints as its unsigned decimal. The
        // unavailable Expansion is listed as well.
        SteamClientStandIn.Dlcs.Add((1001, true, "Soundtrack"));
        SteamClientStandIn.Dlcs.Add((4000000000, false, "Expansion"));
        steam.GetUserDLCAppIdList(result => ids = Ok(result));
        Assert.Equal(new[] { "1001", "4000000000" }, ids);

        // After Reset the client query fails, and the error reaches the callback without a
        // RunCallbacks pass.
        SteamClientStandIn.Reset();
        Result<List<string>> failed = null;
        steam.GetUserDLCAppIdList(result => failed = result);
        Assert.Equal(ErrorCode.ErrorGetSteamDlcList, failed.Error.Code);
    }

    [Fact]
    public void Controllers_AreLogged_AndTheirChangesReachTheHandlers()
    {
        // GetSteamInput logs the controller present at startup with its count, its type name and
        // its handle.
        SteamClientStandIn.Controllers.Add((11, ESteamInputType.k_ESteamInputType_PS5Controller));
        var steam = Start();
        steam.GetSteamInput();
        Assert.Contains("controllers :: 1 16", log.ToString());
        Assert.Contains("dualsense", log.ToString());
        Assert.Contains("controllerHandle :: 11", log.ToString());

        // Connect, disconnect and configuration events are queued and reach the handlers only on
        // RunCallbacks. The configuration line carries the app id, the handle and the Steam id,
        // and handle 12 is logged afterwards.
        SteamClientStandIn.ConnectController(12, ESteamInputType.k_ESteamInputType_XBoxOneController);
        SteamClientStandIn.DisconnectController(11);
        SteamClientStandIn.LoadConfiguration(12, 1, 0);
        SteamAPI.RunCallbacks();
        Assert.Contains("[2801 - SteamInputDeviceConnected] - 12", log.ToString());
        Assert.Contains("[2802 - SteamInputDeviceDisconnected] - 11", log.ToString());
        Assert.Contains("[2803 - SteamInputConfigurationLoaded] - 480 -- 12 -- 76561198000000001", log.ToString());
        Assert.Contains("controllerHandle :: 12", log.ToString());
    }

    [Fact]
    public void Products_AreTheSteamProductsWithACurrency_WithTheirPriceStrings()
    {
        var steam = Start();
        List<IapProduct> products = null;
        steam.GetProducts(result => products = Ok(result));
        // The products keep the mapper order, and the two filtered mappers are absent.
        Assert.Equal(new[] { "gems", "coins" }, products.Select(product => product.GppProductId));
        Assert.Equal(new[] { "$ 19.99", "$ 0.05" }, products.Select(product => product.PriceString));
        Assert.Equal("$", products[0].CurrencySymbol);
        Assert.Equal("sku.gems", products[0].Sku);

        // With no STEAM mapper left, the product query reports NotFound.
        GppSDK.PlatformApi.StoreMappers.Clear();
        Result<List<IapProduct>> failed = null;
        steam.GetProducts(result => failed = result);
        Assert.Equal(ErrorCode.NotFound, failed.Error.Code);
    }

    [Fact]
    public void Purchase_Unpaid_IsCancelled()
    {
        // The overlay refuses unless OverlayApproves is set, so the purchase ends as a user
        // cancel. It is logged as a try, then store error -1 with purchase type restore.
        var answer = Purchase(Start(), "gems");
        Assert.Equal(ErrorCode.IapUserCancelErrorCode, answer.Error.Code);
        Assert.Contains("client_purchase_try", log.ToString());
        Assert.Contains("store_error_code=-1, purchase_type=restore", log.ToString());
    }

    [Fact]
    public void Purchase_Approved_IsVerified_ShowsTheSurveys_AndAnswersThePurchase()
    {
        SteamClientStandIn.OverlayApproves = true;
        GppSDK.Options.Configuration.Stage = "Live";
        // The session language is en: the first-purchase survey has only ko, its default, the gems
        // survey has en, and the coins survey has only fr.
        GppSurveyDataManager.FirstPurchaseSurvey = Survey("First purchase", "ko", "ko");
        GppSurveyDataManager.PurchaseSurveys["sku.gems"] = Survey("Gems purchase", "ko", "en");
        GppSurveyDataManager.PurchaseSurveys["sku.coins"] = Survey("Coins purchase", "ko", "fr");
        var steam = Start();

        // The first approved purchase gets transaction id 1 and shows both the first-purchase
        // survey and the gems survey as top toasts.
        var purchase = Ok(Purchase(steam, "gems"));
        Assert.Equal("gems", purchase.ProductId);
        Assert.Equal("1", purchase.TransactionId);
        Assert.NotEmpty(purchase.EntitlementId);
        Assert.Contains("purchase_type=purchase", log.ToString());
        Assert.Contains("Survey toast (top, 0s): First purchase", log.ToString());
        Assert.Contains("Survey toast (top, 0s): Gems purchase", log.ToString());

        // After a second purchase the first-purchase text still appears once, and the coins survey
        // is not shown; its language mismatch is logged instead.
        Ok(Purchase(steam, "coins"));
        Assert.Equal(2, log.ToString().Split("First purchase").Length);
        Assert.DoesNotContain("Coins purchase", log.ToString());
        Assert.Contains("There are no language sets matching the survey.", log.ToString());
    }

    [Fact]
    public void Purchase_Errors_ReachTheCallback_AndOnlyOnePurchaseRunsAtATime()
    {
        var steam = Start();
        // elsewhere is not among the loaded Steam products, so Purchase throws instead of
        // answering through the callback.
        Assert.Throws<InvalidOperationException>(() => steam.Purchase("elsewhere", result => { }));
        SteamClientStandIn.LoggedOn = false;
        // While logged off, the purchase fails as a payment error, logged with store error 21.
        var failed = Purchase(steam, "gems");
        Assert.Equal(ErrorCode.IapPaymentErrorCode, failed.Error.Code);
        Assert.Contains("store_error_code=21", log.ToString());

        SteamClientStandIn.LoggedOn = true;
        Result<IapPurchase> first = null;
        // While coins is pending, the gems purchase never answers, and the single RunCallbacks
        // pass resolves coins as a cancel.
        steam.Purchase("coins", result => first = result);
        Assert.Null(Purchase(steam, "gems"));
        Assert.Equal(ErrorCode.IapUserCancelErrorCode, first.Error.Code);

        // A GppSteamPurchase used on its own still loads products, but its purchase is refused at
        // once as InvalidRequest.
        var storeWithoutUser = new GppSteamPurchase();
        storeWithoutUser.GetProducts(result => Ok(result));
        storeWithoutUser.Purchase("gems", result => failed = result);
        Assert.Equal(ErrorCode.InvalidRequest, failed.Error.Code);
    }
}
