using System.Runtime.Serialization;

namespace Mint.Sensing
{
    /// <summary>
    /// One shutter condition for a power meter. Index selects a shutter in the optical system, and
    /// RequiredStateIsOpen says whether that shutter must be open or closed.
    /// </summary>
    [DataContract]
    public class ShutterStateRequirement : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Refers to the index of a shutter within the shutters defined in Topas' optical system
        /// </summary>
        [DataMember]
        public int Index { get; set; }

        /// <summary>
        /// If true then Shutter with this index must be open in order for the power meter to produce legitimate values.
        /// </summary>
        [DataMember]
        public bool RequiredStateIsOpen { get; set; } = true;
    }

}
