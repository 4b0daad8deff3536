/*
 * Defines motor configuration types for several drive families, each deriving from
 * MotorConfiguration and adding its own settings. Every added setting is a private field behind a
 * property marked [DataMember], so in these [DataContract] classes each property is serialized
 * under its exact name. Each setter compares the incoming value with the stored one. Only when
 * they differ does it store the value and call the base OnPropertyChanged with the property's name
 * as a string literal. Three of the types add no members and differ from the base only by being
 * their own type.
 */
using System.Runtime.Serialization;
using MemBus;
using Newtonsoft.Json;
using Utils;

namespace Mint.Configuration
{
    /// <summary>
    /// Adds a neutral-position switch, a neutral-position value and two division settings. All four
    /// start at false or 0 because their fields have no initializer.
    /// </summary>
    [DataContract]
    public class Topas3MotorConfiguration : MotorConfiguration
    {
        bool useNeutralPosition;
        int neutralPosition;
        /// <summary>
        /// PulseDivision and RampDivision take any int, negative ones included, since their setters
        /// check only whether the value changed.
        /// </summary>
        int pulseDivision;
        int rampDivision;

        [DataMember]
        public bool UseNeutralPosition
        {
            get { return useNeutralPosition; }
            set
            {
                // Assigning the value already held does nothing. For example, setting
                // UseNeutralPosition to false twice on a new instance calls OnPropertyChanged zero
                // times.
                if (useNeutralPosition != value)
                {
                    useNeutralPosition = value;
                    // The name is passed as a literal, so renaming the property without changing
                    // this string would report the old name.
                    OnPropertyChanged("UseNeutralPosition");
                }
            }
        }


        [DataMember]
        public int NeutralPosition
        {
            get { return neutralPosition; }
            set
            {
                if (neutralPosition != value)
                {
                    neutralPosition = value;
                    OnPropertyChanged("NeutralPosition");
                }
            }
        }


        [DataMember]
        public int PulseDivision
        {
            get { return pulseDivision; }
            set
            {
                if (pulseDivision != value)
                {
                    pulseDivision = value;
                    OnPropertyChanged("PulseDivision");
                }
            }
        }


        [DataMember]
        public int RampDivision
        {
            get { return rampDivision; }
            set
            {
                if (rampDivision != value)
                {
                    rampDivision = value;
                    OnPropertyChanged("RampDivision");
                }
            }
        }
    }

    /// <summary>
    /// Adds no members, so it carries only what MotorConfiguration defines.
    /// </summary>
    [DataContract]
    public class FakeMotorConfiguration : MotorConfiguration
    {
    }

    /// <summary>
    /// Adds no members, so it carries only what MotorConfiguration defines.
    /// </summary>
    [DataContract]
    public class Topas4V2MotorConfiguration : MotorConfiguration
    {


    }

    /// <summary>
    /// Holds six unsigned settings, so a negative value cannot be stored. As elsewhere, each setter
    /// reports only a real change.
    /// </summary>
    [DataContract]
    public class EthV0MotorConfiguration : MotorConfiguration
    {

        [DataMember]
        public uint Int_Speed
        {
            get { return int_Speed; }
            set
            {
                if (int_Speed != value)
                {
                    int_Speed = value;
                    OnPropertyChanged("Int_Speed");
                }
            }
        }

        [DataMember]
        public uint St_Slp
        {
            get { return st_Slp; }
            set
            {
                if (st_Slp != value)
                {
                    st_Slp = value;
                    OnPropertyChanged("St_Slp");
                }
            }
        }

        [DataMember]
        public uint Fn_Slp_Acc
        {
            get { return fn_Slp_Acc; }
            set
            {
                if (fn_Slp_Acc != value)
                {
                    fn_Slp_Acc = value;
                    OnPropertyChanged("Fn_Slp_Acc");
                }
            }
        }
        [DataMember]
        public uint Ocd_Th
        {
            get { return ocd_Th; }
            set
            {
                if (ocd_Th != value)
                {
                    ocd_Th = value;
                    OnPropertyChanged("Ocd_Th");
                }
            }
        }

        /// <summary>
        /// DataMember gives no Name here, so this member is serialized as STALL_TH while its
        /// backing field is named sTALL_TH.
        /// </summary>
        [DataMember]
        public uint STALL_TH
        {
            get { return sTALL_TH; }
            set
            {
                if (sTALL_TH != value)
                {
                    sTALL_TH = value;
                    OnPropertyChanged("STALL_TH");
                }
            }
        }

