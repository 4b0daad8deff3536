/*
 * Exposes one PowerMeterBase device through a WCF REST host and a push Server, and announces both
 * through a UDP beacon. The constructor picks two adjacent free TCP ports, fills the beacon
 * description, and creates the push Server on the second port. Start checks and requests rights,
 * opens the REST host and firewall rules, and, once the host exists, creates the beacon and
 * subscribes to device events. REST GET calls and pushed updates build their payloads through the
 * same snapshot methods, while REST PUT calls write directly to device properties. Dispose undoes
 * what Start set up.
 */
using LANVIZO;
using LANVIZO.Transport.EasyTCP;
using PowerMeters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using UdpLocatorV2;
using Utils;

namespace PowerMeters
{
    /// <summary>
    /// Defines the REST contract served under the "V2" sub-address; the PUT operations have no
    /// parameter in their UriTemplate, so WCF reads the value from the request body.
    /// </summary>
    [ServiceContract]
    public interface IRemotePowerMeterServerV3
    {
        [OperationContract]
        [WebGet(UriTemplate = "/Info")]
        [Description("Gets all information about power meter.")]
        powerMeterInfo GetPowerMeterInfo();

        [OperationContract]
        [WebGet(UriTemplate = "/PowerData")]
        [Description("Gets last measurement power data with acquisition parameters.")]
        powerMeterMeasurement GetPowerData();

        [OperationContract]
        [WebInvoke(UriTemplate = "/PowerRangeIndex", Method = "PUT")]
        [Description("Sets power range (0-n).")]
        void SetPowerRangeIndex(int index);

        [OperationContract]
        [WebInvoke(UriTemplate = "/WavelengthRangeIndex", Method = "PUT")]
        [Description("Sets wavelength range (0-n).")]
        void SetWavelengthRangeIndex(int index);

        [OperationContract]
        [WebInvoke(UriTemplate = "/FilterIndex", Method = "PUT")]
        [Description("Sets active filter index (0-n).")]
        void SetFilterIndex(int index);

        [OperationContract]
        [WebInvoke(UriTemplate = "/DarkOffsetActive", Method = "PUT")]
        [Description("Sets whether dark offset for measured power value is active or not.")]
        void SetDarkOffsetActive(bool active);

        [OperationContract]
        [WebInvoke(UriTemplate = "/ScaleFactor", Method = "PUT")]
        [Description("Sets power scale factor (multiplier).")]
        void SetPowerScaleFactor(double scaleFactor);

        [OperationContract]
        [WebInvoke(UriTemplate = "/LaserRepetitionRateKHz", Method = "PUT")]
        [Description("Sets repetition rate of measured laser source. Used only with FODE photodiode.")]
        void SetLaserRepetitionRateKHz(double repetitionRateKHz);

    }

    /// <summary>
    /// One instance, the one passed to the host, handles every request, and with no synchronization
    /// context the calls run on host threads, possibly at the same time as device event handlers
    /// that read the same Device.
    /// </summary>
    [ServiceBehavior(
    InstanceContextMode = InstanceContextMode.Single
    , IncludeExceptionDetailInFaults = true
    , UseSynchronizationContext = false
    )]
    public class RemotePowerMeterServerV3 : IDisposable, IRemotePowerMeterServerV3
    {
        private bool disposedValue;
        private WebServiceHost RestServer { get; set; }

        RemotePowerMeterDiscoveryDescriptionV3 BeaconDescription { get; set; }
        /// <summary>
        /// Marks the meter as a Geco-based diode and also hides it from power clients; like the
        /// next two setters, it edits the description object that Start later hands to the beacon.
        /// </summary>
        public void SetIsGecoBased()
        {
            BeaconDescription.IsGecoDiode = true;
            BeaconDescription.IsOfNoInterestForPowerClients = true;
        }

        public void SetCronusInternalIndex(int index)
        {
            BeaconDescription.CronusInternalMeterIndex = index;
        }

        public void IsOfNoInterestForPowerClients()
        {
            BeaconDescription.IsOfNoInterestForPowerClients = true;
        }

