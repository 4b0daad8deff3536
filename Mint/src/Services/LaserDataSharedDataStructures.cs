/*
 * Holds ambient sensor readings for binding. AmbientSensorsData carries the list, and each
 * AmbientSensorData raises PropertyChanged only when a setter receives a value that differs from
 * the stored one. Changing Type also announces UnitName, which is computed from Type and has no
 * field of its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Mint.Sensing;

namespace Mint.Services
{
    /// <summary>
    /// List of data about ambient sensors
    /// </summary>
    public class AmbientSensorsData
    {
        /// <summary>
        /// False for an empty list; Any throws ArgumentNullException if Sensors has been set to
        /// null.
        /// </summary>
        public bool HasAnySensors => Sensors.Any();
        public List<AmbientSensorData> Sensors { get; set; } = new List<AmbientSensorData>();
    }

    /// <summary>
    /// Data about ambient sensor
    /// </summary>
    public class AmbientSensorData : INotifyPropertyChanged
    {
        int index;
        string name = "";
        AmbientSensorType type;
        int requiredAccessLevel;
        double measuredValue;
        bool isCurrentlyActive;
        bool isWithinAllowedRange;
        bool closeShuttersIfExceedsMax;

        /// <summary>
        /// Numeric identifier (1-8)
        /// </summary>
        public int Index { get => index; set { if (index == value) return; index = value; OnPropertyChanged(new PropertyChangedEventArgs(nameof(Index))); } }

        /// <summary>
        /// Name of sensor
        /// </summary>
        public string Name { get => name; set { if (string.Equals(name, value)) return; name = value; OnPropertyChanged(new PropertyChangedEventArgs(nameof(Name))); } }

        /// <summary>
        /// Type of sensor readings
        /// </summary>
        public AmbientSensorType Type { get => type;
            set
            {
                // Notifying UnitName here is what refreshes bindings to it, because UnitName has
                // no setter that could raise its own event.
                if (type == value) return; type = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(UnitName)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Type)));
            }
        }

        public string UnitName
        {
            get
            {
                // Temperature gives "°C" and Humidity gives "%"; any other sensor type has no unit
                // and yields an empty string.
                return Type switch
                {
                    AmbientSensorType.Temperature => "°C",
                    AmbientSensorType.Humidity => "%",
                    _ => string.Empty
                };
            }
        }

        /// <summary>
        /// Access level client has to have to see this value
        /// </summary>

        public int RequiredAccessLevel { get => requiredAccessLevel;
            set {                
                if (requiredAccessLevel == value) 
                    return; 
                requiredAccessLevel = value; 
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(RequiredAccessLevel))); 
            } 
        }

        /// <summary>
        /// Last measured value
        /// </summary>
        public double MeasuredValue
        {
            get => measuredValue;
            set
            {
                // Uses plain double equality, so setting NaN while NaN is stored still raises the
                // event, since NaN never equals itself.
                if (measuredValue == value)
                    return;
                measuredValue = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(MeasuredValue)));
            }
        }

        /// <summary>
        /// If false, reading is obsolete
        /// </summary>
        public bool IsCurrentlyActive { get => isCurrentlyActive;
            set
            {
                if (isCurrentlyActive == value)
                    return;
                isCurrentlyActive = value; OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsCurrentlyActive)));
            }
        }


        /// <summary>
        /// If false sensor exceeded limits
        /// </summary>
        public bool IsWithinAllowedRange { get => isWithinAllowedRange;
            set
            {
                if (isWithinAllowedRange == value)
                    return;
                isWithinAllowedRange = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsWithinAllowedRange)));
            }
        }

        /// <summary>
        /// Server closes shutter when value is not in range
        /// </summary>

        public bool CloseShuttersIfExceedsMax { get => closeShuttersIfExceedsMax;
            set {
                if (closeShuttersIfExceedsMax == value)
                    return;
                closeShuttersIfExceedsMax = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(CloseShuttersIfExceedsMax)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handlers run synchronously on the setter's thread; with no subscribers the
        /// null-conditional call does nothing.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