        [DataMember]
        public uint FS_SPD
        {
            get { return fS_SPD; }
            set
            {
                if (fS_SPD != value)
                {
                    fS_SPD = value;
                    OnPropertyChanged("FS_SPD");
                }
            }
        }
        /// <summary>
        /// These are the defaults for the Eth_V0 drive registers whenever a saved file leaves them
        /// out.
        /// </summary>
        uint int_Speed = 1;
        uint st_Slp = 1;
        uint fn_Slp_Acc = 1;
        uint ocd_Th = 8;
        uint sTALL_TH = 84;
        uint fS_SPD = 1023;
    }

    /// <summary>
    /// Shares Int_Speed, St_Slp and Fn_Slp_Acc with EthV0MotorConfiguration. Its full-speed member
    /// is spelled Fs_Spd rather than FS_SPD, so that setting is saved under a different name in the
    /// two types.
    /// </summary>
    [DataContract]
    public class HarpiaV0MotorConfiguration : MotorConfiguration
    {


        [DataMember]
        public uint Int_Speed
        {
            get { return int_Speed; }
            set
            {
                if (int_Speed != value)
                {
                    int_Speed = value;
                    OnPropertyChanged("Int_Speed");
                }
            }
        }

        [DataMember]
        public uint St_Slp
        {
            get { return st_Slp; }
            set
            {
                if (st_Slp != value)
                {
                    st_Slp = value;
                    OnPropertyChanged("St_Slp");
                }
            }
        }

        [DataMember]
        public uint Fn_Slp_Acc
        {
            get { return fn_Slp_Acc; }
            set
            {
                if (fn_Slp_Acc != value)
                {
                    fn_Slp_Acc = value;
                    OnPropertyChanged("Fn_Slp_Acc");
                }
            }
        }
        [DataMember]
        public uint Fn_Slp_Dec
        {
            get { return fn_Slp_Dec; }
            set
            {
                if (fn_Slp_Dec != value)
                {
                    fn_Slp_Dec = value;
                    OnPropertyChanged("Fn_Slp_Dec");
                }
            }
        }


        [DataMember]
        public uint Fs_Spd
        {
            get { return fs_Spd; }
            set
            {
                if (fs_Spd != value)
                {
                    fs_Spd = value;
                    OnPropertyChanged("Fs_Spd");
                }
            }
        }

        /// <summary>
        /// Unlike EthV0, every Harpia V0 default is 1, and this type has a separate deceleration
        /// slope but no overcurrent or stall threshold.
        /// </summary>
        uint int_Speed = 1;
        uint st_Slp = 1;
        uint fn_Slp_Acc = 1;
        uint fn_Slp_Dec = 1;
        uint fs_Spd = 1;
    }

    /// <summary>
    /// Stores a scale from native units to steps and a minimum position in native units, both as
    /// double.
    /// </summary>
    [DataContract]
    public class PIMotorConfiguration : MotorConfiguration
    {


        /// <summary>
        /// Defaults to 1.0 so that native units map straight to steps until it is configured.
        /// </summary>
        double nativeUnitsToStepsMultiplier = 1.0;

        [DataMember]
        public double NativeUnitsToStepsMultiplier
        {
            get { return nativeUnitsToStepsMultiplier; }
            set
            {
                // The check is exact floating-point equality, so assigning 0.1 + 0.2 over a stored
                // 0.3 counts as a change and calls OnPropertyChanged.
                if (nativeUnitsToStepsMultiplier != value)
                {
                    nativeUnitsToStepsMultiplier = value;
                    OnPropertyChanged("NativeUnitsToStepsMultiplier");
                }
            }
        }


        /// <summary>
        /// Starts at 0 native units.
        /// </summary>
        double minimalPositionInNativeUnits = 0;

        [DataMember]
        public double MinimalPositionInNativeUnits
        {
            get { return minimalPositionInNativeUnits; }
            set
            {
                if (minimalPositionInNativeUnits != value)
                {
                    minimalPositionInNativeUnits = value;
                    OnPropertyChanged("MinimalPositionInNativeUnits");
                }
            }
        }
    }

    /// <summary>
    /// Adds a single setting, the piezo type.
    /// </summary>
    [DataContract]
    public class PiezoMotorConfiguration : MotorConfiguration
    {


        /// <summary>
        /// With no initializer, this starts at default(PiezoMotorTypeEnum), which is the value 0.
        /// </summary>
        PiezoMotorTypeEnum piezoType;

        /// <summary>
        /// Saved as the enum name rather than its number, so reordering the enum members does not
        /// change what old files mean.
        /// </summary>
        [DataMember]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public PiezoMotorTypeEnum PiezoType
        {
            get { return piezoType; }
            set
            {
                if (piezoType != value)
                {
                    piezoType = value;
                    OnPropertyChanged("PiezoType");
                }
            }
        }
    }

    /// <summary>
    /// Adds no members, so it carries only what MotorConfiguration defines.
    /// </summary>
    [DataContract]
    public class Topas4MotorConfiguration : MotorConfiguration
    {
    }
}
