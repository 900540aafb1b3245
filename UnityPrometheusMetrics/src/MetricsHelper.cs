using Prometheus;
using UnityPrometheusMetrics;

namespace UnityPrometheusMetrics
{
    /// <summary>
    /// Helper class for tracking network metrics from other Unity systems
    /// </summary>
    public static class MetricsHelper
    {
        #region Network Metrics

        /// <summary>
        /// Track game packet bytes sent over network
        /// </summary>
        /// <param name="bytes">Number of bytes sent</param>
        public static void RecordGamePacketSent(int bytes)
        {
            // Forwards to the static counters, which work whether or not a PrometheusManager
            // exists or its server is running; values are just not served until it is.
            PrometheusManager.RecordGamePacketSent(bytes);
        }

        /// <summary>
        /// Track game packet bytes received from network
        /// </summary>
        /// <param name="bytes">Number of bytes received</param>
        public static void RecordGamePacketReceived(int bytes)
        {
            PrometheusManager.RecordGamePacketReceived(bytes);
        }

        public static void RecordVoipPacketSent(int bytes)
        {
            PrometheusManager.RecordVoipPacketSent(bytes);
        }

        public static void RecordVoipPacketReceived(int bytes)
        {
            PrometheusManager.RecordVoipPacketReceived(bytes);
        }

        public static void RecordSteamRelayPacketSent(int bytes)
        {
            PrometheusManager.RecordSteamRelayPacketSent(bytes);
        }

        public static void RecordSteamRelayPacketReceived(int bytes)
        {
            PrometheusManager.RecordSteamRelayPacketReceived(bytes);
        }

        /// <summary>
        /// msgType is used directly as a label value, so keep it to a small fixed set; count and
        /// bytes must not be negative.
        /// </summary>
        public static void RecordMsgSendCountAndBytes(string msgType, int count, int bytes)
        {
            PrometheusManager.RecordMsgSendCountAndBytes(msgType, count, bytes);
        }
        #endregion
    }
}
