/*
 * Declares the HTTP interface for reading and changing the state and settings of individual
 * motors. WebGet operations answer GET requests, and WebInvoke operations answer the verb given in
 * Method. Most routes pick a motor through the id query parameter, which is bound to the int
 * motorIndex argument. Any other parameter that is absent from the UriTemplate, such as value,
 * position or positionName, is read from the request body. Several paths, such as /Title,
 * /TargetPosition and /NamedPositions, are shared by more than one operation, and only the HTTP
 * verb decides which one runs.
 */
using System.ComponentModel;
using System.Linq;
using System.ServiceModel;
using Mint.Abstractions;
using System.ServiceModel.Web;

namespace Mint.Services
{
    /// <summary>
    /// Marks the interface as a WCF contract; each UriTemplate below is relative to the base
    /// address of whatever endpoint hosts it.
    /// </summary>
    [ServiceContract]
    public interface IMotorsService
    {
        /// <summary>
        /// Returns the full data of every motor in one response at the service root; the
        /// PropertiesThatChangeOften route is the lighter alternative for frequent polling.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/")]
        [Description("Gets all properites of all motors.")]
        MotorsData GetAllProperties();

        /// <summary>
        /// Returns MotorsDataLean instead of MotorsData, so clients that refresh often can avoid
        /// fetching every setting each time.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/PropertiesThatChangeOften")]
        [Description("Gets often-changing properties properites of all motors.")]
        MotorsDataLean GetPropertiesThatChangeOften();

        /// <summary>
        /// The template is a bare query string, so one motor is addressed at the service root as
        /// ?id=N, and N must convert to an int before the call reaches the implementation.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "?id={motorIndex}")]
        [Description("Gets all properites of specific motor.")]
        MotorData GetMotor(int motorIndex);

        /// <summary>
        /// Takes no motor index because it reports on the boards rather than on a single motor; the
        /// return type is specific to Topas3 boards.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/BoardsStatus")]
        [Description("Get status of the motor boards (currently implemented only for Topas3 board.)")]
        Topas3MotorBoardsStatus GetTopas3BoardsStatus();

        /// <summary>
        /// Clients can poll this after calling one of the target position setters to learn when
        /// motion has ended.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/IsMoving?id={motorIndex}")]
        [Description("Gets whether motor is currently moving.")]
        bool GetMotorIsMoving(int motorIndex);

        /// <summary>
        /// Read side of the /NamedPositions path; the same path also accepts POST to add one entry,
        /// PUT to replace the whole list and DELETE to remove one entry.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/NamedPositions?id={motorIndex}")]
        [Description("Gets list of named positions for motor.")]
        NamedMotorPositionData GetMotorNamedPositions(int motorIndex);

        /// <summary>
        /// Returns an exponent, not the divisor: a value of 3 means a division of 2^3 = 8, and 0
        /// means a division of 1.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/StepDivision?id={motorIndex}")]
        [Description("Gets motor steps division enumerator. Actual division is 2^StepDivision.")]
        int GetMotorStepDivision(int motorIndex);

        /// <summary>
        /// Steps are the raw integer position; the InUnits and InSuperUnits getters report the
        /// target on other scales.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/TargetPosition?id={motorIndex}")]
        [Description("Gets motor target position in steps.")]
        int GetTargetPosition(int motorIndex);

        /// <summary>
        /// Units are derived from steps through the Factor and Affix settings, so changing either
        /// one changes this value even when the step target stays the same.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/TargetPositionInUnits?id={motorIndex}")]
        [Description("Gets motor target position in units. See UnitName resource to learn about units used.")]
        double GetMotorTargetPositionInUnits(int motorIndex);

        /// <summary>
        /// Super units are configured through the SuperUnitsCalculator PUT route, which takes a
        /// MotorSuperUnits body.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/TargetPositionInSuperUnits?id={motorIndex}")]
        [Description("Gets motor target position in super units.")]
        double GetMotorTargetPositionInSuperUnits(int motorIndex);

        /// <summary>
        /// Short human-readable name, written through the PUT on the same path; the long title is a
        /// separate setting.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/Title?id={motorIndex}")]
        [Description("Gets motor human friendly name.")]
        string GetMotorTitle(int motorIndex);

        /// <summary>
        /// While the motor moves, the actual position can differ from the target, and comparing the
        /// two shows how far the motion has to go.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/ActualPosition?id={motorIndex}")]
        [Description("Gets motor actual position in steps.")]
        int GetActualPosition(int motorIndex);

