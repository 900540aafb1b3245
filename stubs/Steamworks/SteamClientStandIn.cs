// Stand-in for the Steam client and its overlay: the client's state is plain data that the host
// sets, and the Steamworks calls answer from it. Callbacks wait in a queue until
// SteamAPI.RunCallbacks hands them to the handlers registered for their type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamClientStandIn
    {
        public static bool Running;
        public static bool LoggedOn;
        public static ulong SteamId;
        public static uint AppId;
        public static bool OnSteamDeck;
        public static readonly List<(uint appId, bool available, string name)> Dlcs = new List<(uint, bool, string)>();
        public static readonly List<(ulong handle, ESteamInputType type)> Controllers = new List<(ulong, ESteamInputType)>();

        // The overlay is a billing stand-in: it answers unpaid unless a test's own call sets this.
        internal static bool OverlayApproves;
        internal static bool Initialized;
        internal static uint TicketCount;
        internal static readonly Queue<object> Pending = new Queue<object>();
        internal static readonly List<ICallback> Handlers = new List<ICallback>();

        internal static void ThrowIfNotInitialized()
        {
            if (!Initialized)
            {
                throw new InvalidOperationException("Steamworks is not initialized.");
            }
        }

        public static void ConnectController(ulong handle, ESteamInputType type)
        {
            Controllers.Add((handle, type));
            Pending.Enqueue(new SteamInputDeviceConnected_t { m_ulConnectedDeviceHandle = new InputHandle_t(handle) });
        }

        public static void DisconnectController(ulong handle)
        {
            Controllers.RemoveAll(controller => controller.handle == handle);
            Pending.Enqueue(new SteamInputDeviceDisconnected_t { m_ulDisconnectedDeviceHandle = new InputHandle_t(handle) });
        }

        public static void LoadConfiguration(ulong handle, uint majorRevision, uint minorRevision)
        {
            Pending.Enqueue(new SteamInputConfigurationLoaded_t
            {
                m_unAppID = new AppId_t(AppId),
                m_ulDeviceHandle = new InputHandle_t(handle),
                m_ulMappingCreator = new CSteamID(SteamId),
                m_unMajorRevision = majorRevision,
                m_unMinorRevision = minorRevision,
                m_bUsesSteamInputAPI = Controllers.Any(controller => controller.handle == handle),
                m_bUsesGamepadAPI = false
            });
        }

        /// <summary>
        /// The overlay asks the player to pay for an order that the platform server started.
        /// </summary>
        public static EResult StartMicroTxn(ulong steamId, ulong orderId)
        {
            if (!Initialized || !LoggedOn || steamId != SteamId)
            {
                return EResult.k_EResultNotLoggedOn;
            }
            Pending.Enqueue(new MicroTxnAuthorizationResponse_t
            {
                m_unAppID = AppId, m_ulOrderID = orderId, m_bAuthorized = (byte)(OverlayApproves ? 1 : 0)
            });
            return EResult.k_EResultOK;
        }

        public static void Reset()
        {
            Running = LoggedOn = OnSteamDeck = OverlayApproves = Initialized = false;
            SteamManager.Initialized = false;
            SteamId = 0;
            AppId = TicketCount = 0;
            Dlcs.Clear();
            Controllers.Clear();
            Pending.Clear();
            Handlers.Clear();
        }
    }
}
