/*
 * Defines the serializable state of an optical system and the record of one output it produced.
 * OpticalSystemData is a data contract that pairs the current and previous OutputData with
 * configuration and state hashes and with the messages raised by a wavelength change. OutputData
 * is change-notifying: its setters skip equal values and raise PropertyChanged. They also name
 * each derived property that reads them, such as the wavenumbers, IsWavelengthSet, IsUndefined and
 * the background-tagged interaction string. OutputData is parsed and copied through JSON helpers,
 * so its Newtonsoft attributes decide what a copy keeps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Utils;


namespace Mint.Services;

/// <summary>
/// Data that is revealed to client and stored on disk when the server is being closed.
/// </summary>
[DataContract]
public class OpticalSystemData
{
    [DataMember]
    public OutputData PreviousOutput { get; set; }

    [DataMember]
    public OutputData Output { get; set; }

    [DataMember]
    public string OpticalSystemConfHash { get; set; }

    [DataMember]
    public string SeparationSystemConfHash { get; set; }

    /// <summary>
    /// Only this hash has an initializer; the other three hashes stay null until they are assigned.
    /// </summary>
    [DataMember]
    public string SensingSystemConfHash { get; set; } = "";

    [DataMember]
    public string StateHash { get; set; } // Only calculates for TOPAS4 for now.

    [DataMember]
    public List<MessageData> WavelengthChangeMessages { get; set; } = new List<MessageData>();
}

/// <summary>
/// This class has all the info that is required to know when the laser generates some output <= all ancillary info about beams, etc.
/// </summary>
public class OutputData : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// One shared instance, created once. Its Wavelength of -1 makes IsWavelengthSet false, and its
    /// Interaction of Non makes IsUndefined true. It sets IsWavelengthSettingInProgress to false,
    /// unlike a freshly constructed instance, which starts with true.
    /// </summary>
    public static OutputData Undefined { get; } = new() { Wavelength = -1, Interaction = OpticalSystem.InteractionSH.Non, IsWavelengthSettingInProgress = false };

    /// <summary>
    /// -1 marks a wavelength as unset; the wavenumber properties still divide by it and return
    /// -10000000 in that case.
    /// </summary>
    private double _signalWavelength = -1;
    private double _idlerWavelength = -1;
    private double _wavelength = -1;
    private string _interaction = OpticalSystem.InteractionSH.Non;
    private string _actualInteraction = OpticalSystem.InteractionSH.Non;
    /// <summary>
    /// A newly constructed OutputData reports setting in progress until a caller clears this flag.
    /// </summary>
    private bool _isWavelengthSettingInProgress = true;
    private string _presetGuid = string.Empty;
    /// <summary>
    /// Collections start empty, not null, so readers can enumerate them unless a setter assigns
    /// null.
    /// </summary>
    private List<MessageData> _messages = new();
    private Dictionary<int, double> _opticalDeviceOutputs = new();
    private Dictionary<int, double> _motorPositions = new();
    private Dictionary<string, double> _otherDevicesOutputs = new();

    public double SignalWavelength
    {
        get => _signalWavelength;
        set
        {
            if (_signalWavelength == value)
            {
                return;
            }

            _signalWavelength = value;
            OnPropertyChanged(nameof(SignalWavenumber));
            OnPropertyChanged();
        }
    }

    public double IdlerWavelength
    {
        get => _idlerWavelength;
        set
        {
            if (_idlerWavelength == value)
            {
                return;
            }

            _idlerWavelength = value;
            OnPropertyChanged(nameof(IdlerWavenumber));
            OnPropertyChanged();
        }
    }


    /// <summary>
    /// Example: 800 gives 12500 and 1600 gives 6250; 0 gives positive infinity, and the unset -1
    /// gives -10000000 rather than an error.
    /// </summary>
    public double SignalWavenumber => 10000000.0 / SignalWavelength;

    public double IdlerWavenumber => 10000000.0 / IdlerWavelength;

    [Newtonsoft.Json.JsonIgnore]
    public bool IsWavelengthSet => Wavelength != -1 && !double.IsNaN(Wavelength);

    public double Wavelength
    {
        get => _wavelength;
        set
        {
            if (_wavelength == value)
            {
                return;
            }

            _wavelength = value;
            OnPropertyChanged(nameof(IsWavelengthSet));
            OnPropertyChanged(nameof(Wavenumber));
            OnPropertyChanged();
        }
    }

    public double Wavenumber => 10000000.0 / Wavelength;

    public string Interaction
    {
        get => _interaction;
        set
        {
            if (string.Equals(_interaction, value, StringComparison.Ordinal))
            {
                return;
            }

            _interaction = value;
            OnPropertyChanged(nameof(InteractionStringWithBackgroundIndication));
            // IsUndefined reads Interaction, hence the extra notification.
            OnPropertyChanged(nameof(IsUndefined));
            OnPropertyChanged();
        }
    }

    public string ActualInteraction
    {
        get => _actualInteraction;
        set
        {
            if (string.Equals(_actualInteraction, value, StringComparison.Ordinal))
            {
                return;
            }

            _actualInteraction = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Example: Interaction "SH" with the background flag set gives "SH-Background"; with the flag
    /// cleared, it gives just "SH".
    /// </summary>
    public string InteractionStringWithBackgroundIndication => Interaction + (IsForBackgroundMeasurement ? "-Background" : "");

    public bool IsWavelengthStrict
    {
        get => _isWavelengthStrict;
        set
        {
            if (_isWavelengthStrict == value)
            {
                return;
            }

            _isWavelengthStrict = value;
            OnPropertyChanged();
        }
    }

    public bool IsForBackgroundMeasurement
    {
        get => _isForBackgroundMeasurement;
        set
        {
            if (_isForBackgroundMeasurement == value)
            {
                return;
            }

            _isForBackgroundMeasurement = value;
            // The background flag feeds InteractionStringWithBackgroundIndication, so that string
            // is announced as well.
            OnPropertyChanged(nameof(InteractionStringWithBackgroundIndication));
            OnPropertyChanged();
        }
    }

    public bool IsWavelengthSettingInProgress
    {
        get => _isWavelengthSettingInProgress;
        set
        {
            if (_isWavelengthSettingInProgress == value)
            {
                return;
            }

            _isWavelengthSettingInProgress = value;
            OnPropertyChanged();
        }
    }

    public bool IsWaitingForUserAction
    {
        get => _isWaitingForUserAction;
        set
        {
            if (_isWaitingForUserAction == value)
            {
                return;
            }

            _isWaitingForUserAction = value;
            OnPropertyChanged();
        }
    }

    public bool IsUserActionCompleted
    {
        get => _isUserActionCompleted;
        set
        {
            if (_isUserActionCompleted == value)
            {
                return;
            }

            _isUserActionCompleted = value;
            OnPropertyChanged();
        }
    }

    public bool IsPreset
    {
        get => _isPreset;
        set
        {
            if (_isPreset == value)
            {
                return;
            }

            _isPreset = value;
            OnPropertyChanged();
        }
    }

    public string PresetGuid
    {
        get => _presetGuid;
        set
        {
            if (string.Equals(_presetGuid, value, StringComparison.Ordinal))
            {
                return;
            }

            _presetGuid = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A null collection is left out of JSON, so a parsed or deep-copied object keeps its empty
    /// default instead of null.
    /// </summary>
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public List<MessageData> Messages
    {
        get => _messages;
        set
        {
            // Equals on a list or dictionary compares references, so assigning the same instance
            // raises nothing. Edits made inside a collection never notify; only assigning a new
            // instance does.
            if (Equals(Messages, value))
            {
                return;
            }

            _messages = value;
            OnPropertyChanged();
        }
    }

    // Key is optical device index.
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public Dictionary<int, double> OpticalDeviceOutputs
    {
        get => _opticalDeviceOutputs;
        set
        {
            if (Equals(OpticalDeviceOutputs, value))
            {
                return;
            }

            _opticalDeviceOutputs = value;
            OnPropertyChanged();
        }
    }

    // Key is motor index.
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public Dictionary<int, double> MotorPositions
    {
        get => _motorPositions;
        set
        {
            if (Equals(MotorPositions, value))
            {
                return;
            }

            _motorPositions = value;
            OnPropertyChanged();
        }
    }

    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public Dictionary<string, double> OtherDevicesOutputs
    {
        get => _otherDevicesOutputs;
        set
        {
            if (Equals(OtherDevicesOutputs, value))
            {
                return;
            }

            _otherDevicesOutputs = value;
            OnPropertyChanged();
        }
    }

    public static OutputData? ParseFromJson(string json) => JsonSerializationHelpers.ParseFromStringNoThrow<OutputData>(json);

    public OutputData DeepCopy()
    {
        // The copy is a JSON round trip. IsWavelengthSet is not written, null collections come
        // back as their empty defaults, and PropertyChanged subscribers are not carried over to
        // the copy.
        var self = JsonSerializationHelpers.DeepCloneUsingJsonSerialization(this);
        return self;
    }

    private double wavelengthSettingCompletionPart = 0;
    private bool _isWavelengthStrict = false;
    private bool _isForBackgroundMeasurement = false;
    private bool _isWaitingForUserAction = false;
    private bool _isUserActionCompleted = false;
    private bool _isPreset = false;

    /// <summary>
    /// Stored as given, with no range check; assigning the value already stored raises nothing.
    /// </summary>
    public double WavelengthSettingCompletionPart
    {
        get => wavelengthSettingCompletionPart;
        set
        {
            if (wavelengthSettingCompletionPart == value)
            {
                return;
            }

            wavelengthSettingCompletionPart = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Compares ordinally with ==, against the Non marker; both Undefined and any fresh instance
    /// satisfy it until Interaction changes.
    /// </summary>
    public bool IsUndefined => Interaction == OpticalSystem.InteractionSH.Non;
}