        /// <summary>
        /// Uses the same steps-to-units conversion as the target position in units, so the two can
        /// be compared directly.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/ActualPositionInUnits?id={motorIndex}")]
        [Description("Gets motor actual position in units. See UnitName resource to learn about units used.")]
        double GetActualPositionInUnits(int motorIndex);

        /// <summary>
        /// The left and right switches are read separately; a pressed switch marks the physical end
        /// of travel on that side.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/IsLeftSwitchPressed?id={motorIndex}")]
        [Description("Returns left motor physical limiting switch state.")]
        bool GetMotorIsLeftSwitchPressed(int motorIndex);

        [OperationContract]
        [WebGet(UriTemplate = "/IsRightSwitchPressed?id={motorIndex}")]
        [Description("Returns right motor physical limiting switch state.")]
        bool GetMotorIsRightSwitchPressed(int motorIndex);

        /// <summary>
        /// Acceleration, current and both velocity limits are raw integer settings with no units
        /// conversion; each one has a PUT on the same path.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/Acceleration?id={motorIndex}")]
        [Description("Returns motor acceleration setting.")]
        int GetMotorAcceleration(int motorIndex);

        [OperationContract]
        [WebGet(UriTemplate = "/Current?id={motorIndex}")]
        [Description("Returns motor current setting.")]
        int GetMotorCurrent(int motorIndex);

        [OperationContract]
        [WebGet(UriTemplate = "/MaximalVelocity?id={motorIndex}")]
        [Description("Returns motor maximal velocity setting.")]
        int GetMotorMaximalVelocity(int motorIndex);

        /// <summary>
        /// Maximal position is stored in steps; its units form is read-only here, and minimal
        /// position is exposed only in units.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/MaximalPosition?id={motorIndex}")]
        [Description("Returns motor maximal position in steps setting.")]
        int GetMotorMaximalPosition(int motorIndex);

        [OperationContract]
        [WebGet(UriTemplate = "/MaximalPositionInUnits?id={motorIndex}")]
        [Description("Returns motor maximal position in units setting. See UnitName resource to learn about units used.")]
        double GetMotorMaximalPositionInUnits(int motorIndex);

        [OperationContract]
        [WebGet(UriTemplate = "/MinimalPositionInUnits?id={motorIndex}")]
        [Description("Returns motor minimal position in units setting. See UnitName resource to learn about units used.")]
        double GetMotorMinimalPositionInUnits(int motorIndex);

        [OperationContract]
        [WebGet(UriTemplate = "/MinimalVelocity?id={motorIndex}")]
        [Description("Returns motor minimal velocity setting.")]
        int GetMotorMinimalVelocity(int motorIndex);

        /// <summary>
        /// Label for every InUnits value of this motor, such as mm or deg; it is written through
        /// the PUT on the same path.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/UnitName?id={motorIndex}")]
        [Description("Returns position unit name (mm, cm, deg or other)")]
        string GetMotorUnitName(int motorIndex);

        /// <summary>
        /// Affix is reported in units, while the related ZeroOffset setting is written in steps.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/Affix?id={motorIndex}")]
        [Description("Returns motor affix position in units.")]
        double GetMotorAffix(int motorIndex);

        [OperationContract]
        [WebGet(UriTemplate = "/Factor?id={motorIndex}")]
        [Description("Returns motor factor coefficient setting.")]
        double GetMotorFactor(int motorIndex);

        /// <summary>
        /// True while homing runs; once it has finished, GetMotorLastHomingResult reports the
        /// outcome.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/IsHoming?id={motorIndex}")]
        [Description("Returns motor homing procedure state.")]
        bool GetMotorIsHoming(int motorIndex);

        /// <summary>
        /// Because the results are held only in memory, every motor answers 404 after a restart
        /// until it has been homed again.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/LastHomingProcedureResult?id={motorIndex}")]
        [Description("Returns result of last homing procedure for this motor. Results are not saved to persistent storage. If no reset procedures were performed for this motor or motor index is invalid error code 404 (Not found) is returned.")]
        MotorHomingProcedureResult GetMotorLastHomingResult(int motorIndex);

        /// <summary>
        /// motorIndex comes from the query string and the bool value from the request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/IsFrozen?id={motorIndex}", Method = "PUT")]
        [Description("Freezes or unfreezes motor. Frozen motor can't be moved in any way.")]
        void SetMotorIsFrozen(int motorIndex, bool value);

