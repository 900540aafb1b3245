// Stand-in for Steamworks.NET's value types, enums and callback structs that the project names.
namespace Steamworks
{
    public readonly record struct CSteamID(ulong m_SteamID)
    {
        public override string ToString() => m_SteamID.ToString();
    }

    public readonly record struct AppId_t(uint m_AppId)
    {
        public override string ToString() => m_AppId.ToString();
    }

    public readonly record struct HAuthTicket(uint m_HAuthTicket)
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);

        public override string ToString() => m_HAuthTicket.ToString();
    }

    public readonly record struct InputHandle_t(ulong m_InputHandle)
    {
        public override string ToString() => m_InputHandle.ToString();
    }

    public struct SteamNetworkingIdentity
    {
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultNoConnection = 3,
        k_EResultNotLoggedOn = 21,
    }

    /// <summary>
    /// This stub leaves out some of Steamworks' input types, such as the AppleMFi, Android,
    /// MobileTouch and Steam Deck ones. From SwitchJoyConPair on, the numeric values therefore
    /// differ from Steamworks'.
    /// </summary>
    public enum ESteamInputType
    {
        k_ESteamInputType_Unknown,
        k_ESteamInputType_SteamController,
        k_ESteamInputType_XBox360Controller,
        k_ESteamInputType_XBoxOneController,
        k_ESteamInputType_GenericGamepad,
        k_ESteamInputType_PS4Controller,
        k_ESteamInputType_SwitchJoyConPair,
        k_ESteamInputType_SwitchJoyConSingle,
        k_ESteamInputType_SwitchProController,
        k_ESteamInputType_PS3Controller,
        k_ESteamInputType_PS5Controller,
    }

    public struct GetAuthSessionTicketResponse_t
    {
        public const int k_iCallback = 163;
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
    }

    public struct MicroTxnAuthorizationResponse_t
    {
        public const int k_iCallback = 152;
        public uint m_unAppID;
        public ulong m_ulOrderID;
        public byte m_bAuthorized;
    }

    public struct SteamInputDeviceConnected_t
    {
        public const int k_iCallback = 2801;
        public InputHandle_t m_ulConnectedDeviceHandle;
    }

    public struct SteamInputDeviceDisconnected_t
    {
        public const int k_iCallback = 2802;
        public InputHandle_t m_ulDisconnectedDeviceHandle;
    }

    public struct SteamInputConfigurationLoaded_t
    {
        public const int k_iCallback = 2803;
        public AppId_t m_unAppID;
        public InputHandle_t m_ulDeviceHandle;
        public CSteamID m_ulMappingCreator;
        public uint m_unMajorRevision;
        public uint m_unMinorRevision;
        public bool m_bUsesSteamInputAPI;
        public bool m_bUsesGamepadAPI;
    }
}
