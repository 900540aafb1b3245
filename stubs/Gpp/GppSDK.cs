// Stand-in for the game SDK's core: its session, options and platform server are plain data that
// the host sets, and telemetry is written to the log.
using System.Collections.Generic;
using System.Linq;
using Gpp.Log;

namespace Gpp.Core
{
    public static class GppSDK
    {
        public static PlatformApi PlatformApi = new PlatformApi();
        public static GppSession Session = new GppSession();
        public static GppOptions Options = new GppOptions();

        public static PlatformApi GetPlatformApi() => PlatformApi;

        public static GppSession GetSession() => Session;

        public static GppOptions GetOptions() => Options;

        public static void SendGppTelemetry(string eventName, Dictionary<string, object> payload)
        {
            GppLog.Log($"Telemetry {eventName}: " + string.Join(", ", payload.Select(pair => $"{pair.Key}={pair.Value}")));
        }
    }

    public class GppSession
    {
        public string CountryCode;
        public string LanguageCode;
    }

    public class GppOptions
    {
        public GppConfiguration Configuration = new GppConfiguration();
    }

    public class GppConfiguration
    {
        public string Stage;
    }
}
