using System;
using System.Runtime.Serialization;
using System.Windows.Media.Media3D;

namespace Mint.Sensing
{
    /// <summary>
    /// One beam placement for a power meter. Measure and CompareWith are kept as strings; an empty
    /// CompareWith means the reading is absolute rather than relative.
    /// </summary>
    [DataContract]
    public class SensorLocation : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Apparently unused
        /// </summary>
        [DataMember]
        public  string When { get; set; } = "";


        /// <summary>
        /// Index of the beam or component placed inside the beam whose power is being measured by this sensor
        /// </summary>
        [DataMember]
        public  string Measure { get; set; } = "";

        /// <summary>
        /// Index of the beam or component placed inside the beam with which Measure beam or component is being compared with.
        /// Leave empty if absolute
        /// </summary>
        [DataMember]
        public string CompareWith { get; set; } = "";
    }
}
