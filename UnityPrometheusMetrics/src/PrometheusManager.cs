/*
 * Keeps process-wide labelled byte and message counters and serves the default Prometheus registry
 * as text over an HttpListener. The Record methods are static and the counters are created when
 * the type initializes, so callers can record before any server instance exists or after it stops.
 * Awake starts the listener when startOnAwake is set. A background loop accepts connections and
 * hands each one to ProcessRequestAsync, which sends /metrics and /prometheus to
 * HandleMetricsRequest and answers 404 for any other path. StopMetricsServer runs from both
 * OnDestroy and OnApplicationQuit, and _isRunning turns the second call into a no-op.
 */
using Prometheus;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace UnityPrometheusMetrics
{
    /// <summary>
    /// Manages Prometheus metrics collection and HTTP server for Unity applications
    /// </summary>
    public class PrometheusManager : MonoBehaviour
    {
        /// <summary>
        /// Used both in the listener prefix and in the logged URL, so changing it moves the
        /// endpoint.
        /// </summary>
        [SerializeField] private int port = 9090;
        [SerializeField] private bool startOnAwake = true;

        private HttpListener _httpListener;
        private CancellationTokenSource _cancellationTokenSource;
        private IDisposable _runtimeStatsCollector;
        /// <summary>
        /// Becomes true only after the listener has started, so a failed start can be retried with
        /// another call.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// All four counters sit in the default registry, which HandleMetricsRequest exports. The
        /// data_type label separates the packet kinds: calling RecordGamePacketSent(1200) twice
        /// yields unity_network_data_sent_bytes_total{data_type="game_packet"} 2400.
        /// </summary>
        private static readonly Counter DataSent = Metrics.CreateCounter(
            "unity_network_data_sent_bytes_total",
            "Total bytes sent over network",
            new CounterConfiguration
            {
                LabelNames = new[] { "data_type" }
            });

        private static readonly Counter DataReceived = Metrics.CreateCounter(
            "unity_network_data_received_bytes_total",
            "Total bytes received over network",
            new CounterConfiguration
            {
                LabelNames = new[] { "data_type" }
            });
        /// <summary>
        /// msg_type comes from the caller, so each distinct string passed to
        /// RecordMsgSendCountAndBytes starts a new time series.
        /// </summary>
        private static readonly Counter MsgSendCount = Metrics.CreateCounter(
            "unity_network_msg_send_count",
            "Total msg count send over network",
            new CounterConfiguration
            {
                LabelNames = new[] { "msg_type" }
            });
        private static readonly Counter MsgSendBytes = Metrics.CreateCounter(
            "unity_network_msg_send_bytes_total",
            "Total msg bytes send over network",
            new CounterConfiguration
            {
                LabelNames = new[] { "msg_type" }
            });
        // 添加统计方法
        public static void RecordGamePacketSent(int bytes)
        {
            // Counters only go up, and the library's counter rejects a negative increment by
            // throwing, so callers should pass non-negative byte counts.
            DataSent.WithLabels("game_packet").Inc(bytes);
        }

        public static void RecordGamePacketReceived(int bytes)
        {
            DataReceived.WithLabels("game_packet").Inc(bytes);
        }

        public static void RecordVoipPacketSent(int bytes)
        {
            DataSent.WithLabels("voip_packet").Inc(bytes);
        }

        public static void RecordVoipPacketReceived(int bytes)
        {
            DataReceived.WithLabels("voip_packet").Inc(bytes);
        }

        public static void RecordSteamRelayPacketSent(int bytes)
        {
            DataSent.WithLabels("steam_relay").Inc(bytes);
        }

        public static void RecordSteamRelayPacketReceived(int bytes)
        {
            DataReceived.WithLabels("steam_relay").Inc(bytes);
        }
        /// <summary>
        /// Updates two separate counters under the same label. For example, ("chat", 3, 150) adds 3
        /// to the count series and 150 to the bytes series. A scrape that lands between the two
        /// calls can see one update without the other.
        /// </summary>
        public static void RecordMsgSendCountAndBytes(string msgType, int count, int bytes)
        {
            MsgSendCount.WithLabels(msgType).Inc(count);
            MsgSendBytes.WithLabels(msgType).Inc(bytes);
        }
        private void Awake()
        {
            if (startOnAwake)
            {
                StartMetricsServer();
            }
        }

        /// <summary>
        /// Start the Prometheus metrics HTTP server
        /// </summary>
        public void StartMetricsServer()
        {
            if (_isRunning)
            {
                Debug.LogWarning("Prometheus server is already running");
                return;
            }

            // The prefix has to be added before Start, which is the call that binds the port and
            // can throw, for example when the port is already taken.
            try
            {
                // Initialize HttpListener
                _httpListener = new HttpListener();

                // Listen on all interfaces, localhost included
                // The "+" wildcard prefix usually needs elevated rights or a URL reservation on
                // Windows; if Start throws, the catch below logs the error and _isRunning stays
                // false.
                _httpListener.Prefixes.Add($"http://+:{port}/");

                _httpListener.Start();

                _cancellationTokenSource = new CancellationTokenSource();
                // This is set only after Start succeeds, and HandleRequestsAsync then reads
                // _httpListener and the token created just above.
                _isRunning = true;

                Debug.Log($"Prometheus metrics server started on port {port}");
                Debug.Log($"Metrics available at: http://localhost:{port}/metrics");

                // Start handling requests
                Task.Run(() => HandleRequestsAsync(_cancellationTokenSource.Token));
            }
            catch (Exception ex)
            {
                // Releases a listener that failed to start. No token source is created on this
                // path.
                _httpListener?.Close();
                Debug.Log($"Failed to start Prometheus server: {ex}");
            }
        }

        /// <summary>
        /// Stop the Prometheus metrics HTTP server
        /// </summary>
        public void StopMetricsServer()
        {
            if (!_isRunning)
                return;

            try
            {
                // Cancelling first makes the loop condition fail. Stopping the listener then ends
                // any pending GetContextAsync, which the token alone cannot interrupt.
                _cancellationTokenSource?.Cancel();
                _httpListener?.Stop();
                _httpListener?.Close();
                _runtimeStatsCollector?.Dispose();

                _isRunning = false;
                Debug.Log("Prometheus metrics server stopped");
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error stopping Prometheus server: {ex.Message}");
            }
        }

        private void OnDestroy()
        {
            StopMetricsServer();
        }

        private void OnApplicationQuit()
        {
            StopMetricsServer();
        }

        private async Task HandleRequestsAsync(CancellationToken cancellationToken)
        {
            // The condition is checked only between accepts, so the loop ends through the
            // exception from GetContextAsync rather than through the token.
            while (!cancellationToken.IsCancellationRequested && _httpListener.IsListening)
            {
                try
                {
                    var context = await _httpListener.GetContextAsync();

                    // Handle each request asynchronously
                    // Each request is handed off without being awaited so a slow scrape does not
                    // hold up accepting the next connection.
                    _ = Task.Run(async () => await ProcessRequestAsync(context), cancellationToken);
                }
                catch (ObjectDisposedException)
                {
                    // This is expected when stopping the server
                    break;
                }
                catch (HttpListenerException ex)
                {
                    Debug.LogError($"HttpListener error: {ex.Message}");
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors are logged and the loop goes on to accept the next request.
                    Debug.LogError($"Unexpected error in HandleRequestsAsync: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Routing compares the exact AbsolutePath, so the query string is ignored, but "/metrics/"
        /// with a trailing slash gets 404.
        /// </summary>
        private async Task ProcessRequestAsync(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                var response = context.Response;

                // Handle metrics endpoint
                if (request.Url.AbsolutePath == "/metrics")
                {
                    await HandleMetricsRequest(response);
                }
                // Alternative metrics endpoint
                else if (request.Url.AbsolutePath == "/prometheus")
                {
                    await HandleMetricsRequest(response);
                }
                else
                {
                    // Return 404 for other paths
                    response.StatusCode = 404;
                    var errorBytes = System.Text.Encoding.UTF8.GetBytes("Not Found");
                    response.ContentLength64 = errorBytes.Length;
                    await response.OutputStream.WriteAsync(errorBytes, 0, errorBytes.Length);
                }

                // Every branch that does not throw reaches this line. Close sends the response and
                // frees the connection.
                response.Close();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error processing request: {ex.Message}");
                try
                {
                    // Setting the status can itself throw once headers have gone out, which is why
                    // this sits in its own try.
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
                catch
                {
                    // Ignore errors when closing response
                }
            }
        }

        private async Task HandleMetricsRequest(HttpListenerResponse response)
        {
            try
            {
                // This content type is the Prometheus text exposition format that the exporter
                // below writes.
                response.ContentType = "text/plain; version=0.0.4; charset=utf-8";
                response.StatusCode = 200;

                // Collect metrics into a memory stream
                using (var memoryStream = new System.IO.MemoryStream())
                {
                    // Exporting into a memory buffer first lets ContentLength64 be set before any
                    // body bytes are written.
                    await Metrics.DefaultRegistry.CollectAndExportAsTextAsync(memoryStream);

                    var metricsBytes = memoryStream.ToArray();
                    response.ContentLength64 = metricsBytes.Length;

                    await response.OutputStream.WriteAsync(metricsBytes, 0, metricsBytes.Length);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error handling metrics request: {ex.Message}");
                // The exception is swallowed here, so ProcessRequestAsync still closes the
                // response normally.
                response.StatusCode = 500;
            }
        }
    }
}
