// Stand-in for Steamworks.NET's API classes, answering from SteamClientStandIn. As in
// Steamworks.NET, every call but SteamAPI.Init throws while Steam is not initialized.
using System;
using System.Linq;

namespace Steamworks
{
    public static class SteamAPI
    {
        public static bool Init()
        {
            SteamClientStandIn.Initialized = SteamClientStandIn.Running;
            return SteamClientStandIn.Initialized;
        }

        public static void RunCallbacks()
        {
            SteamClientStandIn.ThrowIfNotInitialized();
            while (SteamClientStandIn.Pending.Count > 0)
            {
                var param = SteamClientStandIn.Pending.Dequeue();
                foreach (var handler in SteamClientStandIn.Handlers.ToList())
                {
                    // A handler may dispose another, or itself, while this callback is dispatched.
                    if (SteamClientStandIn.Handlers.Contains(handler))
                    {
                        handler.Dispatch(param);
                    }
                }
            }
        }
    }

    internal interface ICallback
    {
        void Dispatch(object param);
    }

    public sealed class Callback<T> : ICallback, IDisposable
    {
        private readonly Action<T> func;

        private Callback(Action<T> func)
        {
            this.func = func;
        }

        public static Callback<T> Create(Action<T> func)
        {
            var callback = new Callback<T>(func);
            SteamClientStandIn.Handlers.Add(callback);
            return callback;
        }

        void ICallback.Dispatch(object param)
        {
            if (param is T value)
            {
                func(value);
            }
        }

        public void Dispose()
        {
            SteamClientStandIn.Handlers.Remove(this);
        }
    }

    public static class SteamUser
    {
        /// <summary>
        /// The ticket is the Steam id, the app id and the handle, 16 bytes; its response is queued.
        /// </summary>
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket,
            ref SteamNetworkingIdentity pSteamNetworkingIdentity)
        {
            // The identity argument is ignored in this stub, whereas Steam ties the ticket to the
            // remote identity that argument names.
            SteamClientStandIn.ThrowIfNotInitialized();
            var handle = HAuthTicket.Invalid;
            pcbTicket = 0;
            if (SteamClientStandIn.LoggedOn)
            {
                handle = new HAuthTicket(++SteamClientStandIn.TicketCount);
                var ticket = BitConverter.GetBytes(SteamClientStandIn.SteamId)
                    .Concat(BitConverter.GetBytes(SteamClientStandIn.AppId))
                    .Concat(BitConverter.GetBytes(handle.m_HAuthTicket)).ToArray();
                pcbTicket = (uint)Math.Min(ticket.Length, cbMaxTicket);
                Array.Copy(ticket, pTicket, pcbTicket);
            }
            SteamClientStandIn.Pending.Enqueue(new GetAuthSessionTicketResponse_t
            {
                m_hAuthTicket = handle,
                m_eResult = SteamClientStandIn.LoggedOn ? EResult.k_EResultOK : EResult.k_EResultNoConnection
            });
            return handle;
        }

        public static bool BLoggedOn()
        {
            SteamClientStandIn.ThrowIfNotInitialized();
            return SteamClientStandIn.LoggedOn;
        }

        public static CSteamID GetSteamID()
        {
            SteamClientStandIn.ThrowIfNotInitialized();
            return new CSteamID(SteamClientStandIn.SteamId);
        }
    }

    public static class SteamApps
    {
        public static int GetDLCCount()
        {
            SteamClientStandIn.ThrowIfNotInitialized();
            return SteamClientStandIn.Dlcs.Count;
        }

        public static bool BGetDLCDataByIndex(int iDLC, out AppId_t pAppID, out bool pbAvailable, out string pchName,
            int cchNameBufferSize)
        {
            SteamClientStandIn.ThrowIfNotInitialized();
            var found = iDLC >= 0 && iDLC < SteamClientStandIn.Dlcs.Count;
            var dlc = found ? SteamClientStandIn.Dlcs[iDLC] : default;
            pAppID = new AppId_t(dlc.appId);
            pbAvailable = dlc.available;
            pchName = dlc.name?.Substring(0, Math.Min(dlc.name.Length, cchNameBufferSize - 1));
            return found;
        }
    }

    public static class SteamUtils
    {
        public static bool IsSteamRunningOnSteamDeck()
        {
            SteamClientStandIn.ThrowIfNotInitialized();
            return SteamClientStandIn.OnSteamDeck;
        }
    }

    public static class SteamInput
    {
        public static int GetConnectedControllers(InputHandle_t[] handlesOut)
        {
            SteamClientStandIn.ThrowIfNotInitialized();
            // Any array length is accepted here and at most that many handles are written, whereas
            // Steamworks.NET throws ArgumentException unless the array has exactly
            // Constants.STEAM_INPUT_MAX_COUNT entries.
            var count = Math.Min(handlesOut.Length, SteamClientStandIn.Controllers.Count);
            for (var i = 0; i < count; i++)
            {
                handlesOut[i] = new InputHandle_t(SteamClientStandIn.Controllers[i].handle);
            }
            return count;
        }

        /// <summary>
        /// Gamepad index i is the i-th connected controller; a free index answers handle 0.
        /// </summary>
        public static InputHandle_t GetControllerForGamepadIndex(int nIndex)
        {
            SteamClientStandIn.ThrowIfNotInitialized();
            var controllers = SteamClientStandIn.Controllers;
            return new InputHandle_t(nIndex >= 0 && nIndex < controllers.Count ? controllers[nIndex].handle : 0);
        }

        public static ESteamInputType GetInputTypeForHandle(InputHandle_t inputHandle)
        {
            SteamClientStandIn.ThrowIfNotInitialized();
            return SteamClientStandIn.Controllers
                .FirstOrDefault(controller => controller.handle == inputHandle.m_InputHandle).type;
        }
    }
}
