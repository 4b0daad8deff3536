/*
 * Drives a Komodo USB-to-CAN adapter through the Komodo API: Connect opens a port, picks a
 * channel, configures and enables the device, and saves a handle that every later call uses.
 * SendMessage and SendMessageAndWaitForResponse submit one frame each under a shared mutex. The
 * wait variant then polls reads until a reply echoes the request or Timeout passes.
 * GetBroadcastMessage polls reads without the mutex until a filtered, non-empty frame arrives.
 * Dispose and the finalizer both end in Disconnect, which powers down the target and closes the
 * handle.
 */
using EvmeVia.Abstractions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace CanProviders.Komodo
{
    public class KomodoUsb2Can : ICyvotraCanSupplier
    {
        /// <summary>
        /// Number of GPIO pins Connect configures as inputs, numbered 0 through 7.
        /// </summary>
        private const int NUM_GPIOS = 8;

        public int BaudRate { get; set; } = 1000*1000; //1 Mbps
        private TotalPhase.km_can_ch_t Channel { get; set; } = TotalPhase.km_can_ch_t.KM_CAN_CH_A;
        /// <summary>
        /// Total time SendMessageAndWaitForResponse keeps polling for a matching reply. This is
        /// separate from the 5 ms per-read device timeout set in Connect.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(0.05);
        public bool Connected { get; private set; }
        /// <summary>
        /// Serializes SendMessage and SendMessageAndWaitForResponse so a reply loop does not
        /// interleave with another write on this handle. GetBroadcastMessage does not take it.
        /// </summary>
        private Mutex SingleOperationMutex { get; } = new Mutex();
        /// <summary>
        /// Holds the value from km_open and stays 0 until Connect runs. Every later API call passes
        /// it.
        /// </summary>
        private int Handle { get; set; } = 0;

        public bool Connect(int deviceId)
        {
            // Even ids use channel A and odd ids use channel B, so id 3 opens port 3 on channel B.
            // The feature mask acquired below follows the same choice.
            Channel = (deviceId % 2 == 0) ? TotalPhase.km_can_ch_t.KM_CAN_CH_A : TotalPhase.km_can_ch_t.KM_CAN_CH_B;

            Handle = TotalPhase.KomodoApi.km_open(deviceId);
            // km_open signals failure with zero or a negative code, which is logged and leaves
            // Connected false.
            if (Handle <= 0)
            {
                Trace.WriteLine($"KomodoUsb2Can.Connect ERROR: Unable to open Komodo on port {deviceId:d}");
                Trace.WriteLine($"KomodoUsb2Can.Connect ERROR: Error code = {Handle:d}");
                return false;
            }

            int flags;

            if (Channel == TotalPhase.km_can_ch_t.KM_CAN_CH_A)
            {
                // Each channel has a fixed acquire mask. The returned flags are only logged, never
                // checked.
                flags = TotalPhase.KomodoApi.km_acquire(Handle, 56u);
                Trace.WriteLine(string.Format("Acquired features 0x{0:x}", flags));
            }
            else
            {
                flags = TotalPhase.KomodoApi.km_acquire(Handle, 448u);
                Trace.WriteLine(string.Format("Acquired features 0x{0:x}", flags));
            }

            // Configure the CAN bus bitrate to be 1mbps
            //  Note: km_can_bitrate() will top off at the maximum supported 
            //  bitrate of the device that is currently attached.
            flags = TotalPhase.KomodoApi.km_can_bitrate(Handle, Channel, (uint)BaudRate);
            // km_can_bitrate returns the rate actually applied, which is logged in kHz; 1000000
            // logs as 1000.
            Trace.WriteLine(string.Format("Bitrate set to {0:d} kHz", flags / 1000));

            // Configure the timeout (in milliseconds) on CAN bus reads
            flags = TotalPhase.KomodoApi.km_timeout(Handle, 5);
            if (flags != 0)
            {
                Trace.WriteLine("KomodoUsb2Can.Connect ERROR: Unable to set timeout");
            }

            // Set the the CAN bus read latency to a minimum of 3ms
            flags = TotalPhase.KomodoApi.km_latency(Handle, 3);
            if (flags != 0)
            {
                Trace.WriteLine("KomodoUsb2Can.Connect ERROR: Unable to set latency");
            }

            // Target power on the chosen channel is turned on here, and Disconnect turns it off
            // again.
            TotalPhase.KomodoApi.km_can_target_power(Handle, Channel, TotalPhase.km_power_t.KM_ENABLED);
            Trace.WriteLine("Target power ON\n");

            // Configure I/O pins as inputs
            for (byte ii = 0; ii < NUM_GPIOS; ii++)
                TotalPhase.KomodoApi.km_gpio_config_in(Handle, ii, 1, 3);

            var sampleRate = TotalPhase.KomodoApi.km_get_samplerate(Handle);
            Trace.WriteLine($"Sample rate is {sampleRate} Hz");
            // Enable the Komodo interface
            flags = TotalPhase.KomodoApi.km_enable(Handle);
            // Only an enable failure aborts Connect. Timeout and latency failures above are logged
            // and setup carries on.
            if (flags != 0)
            {
                Trace.WriteLine("KomodoUsb2Can.Connect ERROR: Unable to enable Komodo\n");
                return false;
            }
            Connected = true;
            return Connected;
        }

        public bool Disconnect()
        {
            // Runs with whatever Handle and Channel currently hold, even if Connect never
            // succeeded, and always returns true.
            TotalPhase.KomodoApi.km_can_target_power(Handle, Channel, TotalPhase.km_power_t.KM_DISABLED);
            TotalPhase.KomodoApi.km_close(Handle);

            Connected = false;
            return !Connected;
        }

        public List<CanDeviceInformation> GetAvailableDevices()
        {
            var ret = new List<CanDeviceInformation>();
            // The port and serial buffers hold 16 entries, but km_find_devices_ext may report
            // more, so the count is clamped before indexing.
            const int numberOfComPorts = 16;

            var ports = new ushort[numberOfComPorts];
            var serialNumbers = new uint[numberOfComPorts];

            var numFound = TotalPhase.KomodoApi.km_find_devices_ext(numberOfComPorts, ports, numberOfComPorts, serialNumbers);
            Trace.WriteLine(string.Format("{0:d} ports(s) found:\n", numFound));

            if (numFound > numberOfComPorts)
                numFound = numberOfComPorts;

            for (int i = 0; i < numFound; i++)
            {
                string status = "(avail) ";

                // The top bit of a port number marks an adapter already in use. It is cleared so
                // Id holds the plain port; 0x8002 becomes port 2, marked in-use.
                if ((ports[i] & 0x8000) != 0)
                {
                    ports[i] = (ushort)(ports[i] & 0x7FFF);
                    status = "(in-use)";
                }
                // Serial numbers print split at six digits, so 1234567890 shows as 1234-567890.
                var logMessage = $"    port={ports[i],-3:d} {status:s} ({serialNumbers[i] / 1000000:d4}-{serialNumbers[i] % 1000000:d6})\n";
                Trace.WriteLine(logMessage);

                // In-use and available adapters are both listed; the status only reaches the
                // trace.
                ret.Add(new CanDeviceInformation()
                {
                    Id = ports[i],
                    Vendor = "Komodo",
                    SerialNumber = (int)serialNumbers[i]
                });
            }

            return ret;
        }

        public void SendMessage(int baseId, byte[] data)
        {
            // The write waits up to 50 ms for completion while holding the mutex, and the
            // collected event mask is discarded.
            SingleOperationMutex.WaitOne();
            WriteToKomodo((uint)baseId, data);
            SingleOperationMutex.ReleaseMutex();
        }

        /// <summary>
        /// Submits one frame with a standard id and no remote request, with dlc taken from
        /// data.Length. It then collects for up to 50 ms and returns the event bits.
        /// </summary>
        private uint WriteToKomodo(uint id, byte[] data)
        {
            var eventBitMask = 0u;
            TotalPhase.KomodoApi.km_can_async_submit(Handle, Channel, 0x00, new TotalPhase.KomodoApi.km_can_packet_t()
            {
                id = id,
                remote_req = 0x00,
                dlc = (byte)data.Length,
                extend_addr = 0x00,
            }, 8, data);

            // Poll until the message is completed, or 50 ms timeout
            TotalPhase.KomodoApi.km_can_async_collect(Handle, 50, ref eventBitMask);
            return eventBitMask;
        }

        public Tuple<bool, byte, byte[]> SendMessageAndWaitForResponse(int baseId, byte[] data)
        {
            // The receive buffer is sized to the request, so replies are read into a buffer as
            // long as what was sent.
            var dataLength = data.Length;

            SingleOperationMutex.WaitOne();
            try
            {
                WriteToKomodo((uint)baseId, data);

                // The loop is bounded by elapsed UTC time against Timeout, and each km_can_read
                // can also wait up to the device read timeout.
                var started = DateTime.UtcNow;
                var rxdata = new byte[dataLength];
                TotalPhase.KomodoApi.km_can_info_t rxinfo;
                rxinfo = new TotalPhase.KomodoApi.km_can_info_t();
                TotalPhase.KomodoApi.km_can_packet_t rxpacket;
                rxpacket = new TotalPhase.KomodoApi.km_can_packet_t();

                do
                {

                    //  Read a packet from the CAN buffers
                    TotalPhase.KomodoApi.km_can_read(Handle, ref rxinfo, ref rxpacket, dataLength, rxdata);

                    //  If the packet-loss bit was set, print that also.  The packet-loss bit indicates
                    //  that there was not enough room in the adapter to store a CAN packet received
                    //  from the bus.
                    if (rxinfo.status == 0x40000000u)
                    {
                        // On packet loss the interface is disabled and re-enabled. Status is then
                        // nonzero, so this frame fails the match test and polling continues.
                        Trace.WriteLine("Komodo returned info.status for packet loss");
                        TotalPhase.KomodoApi.km_disable(Handle);
                        TotalPhase.KomodoApi.km_enable(Handle);
                    }

                    // A reply matches when the read reports no status and no events and its first
                    // three bytes echo the request's. A request starting 10 20 30 accepts a reply
                    // starting 10 20 30.
                    if ((rxinfo.status == 0u) && (rxinfo.events == 0)&& rxdata[0] == data[0] && rxdata[1] == data[1] && rxdata[2] == data[2])
                    {
                        // Matching frames whose id has the low three bits clear are skipped, so
                        // 0x100 is ignored while 0x101 is returned. continue jumps to the while
                        // test, so Timeout still applies.
                        if ((rxpacket.id & 0x07) == 0)
                        {
                            continue;
                        }

                        // Byte 3 holds the ResponseStatus. A non-OK value is only traced, and the
                        // frame is still returned as a success.
                        if (rxdata[3] != (byte)ResponseStatus.OK)
                        {
                            Trace.WriteLine($"CAN WARNING ({System.Enum.GetName(typeof(ResponseStatus), rxdata[3])}), baseId: {rxpacket.id}, address: {BitConverter.ToString(rxdata)}, sent: {BitConverter.ToString(data)}");
                        }

                        // Released here because returning leaves the try before the release after
                        // the loop.
                        SingleOperationMutex.ReleaseMutex();

                        // Item2 repeats the first payload byte, not the status byte.
                        return new Tuple<bool, byte, byte[]>(true, rxdata[0], rxdata);
                    }
                    else
                    {
                        continue;
                    }


                } while (DateTime.UtcNow - started < Timeout);
            }
            catch
            {
                // Releases the mutex before rethrowing so a failing read does not leave it held.
                SingleOperationMutex.ReleaseMutex();
                throw;
            }

            // Reached only when Timeout passes with no match. The result carries INVALID and the
            // caller's own request array.
            SingleOperationMutex.ReleaseMutex();

            //Here defaults are used as missing values, but alternative could be to keep them as null which is probably better in principle, hard to say:
            return new Tuple<bool, byte, byte[]>(false, (byte)ResponseStatus.INVALID, data);

        }

        /// <summary>
        /// Returns the first frame read whose payload has any nonzero byte and that the filter
        /// accepts, so an all-zero payload counts as nothing received. This method does not take
        /// SingleOperationMutex.
        /// </summary>
        public Tuple<bool, int, byte[]> GetBroadcastMessage(TimeSpan timeout, Func<int, byte[], bool> filter)
        {
            var started = DateTime.UtcNow;
            TotalPhase.KomodoApi.km_can_info_t rxinfo;
            rxinfo = new TotalPhase.KomodoApi.km_can_info_t();
            TotalPhase.KomodoApi.km_can_packet_t rxpacket;
            rxpacket = new TotalPhase.KomodoApi.km_can_packet_t();
            // A new 8-byte buffer is made on each call, and a successful result returns this same
            // array.
            var data = new byte[8];

            do
            {
                TotalPhase.KomodoApi.km_can_read(Handle, ref rxinfo, ref rxpacket, 8, data);
                if (data.Any(singleByte => singleByte != 0x00) && (filter == null || filter((int)rxpacket.id, data)))
                {
                    return new Tuple<bool, int, byte[]>(true, (int)rxpacket.id, data);
                }
            }
            while (DateTime.UtcNow - started < timeout);
            Trace.WriteLine("CAN broadcast message receive timeout");
            // On timeout the id is whatever the last read left in rxpacket, paired with eight zero
            // bytes.
            return new Tuple<bool, int, byte[]>(false, (int)rxpacket.id, new byte[8]);
        }

        #region IDisposable Support
        private bool _disposedValue;

        /// <summary>
        /// Both the explicit and the finalizer paths reach Disconnect, so the target is powered off
        /// and the handle closed even without a Dispose call. _disposedValue limits this to one
        /// run.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {

                }

                Disconnect();
                _disposedValue = true;
            }
        }

        ~KomodoUsb2Can()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }


        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
