/*
 * Discovers power meters from the sources a ConnectionOptions enables, then connects to chosen
 * ones. GetAvailableAsync runs _findDevices on a worker thread. That asks each enabled meter kind
 * for its devices through StartAll, tags every entry with the meter's runtime type, and keeps the
 * list and the options in static fields. CreateAsync and CreateMultipleAsync look each request up
 * in that cached list, then build and initialise a fresh meter of the stored type through
 * _connectToSelectedDevice. GetAvailableAsync must therefore run before either create method, or
 * nothing is matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace PowerMeters
{

    /// <summary>
    /// Identifies one discovered device by meter type, serial number and manufacturer; the comparer
    /// methods treat two entries as equal only when all three match.
    /// </summary>
    public class PowerMeterDeviceInfo : IEqualityComparer<PowerMeterDeviceInfo>
    {
        public Type MeterType { get; set; }
        public string SerialNumber { get; set; }
        public string ManufacturerName { get; set; }

        public bool Equals(PowerMeterDeviceInfo x, PowerMeterDeviceInfo y)
        {
            return x.MeterType == y.MeterType && x.SerialNumber == y.SerialNumber && x.ManufacturerName == y.ManufacturerName;
        }

        public int GetHashCode(PowerMeterDeviceInfo obj)
        {
            // XOR of the three hashes; a null MeterType, SerialNumber or ManufacturerName throws
            // NullReferenceException here, and a null argument throws in either method.
            return obj.MeterType.GetHashCode() ^ obj.SerialNumber.GetHashCode() ^ obj.ManufacturerName.GetHashCode(); ;
        }
    }

    /// <summary>
    /// Result of a create call; Meters holds the created and initialised meter instances in the
    /// order they were connected.
    /// </summary>
    public class ConnectionResult
    {
        public List<PowerMeterBase> Meters { get; set; } = new List<PowerMeterBase>();
        public int NumberOfDevicesFound { get; set; }
        public bool UserCancelledConnection { get; set; }
    }

    /// <summary>
    /// Chooses which sources _findDevices searches: the Ophir, diode, shot-to-shot and fake kinds
    /// are searched only when UseThisPcUsb is also true, while the motor board and remote V2
    /// searches depend only on their own flags.
    /// </summary>
    public class ConnectionOptions
    {
        public bool UseThisPcUsb { get; set; }

        public bool UseThisPcRemotedV2 { get; set; }

        public bool UseEthMotorBoardADCs { get; set; } = false;

        public bool UseOthersPcsRemotedV2 { get; set; }

        public bool UseOphir { get; set; }

        public bool UseFodeDiode { get; set; }

        public bool UseFakePowerMeter { get; set; }

        public bool UseShotToShotPowerMeter { get; set; }

        public bool SelectAllbyDefault { get; set; }


        /// <summary>
        /// Gates the remote discovery block; the two flags then decide which side of IsSameComputer
        /// is kept.
        /// </summary>
        public bool WillInvokeRemoteV2 => UseOthersPcsRemotedV2 || UseThisPcRemotedV2;
        /// <summary>
        /// Handed to EthMotorBoardAdcMeter as SingleTopasDeviceSNToUse when the motor board search
        /// runs.
        /// </summary>
        public string EthMotorBoardADCSSingleTopasSN { get; set; } = "";
        public bool ShowNoneFoundDialog { get; set; }
        /// <summary>
        /// Read only at connect time, where it sets IsPyroElectric on Ophir meters; the next flag
        /// sets IsTriggerExternal on shot-to-shot meters.
        /// </summary>
        public bool ConnectToOphirAsPyroElectric { get; set; }
        public bool ConnectToShotToShotAsTriggered { get; set; } 
        /// <summary>
        /// When false, remote peers flagged IsOfNoInterestForPowerClients are dropped during
        /// discovery.
        /// </summary>
        public bool UseOfNoInterestToPowerClients { get; set; } = false;

        /// <summary>
        /// Each preset is an expression-bodied property, so every read returns a new instance the
        /// caller may change without affecting later reads.
        /// </summary>
        public static ConnectionOptions ConnectAllUsbThisPC => new ConnectionOptions()
        {
            UseThisPcUsb = true, UseOphir = true, UseFodeDiode = true, UseShotToShotPowerMeter = true, MaxDevicesToSelect = 10, SelectAllbyDefault = true
        };

        public static ConnectionOptions ConnectAllRemotedThisPc => new ConnectionOptions()
        {
             UseOphir = true, UseFodeDiode = true, UseShotToShotPowerMeter = true, MaxDevicesToSelect = 10, SelectAllbyDefault = true
        };

        public static ConnectionOptions ConnectAllRemotedV2ThisPc => new ConnectionOptions()
        {
            UseThisPcRemotedV2 = true, UseOphir = true, UseFodeDiode = true, UseShotToShotPowerMeter = true, MaxDevicesToSelect = 10, SelectAllbyDefault = true
        };

        /// <summary>
        /// With UseThisPcUsb false, the USB-gated kinds are not searched, and only remote peers
        /// that are not on this computer pass the filter.
        /// </summary>
        public static ConnectionOptions ConnectAllRemotedV2OthersPCs => new ConnectionOptions()
        {
            UseOthersPcsRemotedV2 = true, MaxDevicesToSelect = 10, SelectAllbyDefault = true
        };

        public static ConnectionOptions ConnectSingleRemotedV2OthersPCs => new ConnectionOptions()
        {
            UseOthersPcsRemotedV2 = true, MaxDevicesToSelect = 1, SelectAllbyDefault = false
        };

        public static ConnectionOptions ConnectSingleThisPCUsb => new ConnectionOptions()
        {
            UseThisPcUsb = true, UseOphir = true, UseFodeDiode = true, UseShotToShotPowerMeter = true, MaxDevicesToSelect = 1, SelectAllbyDefault = false
        };


        public static ConnectionOptions ConnectSingleThisPCRemoted => new ConnectionOptions()
        {
            UseOphir = true, UseFodeDiode = true, UseShotToShotPowerMeter = true, MaxDevicesToSelect = 1, SelectAllbyDefault = false
        };

        public static ConnectionOptions ConnectSingleThisPCRemotedV2 => new ConnectionOptions()
        {
            UseThisPcRemotedV2 = true, UseOphir = true, UseFodeDiode = true, UseShotToShotPowerMeter = true, MaxDevicesToSelect = 1, SelectAllbyDefault = false
        };

        /// <summary>
        /// The fake meter is found only because UseThisPcUsb is set alongside UseFakePowerMeter.
        /// </summary>
        public static ConnectionOptions ConnectSingleFake => new ConnectionOptions()
        {
            UseThisPcUsb = true, UseFakePowerMeter = true, MaxDevicesToSelect = 1, SelectAllbyDefault = false
        };

        public int MaxDevicesToSelect { get; set; } = 1;
    }


    /// <summary>
    /// Discovery state lives in static fields shared by every caller: the options and device list
    /// from the latest GetAvailableAsync are what both create methods use.
    /// </summary>
    public static class Factory
    {
        /// <summary>
        /// Held around _findDevices so that only one discovery runs at a time; the create methods
        /// do not take it.
        /// </summary>
        private static readonly object FactoryLock = new object();

        private static ConnectionOptions _options;
        private static List<PowerMeterDeviceInfo> _availableCache = new List<PowerMeterDeviceInfo>();

        /// <summary>
        /// Asks one meter instance for its devices and stamps each entry with that instance's
        /// concrete type, which _connectToSelectedDevice later instantiates; the probing instance
        /// itself is not kept.
        /// </summary>
        static void _appendDevices(PowerMeterBase d, ref List<PowerMeterDeviceInfo> allDevices)
        {
            List<PowerMeterDeviceInfo> result = d.StartAll();
            result.ForEach(s => s.MeterType = d.GetType());
            allDevices.AddRange(result);
        }

        /// <summary>
        /// Appends in a fixed order: Ophir, diode, shot-to-shot, motor board ADC, remote V2, then
        /// fake; entries are not deduplicated across kinds.
        /// </summary>
        static List<PowerMeterDeviceInfo> _findDevices(ConnectionOptions options)
        {
            List<PowerMeterDeviceInfo> result = new List<PowerMeterDeviceInfo>();

            if (options.UseThisPcUsb && options.UseOphir)
            {
                _appendDevices(new OphirUSBMeter(), ref result);
            }

            if (options.UseThisPcUsb && options.UseFodeDiode)
            {
                _appendDevices(new BraneZaComDiode(), ref result);
            }

            if (options.UseThisPcUsb && options.UseShotToShotPowerMeter)
            {
                _appendDevices(new ShotToShotPowerMeter(), ref result);
            }

            if (options.UseEthMotorBoardADCs)
            {
                _appendDevices(new EthMotorBoardAdcMeter { SingleTopasDeviceSNToUse = options.EthMotorBoardADCSSingleTopasSN }, ref result);
            }

            if (options.WillInvokeRemoteV2)
            {
                List<RemotePowerMeterDiscoveryDescriptionV3> discoveryDescriptionsV2 = aRemotePowerMeterV3.findDevices();

                // Example: UseThisPcRemotedV2 true and UseOthersPcsRemotedV2 false keeps only
                // IsSameComputer peers; with both true, neither filter runs and every peer is
                // kept.
                if (!options.UseOthersPcsRemotedV2)
                {
                    discoveryDescriptionsV2 = discoveryDescriptionsV2.Where(x => x.IsSameComputer).ToList();
                }

                if (!options.UseThisPcRemotedV2)
                {
                    discoveryDescriptionsV2 = discoveryDescriptionsV2.Where(x => !x.IsSameComputer).ToList();
                }

                if (!options.UseOfNoInterestToPowerClients)
                {
                    discoveryDescriptionsV2 = discoveryDescriptionsV2.Where(x => !x.IsOfNoInterestForPowerClients).ToList();
                }

                // These serials act as an allow-list: only entries from the remote meter's
                // StartAll whose SerialNumber appears here are kept.
                List<string> goodSerials = discoveryDescriptionsV2.Select(y => aRemotePowerMeterV3.peerToSerial(y)).ToList();

                aRemotePowerMeterV3 remoteMeter = new aRemotePowerMeterV3();
                List<PowerMeterDeviceInfo> remoteDevices = remoteMeter.StartAll().Where(x => goodSerials.Contains(x.SerialNumber)).ToList();
                // Tagged with the remote meter's type so that connecting creates an
                // aRemotePowerMeterV3.
                remoteDevices.ForEach(s => s.MeterType = remoteMeter.GetType());

                result.AddRange(remoteDevices);
            }

            if (options.UseThisPcUsb && options.UseFakePowerMeter)
            {
                _appendDevices(new FakePowerMeter(), ref result);
            }

            return result;
        }

        static void _connectToSelectedDevice(PowerMeterDeviceInfo info, ref ConnectionResult result, bool startAll, ConnectionOptions options)
        {
            PowerMeterBase meterInstance = null;

            // The type recorded at discovery needs a public parameterless constructor, or
            // Activator throws.
            meterInstance = (PowerMeterBase)Activator.CreateInstance(info.MeterType);

            // CreateMultipleAsync passes true only for the first device of each manufacturer, so
            // StartAll runs once per group.
            if (startAll)
            {
                meterInstance.StartAll();
            }

            // Mode flags are assigned before InitializeDevice runs, so moving them below it
            // changes what InitializeDevice sees; options must be non-null when the meter is a
            // ShotToShotPowerMeter or OphirUSBMeter.
            if (meterInstance is ShotToShotPowerMeter)
            {
                ((ShotToShotPowerMeter)meterInstance).IsTriggerExternal = options.ConnectToShotToShotAsTriggered;
            }

            if (meterInstance is OphirUSBMeter && options.ConnectToOphirAsPyroElectric)
            {
                ((OphirUSBMeter)meterInstance).IsPyroElectric = true;
            }

            meterInstance.InitializeDevice(info.SerialNumber);

            // Reached only after InitializeDevice returns; an exception there propagates and
            // leaves this meter out of the result.
            result.Meters.Add(meterInstance);
        }

        public static async Task<IEnumerable<PowerMeterDeviceInfo>> GetAvailableAsync(ConnectionOptions options, CancellationToken cancellationToken = default)
        {
            // A cancelled token makes this delay throw, so cancellation is checked only on entry;
            // the discovery itself takes no token.
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);

            _options = options;

            // The shared list is emptied before the new search, so a create call made meanwhile
            // matches nothing; the field is then replaced with a new list under FactoryLock.
            _availableCache.Clear();

            await Task.Run(() =>
                {
                    lock (FactoryLock)
                    {
                        _availableCache = _findDevices(options);

                    }
                }
            );

            // Returns the cached list itself, which the next GetAvailableAsync call clears.
            return _availableCache;
        }

        public static async Task<ConnectionResult> CreateMultipleAsync(List<PowerMeterDeviceInfo> powerMeters, CancellationToken cancellationToken = default)
        {
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);

            // Grouping by ManufacturerName decides startAll: only the first entry of each group
            // gets true. Example: entries A1, A2, B1 from manufacturers A, A, B get true, false,
            // true.
            var metersByManufacturer = powerMeters.GroupBy(pm => pm.ManufacturerName).ToList();
            ConnectionResult result = new ConnectionResult();

            foreach (var manufacturerGroup in metersByManufacturer)
            {
                foreach (var powerMeterDeviceInfo in manufacturerGroup)
                {
                    // Equals here is the one-argument object.Equals, which PowerMeterDeviceInfo
                    // does not override, so a request matches only when it is the very instance
                    // held in _availableCache; unmatched requests are skipped without error.
                    PowerMeterDeviceInfo matchingDeviceInfo = _availableCache.Where(meter => meter.Equals(powerMeterDeviceInfo)).FirstOrDefault();
                    
                    if (matchingDeviceInfo != null)
                    {
                        // Uses the options stored by the last GetAvailableAsync, as this method
                        // takes none from its caller.
                        _connectToSelectedDevice(
                            matchingDeviceInfo,
                            ref result,
                            startAll: powerMeterDeviceInfo == manufacturerGroup.First(),
                            options: _options);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Connects one cached device, with start deciding whether StartAll runs on the new
        /// instance; an unmatched request yields an empty Meters list rather than an exception.
        /// </summary>
        public static async Task<ConnectionResult> CreateAsync(PowerMeterDeviceInfo powerMeterDeviceInfo, bool start = true, CancellationToken cancellationToken = default)
        {
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);

            PowerMeterDeviceInfo matchingDeviceInfo = _availableCache.Where(meter => meter.Equals(powerMeterDeviceInfo)).FirstOrDefault();
            ConnectionResult result = new ConnectionResult();

            if (matchingDeviceInfo != null)
            {
                _connectToSelectedDevice(matchingDeviceInfo, ref result, start, _options);
            }

            return result;
        }
    }
}
