/*
 * Wraps Steamworks for the Gpp layer: it makes sure a SteamManager component exists, fetches a
 * Steam auth session ticket, lists owned DLC, passes store calls to GppSteamPurchase and logs
 * controller types. The ticket arrives asynchronously through a Steam callback. It is turned into
 * a lowercase hex string and cached in the token field, so later requests get the same value. Init
 * must run before GetProducts or Purchase, because it creates the purchase helper and hands it the
 * current Steam user id. Init also registers the input-device callbacks; the configuration-loaded
 * callback runs the controller-type logging.
 */
using Gpp.Core;
using Gpp.Extensions.IAP;
using Gpp.Extensions.IAP.Models;
using Gpp.Log;
using Gpp.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Steamworks;
using UnityEngine;

namespace Gpp.Extensions.Steam
{
    internal class GppSteam : IGppSteam
    {
        //get auth session ticket
        private byte[] mTicket = null;
        /// <summary>
        /// Number of ticket bytes Steam actually wrote into mTicket, set by GetAuthSessionTicket
        /// and later used to trim the buffer.
        /// </summary>
        private uint mPcbTicket;
        /// <summary>
        /// Cached hex ticket; once it is set, GetAuthSessionTicket returns it without asking Steam
        /// again, and no code here clears it.
        /// </summary>
        private string token = null;
        /// <summary>
        /// Created in Init; GetProducts and Purchase rely on it being set.
        /// </summary>
        private GppSteamPurchase steamPurchase;
        /// <summary>
        /// Registration for the ticket response; it is disposed inside its own handler so each
        /// request is answered once.
        /// </summary>
        private Steamworks.Callback<GetAuthSessionTicketResponse_t> ticketCallback;

        /// <summary>
        /// These input callback registrations are kept in fields so they stay referenced after Init
        /// returns.
        /// </summary>
        protected Steamworks.Callback<SteamInputDeviceConnected_t> m_SteamInputDeviceConnected;
        protected Steamworks.Callback<SteamInputDeviceDisconnected_t> m_SteamInputDeviceDisconnected;
        protected Steamworks.Callback<SteamInputConfigurationLoaded_t> m_SteamInputConfigurationLoaded;
            
        public GppSteam()
        {
            // The constructor only adds the component to an existing GameObject named
            // SteamManager; it never creates that GameObject.
            if (!SteamManager.Initialized) // 유니티 스팀매니저 컴포넌트가 추가가 안되어 있을때, 컴포넌트를 추가 해준다.(강제로) 
            {
                var steamManagerObject = GameObject.Find("SteamManager");
                if (steamManagerObject == null)
                {
                    // With no such object the constructor logs and returns, so SteamManager stays
                    // uninitialized and later calls that check it report an error.
                    GppLog.LogException("SteamManager is null.");
                    return;
                }
                    
                if (steamManagerObject.GetComponent<SteamManager>() == null)
                    steamManagerObject.AddComponent<SteamManager>();
            }
        }

        public void Init()
        {
            // GetSteamUserId queries SteamUser directly, so this step needs Steam to be usable
            // when Init runs.
            steamPurchase = new GppSteamPurchase();
            steamPurchase.SetSteamUserId(GetSteamUserId());
            m_SteamInputDeviceConnected = Steamworks.Callback<SteamInputDeviceConnected_t>.Create(OnSteamInputDeviceConnected);
            m_SteamInputDeviceDisconnected = Steamworks.Callback<SteamInputDeviceDisconnected_t>.Create(OnSteamInputDeviceDisconnected);
            m_SteamInputConfigurationLoaded = Steamworks.Callback<SteamInputConfigurationLoaded_t>.Create(OnSteamInputConfigurationLoaded);
        }

