using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PostSharp.Patterns.Diagnostics;

namespace Mint.Services
{
    /// <summary>
    /// Settings for restoring configuration files
    /// </summary>
    [DataContract]
    public class ConfigurationRestoreSettings
    {
        /// <summary>
        /// Private setters still work with DataContractSerializer, which assigns data members by
        /// reflection.
        /// </summary>
        [DataMember]
        public List<string> FilesToRestore { get; private set; } = new List<string>();

        [DataMember]
        public string CommitSha { get; set; } = "";
    }

    /// <summary>
    /// Both lists start empty when built in code. After deserialization, a list absent from the
    /// message is null.
    /// </summary>
    [DataContract]
    public class ConfSourceControlHistory
    {
        [DataMember]
        public List<ConfSourceControlCommit> Entries { get; private set; } = new List<ConfSourceControlCommit>();

        [DataMember]
        public List<ConfSourceControlFileChanges> UnCommitedChanges { get; private set; } = new List<ConfSourceControlFileChanges>();

        /// <summary>
        /// Stores the given lists without copying, so later changes to them show here, and null
        /// stays null.
        /// </summary>
        public ConfSourceControlHistory(List<ConfSourceControlCommit> entries, List<ConfSourceControlFileChanges> unCommitedChanges)
        {
            Entries = entries;
            UnCommitedChanges = unCommitedChanges;
        }

        public ConfSourceControlHistory()
        {
        }
    }

    [DataContract]
    public class ConfSourceControlCommit
    {
        [DataMember]
        public string CommitSHA { get; set; }

        [DataMember]
        public DateTime Time { get; set; }

        [DataMember]
        public string Description { get; set; }
    }

    [DataContract]
    public class ConfSourceControlCommitFullInfo : ConfSourceControlCommit
    {
        /// <summary>
        /// This is not a data member, so it is recomputed on the receiving side from Changes. It
        /// throws if Changes is null.
        /// </summary>
        public bool HasAnyJsonChanges => Changes.Any();

        [DataMember]
        public List<ConfSourceControlFileChanges> Changes { get; set; } = new List<ConfSourceControlFileChanges>();
    }

    [DataContract]
    public class ConfSourceControlFileChanges
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string Additions { get; set; }

