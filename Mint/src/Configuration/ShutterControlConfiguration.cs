/*
 * Describes the shutter setup as a data contract: options for the whole system about laser output
 * and wavelength changes, plus one entry for each physical shutter with its own close conditions.
 * Only members marked DataMember take part in data-contract serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Mint.Configuration
{
    [DataContract]
    public class ShutterControlConfiguration
    {
        [Description("Closes laser output shutter temporarily on wavelength change")]
        [DataMember]
        public bool UseLaserOutputControl { get; set; } = false;    // this has to stay here for backward compatibility!
        [Description("Synchronizes laser shutter state with OPA shutter state")]
        [DataMember]
        public bool SyncLaserOutputControl { get; set; } = false;    // this has to stay here for backward compatibility!
        [Description("Closes all OPA shutters temporarily when the wavelength is being changed")]
        [DataMember]
        public bool AlwaysCloseShutterOnWavelengthChange { get; set; } = false;    // this has to stay here for backward compatibility!
        /// <summary>
        /// Starts empty rather than null on a newly constructed object, so nothing is linked by
        /// default.
        /// </summary>
        [Description("Can link several shutters together. Primarily implemented in twin shutters systems.")]
        [DataMember]
        public List<string> LinkedDevices { get; set; } = new List<string>();    // this has to stay here for backward compatibility!
        /// <summary>
        /// Each entry describes one physical shutter; a new configuration has no shutters.
        /// </summary>
        [Description("List of available shutters")]
        [DataMember]
        public List<SinglePhysicalShutterConfiguration> Shutters { get; set; } = new List<SinglePhysicalShutterConfiguration>();
    }

    /// <summary>
    /// Settings for one physical shutter, identified by Index and shown by Name unless IsHidden is
    /// set.
    /// </summary>
    [DataContract]
    public class SinglePhysicalShutterConfiguration
    {
        /// <summary>
        /// Every new entry starts at 0, so each shutter added to the list needs its own Index
        /// assigned.
        /// </summary>
        [DataMember]
        public int Index { get; set; } = 0;
        [DataMember]
        public string Name { get; set; } = "";
        [DataMember]
        public bool IsHidden { get; set; } = false;
        [DataMember]
        public double HoldingPower { get; set; } = 50;
        [DataMember]
        public bool HasPositionSensor { get; set; } = false;
        [DataMember]
        public bool LinkWithMainShutter { get; set; } = false;
        /// <summary>
        /// The three close conditions below are on by default, so a new shutter closes in all of
        /// these cases unless one is turned off.
        /// </summary>
        [DataMember]
        public bool CloseOnForbiddenRanges { get; set; } = true;
        [DataMember]
        public bool CloseOnPumpMismatch { get; set; } = true;
        [DataMember]
        public bool CloseOnWavelengthSetting { get; set; } = true;
        /// <summary>
        /// An integer list that starts empty.
        /// </summary>
        [DataMember]
        public List<int> CloseOnForbiddenRangesFilter { get; set; } = new List<int>();
    }
}