        public void GetAuthSessionTicket(ResultCallback<string> callback)
        {
            if (!SteamManager.Initialized)
            {
                callback.TryError(ErrorCode.ISteamClientNotInitializedError);
                return;
            }
                
            // A cached token short-circuits the request, so the callback fires synchronously with
            // the earlier ticket.
            if (!string.IsNullOrEmpty(token))
            {
                callback.TryOk(token);
                return;
            }
            
            // 1024 bytes is the capacity passed to Steam; the real ticket length comes back in
            // mPcbTicket.
            mTicket = new byte[1024];
            var identity = new SteamNetworkingIdentity();

            // https://partner.steamgames.com/doc/api/ISteamUser#GetAuthSessionTicket
            HAuthTicket hAuthTicket = SteamUser.GetAuthSessionTicket(
                mTicket, 1024, out mPcbTicket, ref identity);

            // The handler runs later from Steam's callback dispatch, not inside this method, and
            // it answers the caller exactly once on every branch.
            ticketCallback = Steamworks.Callback<GetAuthSessionTicketResponse_t>.Create(authSessionTicketCallback =>
            {
                if (authSessionTicketCallback.m_eResult == EResult.k_EResultOK)
                {
                    // The handle returned synchronously above is only checked here, after Steam
                    // reports an OK result.
                    if (hAuthTicket == HAuthTicket.Invalid)
                    {
                        GppLog.Log("Failed to get SteamSessionTicket: " + hAuthTicket.ToString());
                        // Disposing unregisters the callback so a later ticket response does not
                        // fire this handler again.
                        ticketCallback.Dispose();
                        
                        callback.TryError(ErrorCode.ErrorGetSteamSessionTicket, hAuthTicket.ToString());
                        return;
                    }

                    // Trims the 1024-byte buffer to the written length so the unused zero bytes
                    // are not hex-encoded; for example 240 written bytes leave a 240-byte array.
                    Array.Resize(ref mTicket, (int)mPcbTicket);

                    StringBuilder ticketHex = new StringBuilder();
                    foreach (byte b in mTicket)
                    {
                        // Each byte becomes two lowercase hex digits, so 0x0A gives "0a" and a
                        // 240-byte ticket gives a 480-character string.
                        ticketHex.AppendFormat("{0:x2}", b);
                    }
    
                    //value 만 보내준다.
                    GppLog.Log($"Steam Auth Session Ticket received ({ticketHex.Length} chars)");
                    // The token is cached before the caller is notified, so a request made from
                    // inside the callback already sees it.
                    token = ticketHex.ToString();
                    ticketCallback.Dispose();
                    
                    callback.TryOk(ticketHex.ToString());
                }
                else
                {
                    ticketCallback.Dispose();
                    callback.TryError(ErrorCode.ErrorGetFailedToken);
                }
            });
        }

        public string GetLatestAuthSessionTicket()
        {
            return token;
        }

        public void GetSteamInput()
        {
            // Steam fills up to 16 handles and returns how many it wrote; only that count drives
            // the loop below.
            InputHandle_t[] controllers = new InputHandle_t[16];
            int totalController = SteamInput.GetConnectedControllers(controllers);
            Debug.Log($"controllers :: {totalController} {controllers.Length}");
            for (var i = 0; i < totalController; i++)
            {
                // Each type is looked up through the gamepad index i rather than through the
                // filled handle array.
                ESteamInputType inputType = SteamInput.GetInputTypeForHandle(SteamInput.GetControllerForGamepadIndex(i));
                Debug.Log($"inputType :: {inputType}");
                switch (inputType)
                {
                    case ESteamInputType.k_ESteamInputType_Unknown:
                        Debug.Log("unknown");
                        break;
                    case ESteamInputType.k_ESteamInputType_SteamController:
                        Debug.Log("steamdeck controller");
                        break;
                    case ESteamInputType.k_ESteamInputType_XBoxOneController:
                    case ESteamInputType.k_ESteamInputType_XBox360Controller:
                        Debug.Log("xbox");
                        break;
                    case ESteamInputType.k_ESteamInputType_PS5Controller:
                    case ESteamInputType.k_ESteamInputType_PS4Controller:
                    case ESteamInputType.k_ESteamInputType_PS3Controller:
                        Debug.Log("dualsense");
                        break;
                    case ESteamInputType.k_ESteamInputType_SwitchProController:
                    case ESteamInputType.k_ESteamInputType_SwitchJoyConPair:
                    case ESteamInputType.k_ESteamInputType_SwitchJoyConSingle:
                        Debug.Log("procon or joycon");
                        break;
                    case ESteamInputType.k_ESteamInputType_GenericGamepad:
                        Debug.Log("k_ESteamInputType_GenericGamepad");
                        break;
                }
            }

            // After the loop, gamepad index 0 is queried again on its own and its type is logged
            // with different labels.
            InputHandle_t controllerHandle = SteamInput.GetControllerForGamepadIndex(0);
            Debug.Log($"controllerHandle :: {controllerHandle}");

            ESteamInputType firstGamepadInputType = SteamInput.GetInputTypeForHandle(controllerHandle);
            Debug.Log($"inputType :: {firstGamepadInputType}");
            switch (firstGamepadInputType)
            {
                case ESteamInputType.k_ESteamInputType_Unknown:
                    Debug.Log("k_ESteamInputType_Unknown");
                    break;
                case ESteamInputType.k_ESteamInputType_SteamController:
                    Debug.Log("k_ESteamInputType_SteamController");
                    break;
                case ESteamInputType.k_ESteamInputType_XBoxOneController:
                case ESteamInputType.k_ESteamInputType_XBox360Controller:
                    Debug.Log("xbox");
                    break;
                case ESteamInputType.k_ESteamInputType_PS5Controller:
                case ESteamInputType.k_ESteamInputType_PS4Controller:
                case ESteamInputType.k_ESteamInputType_PS3Controller:
                    Debug.Log("ps");
                    break;
                case ESteamInputType.k_ESteamInputType_SwitchProController:
                case ESteamInputType.k_ESteamInputType_SwitchJoyConPair:
                case ESteamInputType.k_ESteamInputType_SwitchJoyConSingle:
                    Debug.Log("switch");
                    break;
                case ESteamInputType.k_ESteamInputType_GenericGamepad:
                    Debug.Log("k_ESteamInputType_GenericGamepad");
                    break;
            }
        }

