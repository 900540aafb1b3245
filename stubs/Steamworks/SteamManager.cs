// Stand-in for Steamworks.NET's SteamManager Unity component: it initializes Steam when it wakes.
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static bool Initialized { get; internal set; }

    private void Awake()
    {
        Initialized = SteamAPI.Init();
    }
}
