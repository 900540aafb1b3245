/*
 * Declares the Steam extension's jobs for the SDK core: jobs taking a ResultCallback answer
 * through it, while the others return their value directly.
 */
using System.Collections.Generic;
using Gpp.Core;
using Gpp.Extensions.IAP.Models;

namespace Gpp.Extensions.Steam
{
    /// <summary>
    /// The Steam extension that the SDK core calls.
    /// </summary>
    public interface IGppSteam
    {
        void Init();
        void GetAuthSessionTicket(ResultCallback<string> callback);
        string GetLatestAuthSessionTicket();
        void GetSteamInput();
        bool IsOnline();
        string GetAppId();
        string GetSteamUserId();
        bool IsSteamDeck();
        void GetUserDLCAppIdList(ResultCallback<List<string>> callback);
        void GetProducts(ResultCallback<List<IapProduct>> callback);
        void Purchase(string itemId, ResultCallback<IapPurchase> callback);
    }
}
