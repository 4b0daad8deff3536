using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PropertyChanged;
using Cyotek.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PowerMeters
{
    /// <summary>
    /// PropertyChanged.Fody weaves change notification into the property setters at build time. The
    /// handwritten setters therefore contain only storage and equality checks.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public abstract class PowerMeterBase : INotifyPropertyChanged
    {
        // the currently plugged power meter wrappers are handled through static fields

        /// <summary>
        /// idle means initialized but not running acquisition
        /// </summary>
        protected static List<PowerMeterDeviceInfo> idleDevices;

        /// <summary>
        /// running means initialized and running acquisition
        /// </summary>
        protected static List<PowerMeterDeviceInfo> runningDevices;

        /// <summary>
        /// This flag is per instance, while the device lists are shared by all instances.
        /// </summary>
        bool areAllOpened;

        // public stuff:



        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler NewMeasurementAvailable;

        public event EventHandler DeviceInfoReloaded;

        public event EventHandler DeviceUnpluggedOrError;

        public event EventHandler DeviceStopped;

        /// <summary>
        /// The power meter model according to the wrapper used. In some cases this may not be
        /// enough to access some of the functions of a given device.
        /// </summary>
        public string ManufacturerName {get; private set;}

        /// <summary>
        /// The serial number of the device.
        /// </summary>
        public string SerialNumber { get; private set; }

        List<powerRange> powerRanges = new List<powerRange>();
        /// <summary>
        /// Power ranges as a list of user-friendly representations of the maximum power for each range, as obtained from the driver.
        /// </summary>
        public List<powerRange> PowerRanges
        {
            get => powerRanges;
            private set
            {
                powerRanges = value;
            }
        }

        List<Filter> filters = new List<Filter>();
        /// <summary>
        /// Filters available for quick access, by alphabetical order.
        /// Some power meters may have more filters available for selection, but not for quick access.
        /// </summary>
        public List<Filter> Filters
        {
            get => filters;
            private set
            {
                filters = value;
            }
        }

        /// <summary>
        /// Sets whether the device has more than one option for filtering.
        /// </summary>
        public bool HasFilters { get => Filters.Count > 1; }

        List<string> wavelengthRanges = new List<string>();
        /// <summary>
        /// Wavelength ranges as a list of user-friendly representations of the operation wavelengths for each range, as obtained from the driver.
        /// </summary>
        public List<string> WavelengthRanges
        {
            get => wavelengthRanges;
            private set
            {
                wavelengthRanges = value;
            }
        }

        bool isAvailable;
        /// <summary>
        /// Returns true when a device is plugged and/or configured for measurement.
        /// Returns false when unplugged after being plugged, or if there is any communication error with a plugged device.
        /// </summary>
        public bool IsAvailable
        {
            get => isAvailable;
            protected set
            {
                if (isAvailable == value) return;
                isAvailable = value;
            }
        }

        // private stuff:
        int activePowerRange;
        /// <summary>
        /// Index of the current power range being used. Is set to -1 when disconnecting.
        /// </summary>
        protected int _ActivePowerRange
        {
            get => activePowerRange;
            set
            {
                if (activePowerRange == value) return;
                activePowerRange = value;
            }
        }

        int activeWavelengthRange;
        /// <summary>
        /// Index of the current wavelength range being set. Is set to -1 when disconnecting.
        /// </summary>
        protected int _ActiveWavelengthRange
        {
            get => activeWavelengthRange;
            set
            {
                if (activeWavelengthRange == value) return;
                activeWavelengthRange = value;
            }
        }

        int activeFilterIndex;
        /// <summary>
        /// Index of the current filter being used. Is set to -1 when disconnecting.
        /// </summary>
        protected int _ActiveFilterIndex
        {
            get => activeFilterIndex;
            set
            {
                if (activeFilterIndex == value) return;
                activeFilterIndex = value;
            }
        }

        bool isExternalTriggerSupported;
        /// <summary>
        /// Sets whether the current device supports external triggers.
        /// </summary>
        public bool IsExternalTriggerSupported
        {
            get => isExternalTriggerSupported;
            set
            {
                if (isExternalTriggerSupported == value) return;
                isExternalTriggerSupported = value;
            }
        }

        bool isTriggerExternal;
        /// <summary>
        /// Sets whether the current device uses external triggers.
        /// </summary>
        public bool IsTriggerExternal
        {
            get => isTriggerExternal;
            set
            {
                if (isTriggerExternal == value) return;
                isTriggerExternal = value;
            }
        }

        /// <summary>
        /// Sets whether the current device needs the user to indicate laser repetition rate. May be required for appropriate Thermopile measurements.
        /// </summary>
        public bool NeedsLaserRepetitionRate => RequiresLaserRepetitionRate;
        /// <summary>
        /// The private value representing the laser repetition rate in kHz. Used for property sync.
        /// </summary>
        protected double _LaserRepetitionRatekHz
        {
            get => laserRepetitionRatekHz;
            set
            {
                if (laserRepetitionRatekHz == value) return;
                laserRepetitionRatekHz = value;
            }
        }

        /// <summary>
        /// The laser repetition rate associated with the current power meter. Requires an appropriate Thermopile device.
        /// </summary>
        public double LaserRepetitionRatekHz
        {
            get => _LaserRepetitionRatekHz;
            set
            {
                // Zero and negative rates are ignored. The value is stored only when the device
                // needs a rate and accepts it.
                if (value > 0 && NeedsLaserRepetitionRate)
                    if (SetLaserRepetitionRate(value))
                        _LaserRepetitionRatekHz = value;
            }
        }

        /// <summary>
        /// Index of the current power range. A new value is kept only when it is within the list and the device accepts it.
        /// </summary>
        public int ActivePowerRange
        {
            get => _ActivePowerRange;
            set
            {
                // The bounds checks come before SetPowerRange, so the device is never asked for an
                // out-of-list index. The stored index changes only when the device accepts the new
                // one.
                if (value < PowerRanges.Count && value >= 0 && SetPowerRange(value))
                    _ActivePowerRange = value;
            }
        }

        /// <summary>
        /// Index of the current filter. A new value is kept only when it is within the list and the device accepts it.
        /// </summary>
        public int ActiveFilterIndex
        {
            get => _ActiveFilterIndex;
            set
            {
                if (value < Filters.Count && value >= 0 && SetFilterIndex(value))
                    _ActiveFilterIndex = value;
            }
        }

        /// <summary>
        /// Index of the current wavelength range. A new value is kept only when it is within the list and the device accepts it.
        /// </summary>
        public int ActiveWavelengthRange
        {
            get => _ActiveWavelengthRange;
            set
            {
                if (value < WavelengthRanges.Count && value >= 0 && SetWavelengthRange(value))
                    _ActiveWavelengthRange = value;
            }
        }

        // derived protected abstract methods that need to be implemented:


        
        /// <summary>
        /// Sets the power range of the current device using the index as in Thorlabs' driver
        /// </summary>
        protected abstract bool SetPowerRange(int index);
        
        /// <summary>
        /// Sets the wavelength range of the current device using the index as in Thorlabs' driver
        /// </summary>
        protected abstract bool SetWavelengthRange(int index);
        
        /// <summary>
        /// Sets the filter of the current device using the index as in Thorlabs' driver
        /// </summary>
        protected abstract bool SetFilterIndex(int index);

        /// <summary>
        /// Returns the power range index as known by the driver.
        /// </summary>
        protected abstract int GetPowerRange();
        /// <summary>
        /// Returns the wavelength range index as known by the driver. 
        /// </summary>
        protected abstract int GetWavelengthRange();
        /// <summary>
        /// Returns the filter index as known by the driver.
        /// </summary>
        protected abstract int GetFilterIndex();

        /// <summary>
        /// Returns a list of power measurements (in appropriate unit) representinng the maximum measurement power
        /// for each of the power ranges supported by the device.
        /// </summary>
        protected abstract List<string> GetPowerRangesMax();

        /// <summary>
        /// Returns a list of filter wavelength (acquired from the identification number; and very often just the maximum wavelength, such L39-400).
        /// </summary>
        protected abstract List<Filter> GetFilters();

        /// <summary>
        /// Returns a list of wavelength ranges associated with the device, as a user-friendly symbolic representation of the maximum wavelength for each range.
        /// </summary>
        protected abstract List<string> GetWavelengthRanges();

        /// <summary>
        /// Returns the serial number of all devices presently plugged and manageable by this wrapper.
        /// </summary>
        protected abstract List<string> GetSerialNumbers();

        /// <summary>
        /// Returns the friendly name of the wrapper (manufacturer).
        /// </summary>
        protected abstract string GetManufacturerName();

        /// <summary>
        /// Runs the OpenAll of any compatible device structure - it differs slightly among different brands but
        /// it should always be the first function to be run after creating a wrapper.
        /// </summary>
        protected abstract void OpenAllDevices();

        /// <summary>
        /// Returns the number of devices that the current wrapper supports
        /// </summary>
        protected abstract int GetNumberOfDevices();

        /// <summary>
        /// Starts the power meter using the wrappers from the specified manufacturer.
        /// Returns true if the serial number of the device is found as manageable by the wrapper,
        /// returns false otherwise.
        /// </summary>
        protected abstract bool StartPowerMeter(string SerialNumber);

        /// <summary>
        /// Basic stuff to set the device up so it can close without issues.
        /// </summary>
        protected abstract void GetReadyToStop();

        /// <summary>
        /// Closes the driver connection to the device, needs to be called before disposing a power meter wrapper
        /// </summary>
        protected abstract bool ClosePowerMeter(string SerialNumber);

        /// <summary>
        /// Instantiates the wrapper for the corresponding device; must be called before any other command is sent to the device.
        /// </summary>
        protected abstract void CreateWrapper();
        
        /// <summary>
        /// Gets rid of any wrapper, carefully freeing the use of any resources required.
        /// </summary>
        protected abstract void DisposeWrapper();

        protected abstract bool RequiresLaserRepetitionRate { get; }

        protected abstract bool SetLaserRepetitionRate(double repetitionRatekHz);
        double laserRepetitionRatekHz;

        public abstract PowerMeterMeasurementType UnitType { get; }

        public abstract PowerMeterDescription GetDeviceDescription();

        /// <summary>
        /// Retrieves power measurements as appropriate by the current device.
        /// </summary>
        protected abstract double? GetPower();

        /// <summary>
        /// Capacity of the dark-offset averaging buffer, which is the number of most recent raw
        /// readings averaged.
        /// </summary>
        int darkOffsetAveragingBufferSize = 70;
        CircularBuffer<double> darkOffsetAveragingBuffer;
        
        bool darkOffsetActive;
        /// <summary>
        /// Property which sets whether the dark offset is active or not. Don't use to set the dark offset power (use SetCurrentValueAsDark instead).
        /// </summary>
        protected bool _DarkOffsetActive
        {
            get => darkOffsetActive;
            set
            {
                if (darkOffsetActive == value) return;
                darkOffsetActive = value;
            }
        }
        /// <summary>
        /// Controls whether the dark offset is active or not, according to its current value. Use SetCurrentValueAsDark() to create a new offset value resulting from the moving average
        /// of a number below the average size (70). Use this property to set the dark offset not active, or set it active again without changing it's previously active value.
        /// </summary>
        public bool DarkOffsetActive
        {
            get => _DarkOffsetActive;
            set
            {
                if (DarkOffsetActive == value) return;

                _DarkOffsetActive = value;
            }
        }

        double darkOffsetPower;
        /// <summary>
        /// Returns the value used as dark offset for any measurements. Use SetCurrentValueAsDark() to set a new offset resulting from the recent moving average, or set it directly to any value you desire.
        /// </summary>
        public double DarkOffsetPower
        {
            get => darkOffsetPower;
            set
            {
                if (darkOffsetPower == value) return;
                darkOffsetPower = value;
            }
        }
        /// <summary>
        /// The new offset is the mean of the raw readings currently held, at most the last 70. With
        /// no buffer or an empty one it becomes 0. A NaN reading still in the buffer makes the mean
        /// NaN.
        /// </summary>
        public void SetCurrentValueAsDark(bool activateDarkOffset)
        {
            if (darkOffsetAveragingBuffer == null || darkOffsetAveragingBuffer.Size == 0)
            {
                DarkOffsetPower = 0;
            }
            else
            {
                // Size here is the number of stored readings, not the capacity.
                DarkOffsetPower = darkOffsetAveragingBuffer.Average();
            }
            if (activateDarkOffset)
            {
                DarkOffsetActive = true;
            }
        }

        double scaleFactor = 1.0;
        /// <summary>
        /// Property which sets or gets the value used as proportionality constant between photodiode response and power.
        /// </summary>
        public double ScaleFactor
        {
            get => scaleFactor;
            set
            {
                if (scaleFactor == value) return;
                scaleFactor = value;
            }
        }

        #region auxiliary functions
        /// <summary>
        /// Converts each driver range label to watts or joules, keeping one output per input so
        /// indices match the label list. For example, "2.5 mW" becomes 0.0025. A label the pattern
        /// does not match, or one that fails to parse, yields 0.
        /// </summary>
        private List<double> GetPowerEnergyRangesMaxes(List<string> powers)
        {
            var ret = new List<double>();

            // Matches a decimal number, an optional single whitespace, then lowercase ASCII
            // letters or the micro sign. Input is lowercased first.
            Regex rx = new Regex(@"([0-9]+[\.]?[0-9]*)(?:[\s]?)([a-zµ]+)");

            foreach (string value in powers)
            {
                var match = rx.Match(value.ToLowerInvariant());
                if (match.Success)
                {
                    try
                    {
                        var numberAsString = match.Groups[1].Value;
                        var unitAsString = match.Groups[2].Value.Trim();
                        var number = double.Parse(numberAsString, NumberStyles.Number, CultureInfo.InvariantCulture);
                        // An unrecognised unit leaves the number unscaled.
                        double convertedValue = number;
                        if (unitAsString == "mw" || unitAsString == "mj") convertedValue = number / 1000;
                        if (unitAsString == "w" || unitAsString == "j") convertedValue = number;
                        if (unitAsString == "µw" || unitAsString == "uw" || unitAsString == "µj" || unitAsString == "uj") convertedValue = number / 1000 / 1000;
                        if (unitAsString == "nw" || unitAsString == "nj") convertedValue = number / 1000 / 1000 / 1000;
                        ret.Add(convertedValue);
                    }
                    catch (Exception)
                    {
                        ret.Add(0);
                    }
                    continue;
                }
                ret.Add(0);
            }
            return ret;
        }

        /// <summary>
        /// Loads power measurement list as required, based on information from the device driver (typically the maximum range for each measurement range).
        /// </summary>
        private List<powerRange> CalcPowerRanges()
        {
            var ranges = GetPowerRangesMax();

            var powerRanges = new List<powerRange>();

            var rangeValues = GetPowerEnergyRangesMaxes(ranges);

            for (var i = 0; i < ranges.Count; i++)
            {
                // The lower bound of every range is always 0. Only the maximum comes from the
                // driver.
                powerRanges.Add(new powerRange { minValue = 0, maxValue = rangeValues[i], representation = ranges[i]});
            }

            return powerRanges;
        }
        #endregion

        // public methods to be provided:

        DateTimePrecise timeStamper = new DateTimePrecise(10L);
        public DateTimePrecise TimeStamper 
        { 
            get => timeStamper; 
            set
            {
                if (Object.Equals(timeStamper, value)) return;
                timeStamper = value;
            }
        }

        /// <summary>
        /// GetManufacturerName is abstract and is called from the base constructor, so it runs
        /// before the derived constructor body. Its implementation must not rely on fields that the
        /// derived constructor sets.
        /// </summary>
        public PowerMeterBase()
        {
            ManufacturerName = GetManufacturerName();

            // These lists are static in a non-generic base, so one pair is shared by every derived
            // wrapper. Only the first constructed instance creates them.
            if (idleDevices == null)
            {
                idleDevices = new List<PowerMeterDeviceInfo>();
            }

            if (runningDevices == null)
            {
                runningDevices = new List<PowerMeterDeviceInfo>();
            }
        }

        /// <summary>
        /// Starts by opening all power meters which are compatible with the current wrapper.
        /// Returns serial numbers that are managed by each specified driver.
        /// </summary>
        public List<PowerMeterDeviceInfo> StartAll()
        {
            var aux = new List<PowerMeterDeviceInfo>();
            // Once set, later calls on this instance return an empty list without querying the
            // driver. This holds even when no device was found and the wrapper was disposed.
            if (!areAllOpened)
            {
                CreateWrapper();
                OpenAllDevices();
                areAllOpened = true;
                // With no devices, the wrapper is released immediately and nothing is added to the
                // idle list.
                if (GetNumberOfDevices() < 1)
                {
                    DisposeWrapper();
                    return aux;
                }
                foreach (var SN in GetSerialNumbers())
                {
                    // Separate instances go to the shared idle list and to the caller, so the
                    // caller cannot alter the shared entries.
                    idleDevices.Add(new PowerMeterDeviceInfo
                    {
                        ManufacturerName = ManufacturerName,
                        SerialNumber = SN,
                    });
                    aux.Add(new PowerMeterDeviceInfo
                    {
                        ManufacturerName = ManufacturerName,
                        SerialNumber = SN,
                    });
                }
            }
            else
            {
                return aux;
            }
            return aux;
        }

        protected bool acqRunning = false;
        Task acqTask;
        CancellationTokenSource cts;

        /// <summary>
        /// Whether the acquisition loop is taking measurements. Can only be set to true while the device is initialized.
        /// </summary>
        public bool IsRunning
        {
            // Clearing this pauses the loop without stopping the device. While paused, the loop
            // polls every 50 ms.
            get => acqRunning;
            set
            {
                if (acqRunning == value) return;
                // Setting true is ignored unless the device is initialized.
                acqRunning = IsInitialized ? value : false;
            }
        }

        bool isInitialized;
        /// <summary>
        /// Whether the device has been started and not yet stopped.
        /// </summary>
        public bool IsInitialized
        {
            get => isInitialized;
            private set
            {
                if (isInitialized == value) return;
                isInitialized = value;
            }
        }

        /// <summary>
        /// Initializes the device and starts the acquisition loop.
        /// Returns false if the device could not be started.
        /// </summary>
        public bool InitializeDevice(string SN)
        {
            SerialNumber = SN;
            var started = StartPowerMeter(SN);
            if (started)
            {
                // A device that needs a repetition rate starts at 1 kHz. This goes through the
                // device-setting path.
                if (NeedsLaserRepetitionRate) LaserRepetitionRatekHz = 1;
                // Offset and scale are reset to neutral on every start, so a reused instance does
                // not carry over a previous calibration.
                DarkOffsetPower = 0;
                ScaleFactor = 1;
                // A fresh buffer on every start keeps readings from an earlier session out of the
                // dark average. The true argument lets new readings overwrite the oldest once 70
                // are held.
                darkOffsetAveragingBuffer = new CircularBuffer<double>(darkOffsetAveragingBufferSize, true);
                IsAvailable = true;
                SerialNumber = SN;
                // The serial moves from the idle list to the running list. StopDevice relies on
                // the running list to decide when the wrapper can be disposed.
                idleDevices.RemoveAll(x => x.SerialNumber == SN);
                runningDevices.Add(new PowerMeterDeviceInfo { ManufacturerName = ManufacturerName, SerialNumber = SN });
                ReloadDeviceInfo();
                // A cancelled token source cannot be reused, so each start gets a new one.
                cts = new CancellationTokenSource();
                acqRunning = true;
                // Must be true before the loop starts, because IsRunning refuses true while not
                // initialized.
                IsInitialized = true;
                // The loop runs on a thread-pool task, so every event and property change it
                // raises fires on that thread. Handlers that touch a UI must marshal back to it.
                // Because the token is passed to StartNew, a task cancelled before it is scheduled
                // never runs.
                acqTask = Task.Factory.StartNew(() =>
                {
                    while (!cts.Token.IsCancellationRequested)
                    {
                        if (acqRunning)
                        {
                            double? powerValue = GetPower();
                            if (powerValue != null)
                            {
                                // A NaN reading marks over-range. It is still stored and
                                // propagated like any other value.
                                IsOverRange = double.IsNaN((double)powerValue);
                                // The buffer holds raw readings, taken before the dark offset and
                                // the scale factor are applied.
                                darkOffsetAveragingBuffer.Put((double)powerValue);
                                LastMeasuredPowerRaw = (double)powerValue;
                                // Offset is subtracted before scaling. For example, raw 5.0 with
                                // dark 0.2 and scale 2 gives 2 × (5.0 − 0.2) = 9.6.
                                LastMeasuredPower = ScaleFactor * ((double)powerValue - (DarkOffsetActive ? DarkOffsetPower : 0));
                                // Remote devices carry their own timestamp, which is used as
                                // received instead of the local clock.
                                if (this is PowerMeters.aRemotePowerMeterV3)
                                    LastMeasuredPowerTimeStamp = (this as PowerMeters.aRemotePowerMeterV3).lastMeasuredPowerTimeStampAsReceived;
                                else
                                    LastMeasuredPowerTimeStamp = TimeStamper.Now;
                                if(NewMeasurementAvailable != null)
                                    NewMeasurementAvailable.Invoke(this, null);
                            }
                            else
                            {
                                // A null reading means the device was unplugged or failed.
                                // Clearing acqRunning first stops further GetPower calls.
                                // StopDevice then cancels this loop's own token, so the loop exits
                                // after this iteration.
                                acqRunning = false;
                                IsAvailable = false;
                                if (DeviceUnpluggedOrError != null)
                                    DeviceUnpluggedOrError.Invoke(this, null);
                                StopDevice(true);
                            }
                        }
                        // The sleep applies only while paused. While running, GetPower is called
                        // back to back, so the sampling rate is set entirely by how long GetPower
                        // blocks.
                        if (!acqRunning)
                            if (!cts.Token.IsCancellationRequested)
                                Thread.Sleep(50);
                    }
                }, cts.Token);
            }
            return started;
        }

        /// <summary>
        /// Last power measurement taken, subject to dark offset, in appropriate user-friendly unit.
        /// </summary>
        double lastMeasuredPower;
        /// <summary>
        /// Last power measurement taken, not subject to dark offset, in appropriate user-friendly unit.
        /// </summary>
        double lastMeasuredPowerRaw;

        /// <summary>
        /// Last power measurement taken, subject to dark offset and scale factor, in appropriate user-friendly unit.
        /// </summary>
        public double LastMeasuredPower
        {
            get => lastMeasuredPower;
            private set
            {
                if (lastMeasuredPower == value) return;
                lastMeasuredPower = value;
            }
        }

        DateTime lastMeasuredPowerTimeStamp;
        /// <summary>
        /// Time at which the last power measurement was taken.
        /// </summary>
        public DateTime LastMeasuredPowerTimeStamp
        {
            get => lastMeasuredPowerTimeStamp;
            private set
            {
                if (DateTime.Equals(lastMeasuredPowerTimeStamp, value)) return;
                lastMeasuredPowerTimeStamp = value;
            }
        }

        bool isOverRange;
        /// <summary>
        /// True when the last measurement was out of the current range.
        /// </summary>
        public bool IsOverRange
        {
            get => isOverRange;
            private set
            {
                if (isOverRange == value) return;
                isOverRange = value;
            }
        }

        /// <summary>
        /// Last power measurement taken, not subject to dark offset, in appropriate user-friendly unit.
        /// </summary>
        public double LastMeasuredPowerRaw
        {
            get => lastMeasuredPowerRaw;
            private set
            {
                if (lastMeasuredPowerRaw == value) return;
                lastMeasuredPowerRaw = value;
            }
        }

        /// <summary>
        /// Resets certain indexes and gets information back from the device.
        /// </summary>
        protected void ReloadDeviceInfo()
        {
            // The private index fields are written directly, bypassing the range check in the
            // public setters. If the steps below leave a list empty or the device rejects an
            // index, the index stays at -1.
            PowerRanges = null;
            WavelengthRanges = null;
            _ActivePowerRange = -1;
            _ActiveWavelengthRange = -1;
            
            PowerRanges = CalcPowerRanges();
            Filters = GetFilters();
            WavelengthRanges = GetWavelengthRanges();
            // Assigning -1 through the public setter is always rejected by its range check. The -1
            // set above is what actually remains.
            if (PowerRanges.Count == 0)
                ActivePowerRange = -1;
            else
            {
                var powerRange = GetPowerRange();
                // A driver index of -1 is treated as unknown. Range 0 is then chosen and pushed to
                // the device through SetPowerRange.
                if (powerRange == -1)
                    ActivePowerRange = 0;
                else
                    ActivePowerRange = powerRange;
            }
            if (WavelengthRanges.Count == 0)
                ActiveWavelengthRange = -1;
            else
            {
                var wavelengthRange = GetWavelengthRange();
                if (wavelengthRange == -1)
                    ActiveWavelengthRange = 0;
                else
                    ActiveWavelengthRange = wavelengthRange;
            }
            if (Filters.Count == 0)
                ActiveFilterIndex = -1;
            else
            {
                var filterIndex = GetFilterIndex();
                if (filterIndex == -1)
                    ActiveFilterIndex = 0;
                else
                    ActiveFilterIndex = filterIndex;
            }
            if(DeviceInfoReloaded != null)
                DeviceInfoReloaded.Invoke(this, null);
        }

        /// <summary>
        /// Stops device, setting IsInitialized flags to false.
        /// Tries to dispose the wrapper if no other compatible power meters are being used.
        /// </summary>
        public void StopDevice(bool disposeIfDone)
        {
            if (IsInitialized)
            {
                // IsInitialized is cleared first, so a second call skips this block. This includes
                // the call made from inside the acquisition loop.
                IsInitialized = false;
                IsAvailable = false;
                // Cancelling signals the loop to exit. Unless called from the loop itself, the loop
                // is awaited so a GetPower call in progress finishes before the device is closed.
                cts.Cancel();
                if (acqTask != null && Task.CurrentId != acqTask.Id)
                {
                    try
                    {
                        acqTask.Wait();
                    }
                    catch (AggregateException)
                    {
                    }
                }
                GetReadyToStop();
                ClosePowerMeter(SerialNumber);
                runningDevices.RemoveAll(x => x.SerialNumber == SerialNumber);
                if (DeviceStopped != null)
                    DeviceStopped.Invoke(this, null);
            }
            // Only when no device in the shared running list remains are the idle devices closed
            // and the wrapper disposed.
            if (runningDevices.Count == 0 && disposeIfDone)
            {
                for (var i = 0; i < idleDevices.Count(); i++)
                {
                    var closeSucceeded = ClosePowerMeter(idleDevices[i].SerialNumber);
                    if (closeSucceeded)
                    {
                        // Stepping back after RemoveAt keeps the next entry from being skipped.
                        // Entries that fail to close stay in the idle list, but the wrapper is
                        // disposed anyway.
                        idleDevices.RemoveAt(i);
                        i--;
                    }
                }
                DisposeWrapper();
            }
        }
    }
}
