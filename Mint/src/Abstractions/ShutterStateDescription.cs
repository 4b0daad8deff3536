/*
 * Data contracts describing shutter and interlock state for DataContract serialisation.
 * IndexedShutterState extends the minimal per-shutter record with the IDs holding the shutter
 * closed or sharing its control, along with display data and open/close times.
 * ShutterInterlockState collects these records together with the overall shutter and interlock
 * flags.
 */
namespace Mint.Abstractions
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Mint.Abstractions;


    [DataContract]
    public class ShutterInterlockState
    {
        [DataMember]
        public bool IsShutterOpen { get; set; }
        [DataMember]
        public bool IsShutterTemporarilyClosedDueSafetyReasons { get; set; }
        [DataMember]
        public bool IsInterlockOpen { get; set; }
        [DataMember]
        public bool IsShutterOpenIgnoringTemporarily { get; set; }
        /// <summary>
        /// Starts empty on a newly constructed instance.
        /// </summary>
        [DataMember]
        public List<IndexedShutterState> Shutters { get; set; } = new List<IndexedShutterState>();
    }

    [DataContract]
    public class ShutterWithLaserOutputState
    {
        [DataMember]
        public bool IsLaseControlConfiguredOk { get; set; }
        [DataMember]
        public bool IsConnectionToLaserOk { get; set; }
        [DataMember]
        public bool IsControlByLaserEnabled { get; set; }
        [DataMember]
        public bool IsLaserOutputSynced { get; set; }
    }

    [DataContract]
    public class IndexedShutterMinimalState
    {
        [DataMember]
        public bool IsShutterOpen { get; set; }
        [DataMember]
        public int Index { get; set; }
        /// <summary>
        /// Paired with UntilNoticeCloseIDs in the derived record, which lists the IDs behind a
        /// close-until-notice.
        /// </summary>
        [DataMember]
        public bool IsClosedUntilNotice { get; set; }
    }

    [DataContract]
    public class SharedShutterControlData
    {
        [DataMember]
        public int Index { get; set; }

        [DataMember]
        public string Key { get; set; }
    }


    [DataContract]
    public class IndexedShutterState : IndexedShutterMinimalState
    {
        /// <summary>
        /// Starts empty on a newly constructed instance, as does SharedControlIDs below.
        /// </summary>
        [DataMember]
        public List<string> UntilNoticeCloseIDs { get; set; } = new List<string>();

        [DataMember]
        public List<string> SharedControlIDs { get; set; } = new List<string>();


        [DataMember]
        public string Name { get; set; } = "";
        /// <summary>
        /// Defaults to hidden.
        /// </summary>
        [DataMember]
        public bool IsHidden { get; set; } = true;
        [DataMember]
        public bool StateExceptUntilNotice { get; set; }
        /// <summary>
        /// These timestamps have no DataMember attribute, so they are not part of the serialised
        /// contract.
        /// </summary>
        public DateTime LastOpenTimeUTC { get; set; }
        public DateTime LastCloseTimeUTC { get; set; }
    }

}