        public bool IsOnline()
        {
            // Short-circuiting skips the SteamUser call when the Steam API is not initialized.
            return SteamManager.Initialized && SteamUser.BLoggedOn();
        }

        public string GetAppId()
        {
            // The app id comes from the active config file, not from the running Steam client.
            var config = GppConfigSO.GetActiveConfigFromFile();
            return config.Extensions.Steam.SteamAppId;
        }

        public string GetSteamUserId()
        {
            var id = SteamUser.GetSteamID();
            // The 64-bit Steam id is returned as a decimal string.
            return id.m_SteamID.ToString();
        }

        public bool IsSteamDeck()
        {
            return SteamUtils.IsSteamRunningOnSteamDeck();
        }

        #region DLC
        public void GetUserDLCAppIdList(ResultCallback<List<string>> callback)
        {
            try 
            {
                List<uint> dlcAppIds = new List<uint>();
                // With a DLC count of zero the loop is skipped and the callback gets an empty
                // list.
                int totalDlcCount = SteamApps.GetDLCCount();

                for (int i = 0; i < totalDlcCount; i++)
                {
                    // Only indices for which Steam returns true are added; the availability flag
                    // and the name, read into a 128-character buffer, are ignored.
                    if (SteamApps.BGetDLCDataByIndex(i, out var dlcAppId, out var available, out var pchName, 128))
                    {
                        dlcAppIds.Add(dlcAppId.m_AppId);
                    }
                }

                // The uint app ids are converted to decimal strings for the callback, for example
                // 12345 becomes "12345".
                callback.TryOk(dlcAppIds.Select(x => x.ToString()).ToList());
            }
            catch (Exception error)
            {
                // Any exception from the Steam calls is reported as ErrorGetSteamDlcList, carrying
                // the exception message.
                callback.TryError(new Error(ErrorCode.ErrorGetSteamDlcList, error.Message));
            }
        }
        #endregion

        #region Purchase
        public void GetProducts(ResultCallback<List<IapProduct>> callback)
        {
            // Delegates to the helper created in Init.
            steamPurchase.GetProducts(callback);
        }

        public void Purchase(string itemId, ResultCallback<IapPurchase> callback)
        {
            steamPurchase.Purchase(itemId, callback);
        }
        #endregion
        
        #region Input Callback private
        private void OnSteamInputDeviceConnected(SteamInputDeviceConnected_t pCallback) {
            // Logs the callback id and the handle of the newly connected input device.
            Debug.Log("[" + SteamInputDeviceConnected_t.k_iCallback + " - SteamInputDeviceConnected] - " + pCallback.m_ulConnectedDeviceHandle);
        }

        private void OnSteamInputDeviceDisconnected(SteamInputDeviceDisconnected_t pCallback) {
            Debug.Log("[" + SteamInputDeviceDisconnected_t.k_iCallback + " - SteamInputDeviceDisconnected] - " + pCallback.m_ulDisconnectedDeviceHandle);
        }

        private void OnSteamInputConfigurationLoaded(SteamInputConfigurationLoaded_t pCallback) {
            // Logs the app id, device handle, mapping creator, revision numbers and API-usage
            // flags of the loaded configuration.
            Debug.Log("[" + SteamInputConfigurationLoaded_t.k_iCallback + " - SteamInputConfigurationLoaded] - " + pCallback.m_unAppID + 
                                                                                                    " -- " + pCallback.m_ulDeviceHandle + 
                                                                                                    " -- " + pCallback.m_ulMappingCreator + 
                                                                                                    " -- " + pCallback.m_unMajorRevision + 
                                                                                                    " -- " + pCallback.m_unMinorRevision + 
                                                                                                    " -- " + pCallback.m_bUsesSteamInputAPI + 
                                                                                                    " -- " + pCallback.m_bUsesGamepadAPI);
                
            // A configuration load refreshes the logged controller types by running the full
            // controller scan.
            GetSteamInput();
        }
        #endregion
    }
}
