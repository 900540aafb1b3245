/*
 * Tests run PrometheusManager on a GameObject and check its HTTP endpoint on localhost port 9090
 * with real requests. Adding the component starts the server, since every test reaches the port
 * with no other call. Dispose destroys the object, which stops the server before the next test
 * binds the port again. MetricsHelper counters are static and keep growing across tests, so the
 * counter checks compare two scrapes rather than absolute values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;
using UnityPrometheusMetrics;
using Xunit;

// The tests share static stand-in state, the static counters and port 9090.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PrometheusMetricsTests : IDisposable
{
    private static readonly HttpClient Http = new HttpClient();
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    private readonly GameObject host = new GameObject("Metrics");
    private readonly PrometheusManager manager;

    public PrometheusMetricsTests()
    {
        Console.SetOut(log);
        manager = host.AddComponent<PrometheusManager>();
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(host);
        Console.SetOut(console);
    }

    /// <summary>
    /// Keeps only the unity_ series, keyed by everything before the last space so the labels stay
    /// part of the key. For example, a chat msg_send_bytes_total line ending in " 250" maps that
    /// series to 250. A repeated series would make ToDictionary throw.
    /// </summary>
    private static async Task<Dictionary<string, double>> Scrape()
    {
        var text = await Http.GetStringAsync("http://localhost:9090/metrics");
        return text.Split('\n').Where(line => line.StartsWith("unity_"))
            .ToDictionary(line => line.Substring(0, line.LastIndexOf(' ')),
                line => double.Parse(line.Substring(line.LastIndexOf(' ') + 1), CultureInfo.InvariantCulture));
    }

    [Fact]
    public async Task MetricsEndpoint_ServesTheRegistryOnBothPaths()
    {
        // Records first so that the game_packet series appears in the text served on both paths.
        MetricsHelper.RecordGamePacketSent(1);
        foreach (var path in new[] { "/metrics", "/prometheus" })
        {
            var response = await Http.GetAsync("http://localhost:9090" + path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Both paths serve the Prometheus text exposition format, version 0.0.4.
            Assert.Equal("text/plain; version=0.0.4; charset=utf-8", response.Content.Headers.ContentType.ToString());
            Assert.Contains("unity_network_data_sent_bytes_total{data_type=\"game_packet\"}",
                await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task TrafficCounters_ScrapeShowsTheSumsRecorded()
    {
        var before = await Scrape();
        MetricsHelper.RecordGamePacketSent(1200);
        MetricsHelper.RecordGamePacketSent(34);
        MetricsHelper.RecordGamePacketReceived(56);
        MetricsHelper.RecordVoipPacketSent(78);
        MetricsHelper.RecordVoipPacketReceived(90);
        MetricsHelper.RecordSteamRelayPacketSent(11);
        MetricsHelper.RecordSteamRelayPacketReceived(22);
        MetricsHelper.RecordMsgSendCountAndBytes("chat", 3, 250);
        var after = await Scrape();

        var expected = new Dictionary<string, double>
        {
            ["unity_network_data_sent_bytes_total{data_type=\"game_packet\"}"] = 1234,
            ["unity_network_data_received_bytes_total{data_type=\"game_packet\"}"] = 56,
            ["unity_network_data_sent_bytes_total{data_type=\"voip_packet\"}"] = 78,
            ["unity_network_data_received_bytes_total{data_type=\"voip_packet\"}"] = 90,
            ["unity_network_data_sent_bytes_total{data_type=\"steam_relay\"}"] = 11,
            ["unity_network_data_received_bytes_total{data_type=\"steam_relay\"}"] = 22,
            ["unity_network_msg_send_count{msg_type=\"chat\"}"] = 3,
            ["unity_network_msg_send_bytes_total{msg_type=\"chat\"}"] = 250,
        };
        // GetValueOrDefault gives 0 for a series the first scrape lacked. Game_packet sent sums
        // 1200 + 34 = 1234, and the chat call adds 3 to its count and 250 to its bytes.
        foreach (var (series, sum) in expected)
        {
            Assert.Equal(sum, after[series] - before.GetValueOrDefault(series));
        }
    }

    [Fact]
    public async Task Server_Answers404_RefusesASecondStart_AndStopsOnDestroy()
    {
        var response = await Http.GetAsync("http://localhost:9090/other");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal("Not Found", await response.Content.ReadAsStringAsync());

        // The server has been listening since AddComponent, so a second start only logs.
        manager.StartMetricsServer();
        Assert.Contains("Prometheus server is already running", log.ToString());

        // The OnDestroy sent by Destroy stops the listener, so the next request fails with
        // HttpRequestException.
        UnityEngine.Object.Destroy(manager);
        await Assert.ThrowsAsync<HttpRequestException>(() => Http.GetAsync("http://localhost:9090/metrics"));
    }
}
