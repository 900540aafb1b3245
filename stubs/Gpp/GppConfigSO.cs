// Stand-in for the game SDK core's config asset: the active config is read from GppConfig.json
// beside the program.
using System;
using System.IO;
using System.Text.Json;

namespace Gpp.Util
{
    public class GppConfigSO
    {
        public ExtensionsConfig Extensions { get; set; }

        public static GppConfigSO GetActiveConfigFromFile()
        {
            return JsonSerializer.Deserialize<GppConfigSO>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "GppConfig.json")));
        }
    }

    public class ExtensionsConfig
    {
        public SteamConfig Steam { get; set; }
    }

    public class SteamConfig
    {
        public string SteamAppId { get; set; }
    }
}