        /// <summary>
        /// The MotorSuperUnits body defines the conversion that the InSuperUnits getter and setter
        /// use.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SuperUnitsCalculator?id={motorIndex}", Method = "PUT")]
        [Description("Sets SuperUnits parameters")]
        void SetMotorSuperUnitsParameters(int motorIndex, MotorSuperUnits value);

        [OperationContract]
        [WebInvoke(UriTemplate = "/ResetMotorOnLaunch?id={motorIndex}", Method = "PUT")]
        [Description("Sets the requirement to reset motor on launch")]
        void SetMotorResetUponLaunch(int motorIndex, bool value);

        /// <summary>
        /// POST appends one NamedMotorPosition, while the PUT on the same path replaces the whole
        /// list with a NamedMotorPositionData body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/NamedPositions?id={motorIndex}", Method = "POST")]
        [Description("Add new named motor position.")]
        void AddNamedMotorPosition(int motorIndex, NamedMotorPosition position);

        [OperationContract]
        [WebInvoke(UriTemplate = "/NamedPositions?id={motorIndex}", Method = "PUT")]
        [Description("Overwrite all named motor positions.")]
        void OverwriteNamedMotorPositions(int motorIndex, NamedMotorPositionData positions);

        /// <summary>
        /// The position name travels in the request body rather than in the URI, so clients must
        /// send a body with this DELETE.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/NamedPositions?id={motorIndex}", Method = "DELETE")]
        [Description("Delete named motor position.")]
        void DeleteNamedMotorPosition(int motorIndex, string positionName);

        /// <summary>
        /// Ranges can only be replaced as a whole list, so a client that changes one range must
        /// send all of them.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/ForbiddenRanges?id={motorIndex}", Method = "PUT")]
        [Description("Overwrite all forbidden motor position ranges.")]
        void OverwriteForbiddenMotorPositionRanges(int motorIndex, ForbiddenMotorPositionRangeData positions);

        [OperationContract]
        [WebInvoke(UriTemplate = "/ReverseDirection?id={motorIndex}", Method = "PUT")]
        [Description("Sets reverse motor direction or not. Only Topas3 hardware supports direction inversion.")]
        void SetMotorReverseDirection(int motorIndex, bool value);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Title?id={motorIndex}", Method = "PUT")]
        [Description("Sets title setting. This is human-friendly motor name.")]
        void SetMotorTitle(int motorIndex, string value);

        /// <summary>
        /// The int level is a threshold for controlling this motor from the client UI; it is read
        /// from the request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/RequiredAccessLevel?id={motorIndex}", Method = "PUT")]
        [Description("Set required access level to control motor from WinTopas4 UI.")]
        void SetMotorRequiredAccessLevel(int motorIndex, int value);

        [OperationContract]
        [WebInvoke(UriTemplate = "/LongTitle?id={motorIndex}", Method = "PUT")]
        [Description("Sets long title.")]
        void SetMotorLongTitle(int motorIndex, string value);

        /// <summary>
        /// The margin applies only when forbidden ranges are generated from calibration.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/ForbiddenRangesGeneratorMargin?id={motorIndex}", Method = "PUT")]
        [Description("Sets margin which is used when auto-generating forbidden ranges from calibration.")]
        void SetForbiddenRangesGeneratorMargin(int motorIndex, double value);

        /// <summary>
        /// Absolute step target; the four target setters differ only in scale or reference point,
        /// and each one starts motion.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/TargetPosition?id={motorIndex}", Method = "PUT")]
        [Description("Sets target position in steps. Setting this will start moving motor. See ActualPosition resource to learn when it reaches your new target position.")]
        void SetTargetPosition(int motorIndex, int value);

        /// <summary>
        /// The offset is added to the current target, not to the actual position: with a target of
        /// 1000 and an actual position of 900 mid-move, a value of -250 gives a new target of 750.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/TargetPositionRelative?id={motorIndex}", Method = "PUT")]
        [Description("Sets target position in steps relative to current target position. Setting this will start moving motor. See ActualPosition resource to learn when it reaches your new target position.")]
        void SetTargetPositionRelative(int motorIndex, int value);

        /// <summary>
        /// The unit value is converted to steps through Factor and Affix, so those settings must be
        /// correct before this is called.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/TargetPositionInUnits?id={motorIndex}", Method = "PUT")]
        [Description("Sets target position in units. Setting this will start moving motor. See ActualPositionInUnits resource to learn when it reaches your new target position.")]
        void SetTargetPositionInUnits(int motorIndex, double value);