        /// <summary>
        /// Port is automatically assigned from free pool of ports (beginning with 52568). 
        /// portOffset will assist with generating class that does not overlap in ports (use it if you create multiple instances of this class).
        /// </summary>
        public RemotePowerMeterServerV3(PowerMeterBase device, int portOffset = 0)
        {
            this.Device = device;
            RestStartinPortOffset = portOffset;
            int startPort = 0;
            var usedPorts = RESTHostHelpers.GetUsedTCPPorts();
            // Takes the first port i where both i and i+1 are free; for example, with offset 2 and
            // used ports 52570 and 52572, 52570 is taken, 52571 is rejected because 52572 is
            // taken, 52572 is taken, and 52573 gives REST 52573 and pusher 52574.
            for (int i = RestStartingPort + RestStartinPortOffset; i < RestStartingPort + RestStartinPortOffset + 9000; i++)
            {
                if (!usedPorts.Contains(i) && !usedPorts.Contains(i + 1))
                {
                    startPort = i;
                    break;
                }
            }

            // If all 9000 candidates fail, startPort stays 0, and both ports are derived from that
            // 0.
            RestPort = startPort;

            // RestSubAddress has to match the subAddress that Start registers; DataPusherPort is
            // the i+1 that the scan checked was free.
            BeaconDescription = new RemotePowerMeterDiscoveryDescriptionV3()
            {
                ManufacturerName = device.ManufacturerName,
                SerialNumber = device.SerialNumber,
                RestSubAddress = "V2",
                RestPort = startPort,
                DataPusherPort = startPort + 1
            };

            Server = new Server(BeaconDescription.DataPusherPort, this.Lanvizo);
        }

        public int RestPort { get; }
        PowerMeterBase Device { get; }

        public bool AlwaysAskForPermissionsIfMissing { get; set; } = true;
        /// <summary>
        /// Built from the static PushedTypes table before the constructor body runs, so Server
        /// receives it ready; the uint keys tag the three types that can be pushed.
        /// </summary>
        LANVIZOReaderWriter_ProtoBuf Lanvizo { get; } = new LANVIZOReaderWriter_ProtoBuf(PushedTypes);
        public static Dictionary<uint, Type> PushedTypes = new Dictionary<uint, Type> {
            { 1, typeof(powerMeterMeasurement) },
            { 2, typeof(powerMeterInfo) },
            { 3, typeof(PowerMeterDescription) }
        };

        #region Rest and existance related stuff
        UdpServiceSender Beacon { get; set; }

        /// <summary>
        /// Used when automatically acquiring ports.
        /// </summary>
        private int RestStartingPort => 52568;

        /// <summary>
        /// Used when automatically acquiring ports.
        /// </summary>
        public int RestStartinPortOffset { get; private set; }

        public void Start()
        {
            string subAddress = "V2";
            // The checks are chained, so each later and slower check runs only while the earlier
            // ones have found nothing missing.
            var missingRestRights = RESTHostHelpers.CheckIfPermissionsAreMissing(BeaconDescription.RestPort, subAddress); // first long check if REST port is not already takes or there are no permissions
            if (!missingRestRights)
                missingRestRights = !RESTHostHelpers.CheckIfTCPPortRightsHasDirectionIn(BeaconDescription.DataPusherPort); // unlikely to have ports exhasted but for consistency.
            if (!missingRestRights)
                missingRestRights = !RESTHostHelpers.CheckIfThisApplicationHasRights(); // second long check if permissions are missing


            // Proceeds when no rights are missing, or when rights are missing and the caller
            // allows asking for them or the user is an admin; otherwise nothing is started, and no
            // beacon or event handlers exist.
            if ((missingRestRights && (this.AlwaysAskForPermissionsIfMissing || RESTHostHelpers.HasThisUserAdminRights())) || !missingRestRights)
            {
                this.RestServer = RESTHostHelpers.InitializeAndStartWebServiceHost(BeaconDescription.RestPort, subAddress, this, typeof(IRemotePowerMeterServerV3), null);

                // These firewall calls run whether or not the REST host came up.
                RESTHostHelpers.AllowThisAPplicationThroughFirewall();
                RESTHostHelpers.AllowTCPPortTroughFirewallDirectionIn(BeaconDescription.RestPort);
                RESTHostHelpers.AllowTCPPortTroughFirewallDirectionIn(BeaconDescription.DataPusherPort);

                // The beacon and the device subscriptions depend on a running REST host, so a
                // failed host leaves the meter unannounced and pushes nothing.
                if (this.RestServer != null)
                {
                    Beacon = new UdpServiceSender(this.BeaconDescription);
                    Device.NewMeasurementAvailable += Device_newMeasurementAvailable;
                    Device.DeviceInfoReloaded += Device_deviceInfoReloaded;
                    Device.DeviceStopped += Device_deviceStopped;
                }
            }
        }