        [DataMember]
        public string Deletions { get; set; }
    }


    [DataContract]
    public class SmoothWavelengthSetterResult
    {
        /// <summary>
        /// IsSuccess defaults to false, while the max-speed result below defaults to true. Members
        /// absent from a message are false in both, since initializers are skipped on
        /// deserialization.
        /// </summary>
        [DataMember]
        public bool IsSuccess { get; set; }
        [DataMember]
        public string ErrorMessage { get; set; } = "";
        [DataMember]
        public bool CantSetWavelength { get; set; } = false;
    }

    [DataContract]
    public class SmoothWavelengthSetterMaxSpeedCalculationResult
    {
        [DataMember]
        public double MaxSpeed { get; set; }
        [DataMember]
        public bool IsSuccess { get; set; } = true;
        [DataMember]
        public string LimitingFactorErrorMessage { get; set; } = "";
    }

    [DataContract]
    public class SmoothWavelengthSetterCalculatorParams
    {
        /// <summary>
        /// Interaction (required)
        /// </summary>
        [DataMember]
        public string Interaction { get; set; }

        [DataMember]
        public double StartWavelength { get; set; }

        [DataMember]
        public double EndWavelength { get; set; }

        /// <summary>
        /// Defines maximum error of real wavelength setting from expected value, in percents (default is 3%, which is really pretty high)
        /// </summary>
        [DataMember]
        public double MaxSpeedError { get; set; } = 0.03;
        /// <summary>
        /// Defines maximum error of position on the wavelength setting complete
        /// </summary>
        [DataMember]
        public double MaxMotorPositionError { get; set; } = 16;

        [DataMember]
        public double CustomWavelengthStepSize { get; set; } = 0;

        /// <summary>
        /// When this option is set, wavelength setting is done without considerations of the wavelength motor-separation field, and speed is selected
        /// for all movers equal to master one
        /// </summary>
        /// <value>Disabled by default</value>
        [DataMember]
        public bool IgnoreSeparationConfiguration { get; set; } = false;

        /// <summary>
        /// Enables debug info collection, such as positions of actual and expected motor positions in time 
        /// </summary>
        [DataMember]
        public bool CollectMotorPositionsDebugInfo { get; set; } = false;

        /// <summary>
        /// The data contract serializer makes the object without running the initializers above,
        /// so a request that leaves these members out gets their defaults here.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            MaxSpeedError = 0.03;
            MaxMotorPositionError = 16;
        }
    }

    /// <summary>
    /// Parameters of wavelength setting
    /// </summary>
    [DataContract]
    public class SmoothWavelengthSetterParams : SmoothWavelengthSetterCalculatorParams
    {
        [DataMember]
        public double NanometersPerSeconds { get; set; }

        /// <summary>
        /// Number of wavelength repeats (while its not implemented very safe, and recommended to use value lower than 5)
        /// </summary>
        [DataMember]
        public int Repeats { get; set; } = 1;

        [DataMember]
        public bool SelectMaxSpeedFastOnServerSide { get; set; } = false;

        [OnDeserializing]
        private void SetRepeatsDefault(StreamingContext context)
        {
            Repeats = 1;
        }
    }

    [DataContract]
    public class SmoothWavelengthSetterStatus
    {
        [DataMember]
        public bool IsRunning { get; set; }
        [DataMember]
        public bool IsStopScheduled { get; set; }
        [DataMember]
        public int RepeatsLeft { get; set; }
        [DataMember]
        public double NanometersPerSecondIncludingStartStop { get; set; }
    }

    [DataContract]
    public class SmoothWavelengthSettingMotorsDebugInfo
    {
        [DataMember]
        public int MasterMotorIndex { get; set; }
        [DataMember]
        public bool IsForwardDirection { get; set; }
        [DataMember]
        public bool IgnoreSeparationConfiguration { get; set; }

        [DataMember]
        public List<DateTime> Times { get; private set; } = new List<DateTime>();
        [DataMember]
        public List<List<double>> TheoreticalMotorPositionsOnTime { get; private set; } = new List<List<double>>();
        [DataMember]
        public List<List<double>> ActualMotorPositionsOnTime { get; private set; } = new List<List<double>>();
        [DataMember]
        public List<int> MotorIndexes { get; private set; } = new List<int>();
        //That's not saved to JSON, because its calculated at the end of method
        public List<double> OvershootsOnStop { get; private set; } = new List<double>();

        /// <summary>
        /// Leaves all lists empty. DataContractSerializer runs neither constructor nor
        /// initializers, so after deserialization OvershootsOnStop is null.
        /// </summary>
        public SmoothWavelengthSettingMotorsDebugInfo()
        {

        }

        /// <summary>
        /// Builds parallel lists: position i in MotorIndexes, in both position series and in
        /// OvershootsOnStop refers to the same motor. Example: motors {2, 5} with capacity 1000
        /// give two inner lists of capacity 1000 each and OvershootsOnStop {NaN, NaN}.
        /// </summary>
        public SmoothWavelengthSettingMotorsDebugInfo(List<int> motorIndexes, int initialCapacity, int masterMotorIndex, bool isDirectionForward)
        {
            MasterMotorIndex = masterMotorIndex;
            IsForwardDirection = isDirectionForward;
            foreach (var motor in motorIndexes)
            {
                MotorIndexes.Add(motor);
                TheoreticalMotorPositionsOnTime.Add(new List<double>(initialCapacity));
                ActualMotorPositionsOnTime.Add(new List<double>(initialCapacity));
                // NaN marks an overshoot not yet calculated.
                OvershootsOnStop.Add(double.NaN);
            }

            // Preallocates Times to match the per-motor series. IgnoreSeparationConfiguration is
            // not set here and stays false.
            Times.Capacity = initialCapacity;

        }
    }

    /// <summary>
    /// Additional settings, that can be passed when stopping wavelength setting
    /// </summary>
    [DataContract]
    public class FinishSettingWavelengthOptions
    {
        /// <summary>
        /// Restore signal shutter state to state, it was before start of wavelength setting
        /// </summary>
        [DataMember]
        public bool RestoreShutter { get; set; }
    }
}
