// Stands in for Total Phase's Komodo CAN interface API (komodo.dll and its .NET binding), not
// served here: one Komodo adapter on port 0 (serial number 1000000001) wired to the simulated CAN
// bus (CanBusSimulation.SimulatedCanBoard). Frames submitted go on the bus; the replies of the
// boards wait in the handle's receive queue for km_can_read, which waits up to the km_timeout.
using System.Collections.Concurrent;
using System.Threading;
using CanBusSimulation;

namespace TotalPhase
{
    public enum km_can_ch_t
    {
        KM_CAN_CH_A = 0,
        KM_CAN_CH_B = 1
    }

    public enum km_power_t
    {
        KM_DISABLED = 0,
        KM_ENABLED = 1
    }

    public static class KomodoApi
    {
        public const int KM_OK = 0;
        public const int KM_UNABLE_TO_OPEN = -2;
        public const int KM_CAN_READ_EMPTY = -101;
        private const uint SerialNumber = 1000000001;

        private static readonly ConcurrentDictionary<int, ConcurrentQueue<km_can_packet_and_data>> Received = new ConcurrentDictionary<int, ConcurrentQueue<km_can_packet_and_data>>();
        private static int ReadTimeoutMs = 10;

        public struct km_can_packet_t
        {
            public byte remote_req;
            public byte extend_addr;
            public byte dlc;
            public uint id;
        }

        public struct km_can_info_t
        {
            public uint status;
            public uint events;
        }

        private class km_can_packet_and_data
        {
            public uint Id;
            public byte[] Data;
        }

        public static int km_find_devices_ext(int num_ports, ushort[] ports, int num_ids, uint[] unique_ids)
        {
            if (num_ports > 0)
                ports[0] = 0;
            if (num_ids > 0)
                unique_ids[0] = SerialNumber;
            return 1;
        }

        /// <summary>
        /// Returns a handle (port + 1), or KM_UNABLE_TO_OPEN for a port without an adapter.
        /// </summary>
        public static int km_open(int port_number)
        {
            if (port_number != 0)
                return KM_UNABLE_TO_OPEN;
            Received[port_number + 1] = new ConcurrentQueue<km_can_packet_and_data>();
            return port_number + 1;
        }

        public static int km_close(int komodo)
        {
            return Received.TryRemove(komodo, out _) ? 1 : 0;
        }

        public static int km_acquire(int komodo, uint features) => (int)features;

        /// <summary>
        /// Returns the bitrate applied, at most 1 Mbit/s.
        /// </summary>
        public static int km_can_bitrate(int komodo, km_can_ch_t channel, uint bitrate_hz) => (int)System.Math.Min(bitrate_hz, 1000000u);

        public static int km_timeout(int komodo, uint timeout_ms)
        {
            ReadTimeoutMs = (int)timeout_ms;
            return KM_OK;
        }

        public static int km_latency(int komodo, uint latency_ms) => KM_OK;

        public static int km_can_target_power(int komodo, km_can_ch_t channel, km_power_t power) => (int)power;

        public static int km_gpio_config_in(int komodo, byte index, byte pull_mode, byte enable_events) => KM_OK;

        public static int km_get_samplerate(int komodo) => 50000000;

        public static int km_enable(int komodo) => Received.ContainsKey(komodo) ? KM_OK : KM_UNABLE_TO_OPEN;

        public static int km_disable(int komodo) => KM_OK;

        public static int km_can_async_submit(int komodo, km_can_ch_t channel, byte flags, km_can_packet_t packet, int num_bytes, byte[] data)
        {
            if (!Received.TryGetValue(komodo, out var queue))
                return KM_UNABLE_TO_OPEN;
            foreach (var reply in SimulatedCanBoard.Transmit((int)packet.id, data))
                queue.Enqueue(new km_can_packet_and_data { Id = (uint)reply.Item1, Data = reply.Item2 });
            return KM_OK;
        }

        public static int km_can_async_collect(int komodo, uint timeout_ms, ref uint arbitration_count)
        {
            arbitration_count = 0;
            return KM_OK;
        }

        /// <summary>
        /// Returns the number of data bytes read, or KM_CAN_READ_EMPTY when nothing arrived in time.
        /// </summary>
        public static int km_can_read(int komodo, ref km_can_info_t info, ref km_can_packet_t pkt, int num_bytes, byte[] data)
        {
            if (!Received.TryGetValue(komodo, out var queue))
                return KM_UNABLE_TO_OPEN;
            km_can_packet_and_data frame;
            if (!queue.TryDequeue(out frame) && !SpinWait.SpinUntil(() => queue.TryDequeue(out frame), ReadTimeoutMs))
                return KM_CAN_READ_EMPTY;
            info.status = 0;
            info.events = 0;
            pkt.id = frame.Id;
            pkt.dlc = (byte)frame.Data.Length;
            var count = System.Math.Min(num_bytes, frame.Data.Length);
            System.Array.Copy(frame.Data, data, count);
            return count;
        }
    }
}