        private void Device_deviceInfoReloaded(object sender, EventArgs e)
        {
            // Skips building a snapshot when no client is connected to the push Server.
            if(Server.ConnectedClientsCount > 0)
                Server.SendDataToAllClients(_GetPowerMeterInfo());
        }

        private void Device_newMeasurementAvailable(object sender, EventArgs e)
        {
            if(Server.ConnectedClientsCount>0)
                Server.SendDataToAllClients(GetPowerWithInfo());
        }

        /// <summary>
        /// Shared by REST GetPowerData and by pushes, so both see the same fields; measuredValue is
        /// the raw reading, and the scale factor and dark offset are sent alongside it.
        /// </summary>
        private powerMeterMeasurement GetPowerWithInfo()
        {
            return new powerMeterMeasurement()
            {
                activePoweRange = Device.ActivePowerRange,
                activeWavelengtRange = Device.ActiveWavelengthRange,
                isOverRange = Device.IsOverRange,
                measuredValue = Device.LastMeasuredPowerRaw,
                darkOffsetActive = Device.DarkOffsetActive,
                scaleFactor = Device.ScaleFactor,
                darkOffsetPower = Device.DarkOffsetPower,
                repetitionRatekHz = Device.LaserRepetitionRatekHz,
                lastMeasurementTimestamp = Device.LastMeasuredPowerTimeStamp
            };
        }

        private void Device_deviceStopped(object sender, EventArgs e)
        {
        }

        #endregion

        #region Server

        /// <summary>
        /// Public, so it can be called directly as well as through REST.
        /// </summary>
        public void SetFilterIndex(int index)
        {
            Device.ActiveFilterIndex = index;
        }

        powerMeterInfo IRemotePowerMeterServerV3.GetPowerMeterInfo()
        {
            return _GetPowerMeterInfo();
        }

        /// <summary>
        /// Shared by REST GetPowerMeterInfo and by the push on DeviceInfoReloaded;
        /// hasWavelengthCalibration is always sent as false here.
        /// </summary>
        powerMeterInfo _GetPowerMeterInfo()
        {
            return new powerMeterInfo()
            {
                isAvailable = Device.IsAvailable,
                powerRanges = Device.PowerRanges,
                wavelengthRanges = Device.WavelengthRanges,
                Filters = Device.Filters,
                activeFilterIndex = Device.ActiveFilterIndex,
                activePoweRange = Device.ActivePowerRange,
                activeWavelengtRange = Device.ActiveWavelengthRange,
                hasWavelengthCalibration = false,
                needsRepetitionRate = Device.NeedsLaserRepetitionRate,
                unitType = Device.UnitType,
                Description = Device.GetDeviceDescription()
            };
        }


        powerMeterMeasurement IRemotePowerMeterServerV3.GetPowerData()
        {
            return GetPowerWithInfo();
        }

        /// <summary>
        /// The index is forwarded without a range check here, so the device's setter decides what
        /// out-of-range values do.
        /// </summary>
        void IRemotePowerMeterServerV3.SetPowerRangeIndex(int index)
        {
            Device.ActivePowerRange = index;
        }

        void IRemotePowerMeterServerV3.SetWavelengthRangeIndex(int index)
        {
            Device.ActiveWavelengthRange = index;
        }


        void IRemotePowerMeterServerV3.SetDarkOffsetActive(bool active)
        {
            Device.DarkOffsetActive = active;
        }

        void IRemotePowerMeterServerV3.SetPowerScaleFactor(double scaleFactor)
        {
            Device.ScaleFactor = scaleFactor;
        }

        void IRemotePowerMeterServerV3.SetLaserRepetitionRateKHz(double repetitionRateKHz)
        {
            Device.LaserRepetitionRatekHz = repetitionRateKHz;
        }

        /// <summary>
        /// Stops the beacon first, unsubscribes before disposing Server so that later device events
        /// do not push into it, and then aborts the REST host; Device belongs to the caller and is
        /// not disposed, and disposedValue makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    Beacon?.Dispose();
                    Device.NewMeasurementAvailable -= Device_newMeasurementAvailable;
                    Device.DeviceInfoReloaded -= Device_deviceInfoReloaded;
                    Device.DeviceStopped -= Device_deviceStopped;
                    Server?.Dispose();
                    RestServer?.Abort();
                }

                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        Server Server { get; }
        #endregion
    }
}