        /// <summary>
        /// Depends on the parameters set through the SuperUnitsCalculator route.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/TargetPositionInSuperUnits?id={motorIndex}", Method = "PUT")]
        [Description("Sets target position in super units. Setting this will start moving motor. See ActualPositionInSuperUnits resource to learn when it reaches your new target position.")]
        void SetTargetPositionInSuperUnits(int motorIndex, double value);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Acceleration?id={motorIndex}", Method = "PUT")]
        [Description("Sets acceleration setting.")]
        void SetMotorAcceleration(int motorIndex, int value);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Current?id={motorIndex}", Method = "PUT")]
        [Description("Sets current setting.")]
        void SetMotorCurrent(int motorIndex, int value);

        [OperationContract]
        [WebInvoke(UriTemplate = "/MaximalVelocity?id={motorIndex}", Method = "PUT")]
        [Description("Sets maximal velocity setting.")]
        void SetMotorMaximalVelocity(int motorIndex, int value);

        [OperationContract]
        [WebInvoke(UriTemplate = "/MinimalVelocity?id={motorIndex}", Method = "PUT")]
        [Description("Sets minimal velocity setting.")]
        void SetMotorMinimalVelocity(int motorIndex, int value);

        [OperationContract]
        [WebInvoke(UriTemplate = "/UnitName?id={motorIndex}", Method = "PUT")]
        [Description("Sets unit name setting.")]
        void SetMotorUnitName(int motorIndex, string value);

        /// <summary>
        /// Zero turns compensation off, and the two-sided flag then has nothing to act on.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/BacklashCompensationSize?id={motorIndex}", Method = "PUT")]
        [Description("Sets size of backlash compensation. Zero means no backlash compensation.")]
        void SetMotorBacklashCompensationSize(int motorIndex, int value);

        /// <summary>
        /// With false, compensation is applied only when the target is approached from one side.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/UseTwoSidedBacklashCompensation?id={motorIndex}", Method = "PUT")]
        [Description("If true, backlash compensation (if any), will be performed for motor reaching target position from both sides")]
        void SetMotorUseTwoSidedBacklashCompensation(int motorIndex, bool value);

        /// <summary>
        /// Changing Affix shifts every InUnits value of this motor for the same step position.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Affix?id={motorIndex}", Method = "PUT")]
        [Description("Sets affix setting. This is used in steps-units conversion calculations.")]
        void SetMotorAffix(int motorIndex, double value);

        /// <summary>
        /// Changing Factor rescales every InUnits value of this motor for the same step position.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Factor?id={motorIndex}", Method = "PUT")]
        [Description("Sets factor coefficient which is used to convert between steps and units.")]
        void SetMotorFactor(int motorIndex, double value);

        /// <summary>
        /// Zero offset is given in steps and belongs to the homing procedure, unlike Affix, which
        /// is given in units.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/ZeroOffset?id={motorIndex}", Method = "PUT")]
        [Description("Sets homing procedure zero offset setting in steps.")]
        void SetMotorZeroOffset(int motorIndex, int value);

        [OperationContract]
        [WebInvoke(UriTemplate = "/MaximalPosition?id={motorIndex}", Method = "PUT")]
        [Description("Sets maximal motor position in steps.")]
        void SetMotorMaximalPosition(int motorIndex, int value);

        /// <summary>
        /// Progress can be followed through IsHoming and the outcome through
        /// LastHomingProcedureResult.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Home?id={motorIndex}", Method = "POST")]
        [Description("Start motor homing procedure.")]
        void StartMotorHoming(int motorIndex);

        [OperationContract]
        [WebInvoke(UriTemplate = "/HomeAll", Method = "POST")]
        [Description("Start motor homing procedure for all motors at once.")]
        void StartAllMotorHoming();

        /// <summary>
        /// Ends a homing run for one motor; StopMotor is the separate command for ordinary
        /// movement.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/StopHoming?id={motorIndex}", Method = "POST")]
        [Description("Invokes stop homing procedure command.")]
        void StopMotorHoming(int motorIndex);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Stop?id={motorIndex}", Method = "POST")]
        [Description("Invokes stop moving command.")]
        void StopMotor(int motorIndex);

        /// <summary>
        /// Counterpart of StopMotor that takes no index and acts on every motor.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/StopAll", Method = "POST")]
        [Description("Stop all motors.")]
        void StopAllMotors();
    }
}
