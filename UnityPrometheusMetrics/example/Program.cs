// Plays the host's part: the scene object with a PrometheusManager, then one MetricsHelper call a
// line of standard input, such as "GamePacketSent 1200" or "MsgSendCountAndBytes chat 3 250".
using System;
using System.Linq;
using UnityEngine;
using UnityPrometheusMetrics;

var manager = new GameObject("Metrics").AddComponent<PrometheusManager>();
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var method = words.Length > 0 ? typeof(MetricsHelper).GetMethod("Record" + words[0]) : null;
    if (method == null || method.GetParameters().Length != words.Length - 1)
    {
        Console.WriteLine($"Unknown call: {line}");
        continue;
    }
    try
    {
        method.Invoke(null, method.GetParameters()
            .Select((parameter, i) => Convert.ChangeType(words[i + 1], parameter.ParameterType)).ToArray());
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{line}: {ex.InnerException?.Message ?? ex.Message}");
    }
}
UnityEngine.Object.Destroy(manager);
