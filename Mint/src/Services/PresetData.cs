/*
 * Holds a saved preset. It inherits the wavelength and interaction settings of
 * WavelengthDataSingleInteraction and adds per-motor offsets and explicit positions keyed by an
 * int, plus a name, GUID, creation time and saved flag. Each setter returns early on an equal
 * value and otherwise raises PropertyChanged through the inherited RaisePropertyChanged. Setting
 * Name or MotorOffsets also raises HasName or HasMotorOffsets, because those values are computed
 * from them. The constructor gives every new instance its own GUID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class PresetData : WavelengthDataSingleInteraction, INotifyPropertyChanged
    {
        [DataMember]
        public Dictionary<int, double> MotorOffsets
        {
            get { return motorOffsets; }
            private set
            {
                // object.Equals compares the dictionaries by reference, so reassigning the same
                // instance is skipped, while a different dictionary with identical contents still
                // replaces it and raises the events.
                if (object.Equals(MotorOffsets, value))
                    return;
                motorOffsets = value;
                // The derived HasMotorOffsets notification goes out before MotorOffsets itself.
                RaisePropertyChanged(nameof(HasMotorOffsets));
                RaisePropertyChanged(nameof(MotorOffsets));
            }
        }
        private Dictionary<int, double> motorOffsets = new Dictionary<int, double>(); // CRITICAL Do not remvoe these initializations becaue APP was crashing with argument null exceptions without it.
        [DataMember]
        public Dictionary<int, double> ExplicitMotorPositions
        {
            get { return explicitMotorPositions; }
            private set
            {
                if (object.Equals(ExplicitMotorPositions, value))
                    return;
                explicitMotorPositions = value;
                RaisePropertyChanged(nameof(ExplicitMotorPositions));
            }
        }
        private Dictionary<int, double> explicitMotorPositions = new Dictionary<int, double>();
        /// <summary>
        /// True only when at least one offset is nonzero, so an empty dictionary or one like {1: 0,
        /// 2: 0} gives false, while {1: 0, 2: 0.5} gives true.
        /// </summary>
        public bool HasMotorOffsets => MotorOffsets.Any(_ => _.Value != 0);
        [DataMember]
        public bool IsSaved
        {
            get { return isSaved; }
            set
            {
                if (isSaved == value)
                    return;
                isSaved = value;
                RaisePropertyChanged(nameof(IsSaved));
            }
        }
        /// <summary>
        /// A preset counts as saved until something sets this to false.
        /// </summary>
        private bool isSaved = true;
        [DataMember]
        public string Name
        {
            get { return name; }
            set
            {
                // The comparison is ordinal and case-sensitive, so changing "A" to "a" counts as a
                // change.
                if (string.Equals(name, value, StringComparison.Ordinal))
                    return;
                name = value;
                RaisePropertyChanged(nameof(HasName));
                RaisePropertyChanged(nameof(Name));
            }
        }
        /// <summary>
        /// A name made only of whitespace counts as no name.
        /// </summary>
        public bool HasName => !string.IsNullOrWhiteSpace(Name);
        private string name = string.Empty;

        [DataMember]
        public string GUID
        {
            get { return guid; }
            set
            {
                if (string.Equals(guid, value, StringComparison.Ordinal))
                    return;
                guid = value;
                RaisePropertyChanged(nameof(GUID));
            }
        }
        private string guid;

        [DataMember]
        public DateTime TimeCreated
        {
            get { return timeCreated; }
            set
            {
                if (DateTime.Equals(timeCreated, value))
                    return;
                timeCreated = value;
                RaisePropertyChanged(nameof(TimeCreated));
            }
        }
        /// <summary>
        /// Defaults to the local time at which the instance was created.
        /// </summary>
        private DateTime timeCreated = DateTime.Now;

        public PresetData()
        {
            GUID = Guid.NewGuid().ToString();
        }
    }
}
