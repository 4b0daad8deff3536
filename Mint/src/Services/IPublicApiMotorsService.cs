/*
 * Declares the WCF REST contract for reading and driving motors. Each operation is bound to an
 * HTTP verb and a relative UriTemplate, and most of them address a motor through the id query
 * parameter, which WCF binds by name to the motorIndex argument. Reads return either snapshots or
 * single positions. The set, stop and homing calls only start an action, so clients poll
 * /ActualPosition or the IsHoming property to learn the outcome. Positions come in steps, units
 * and super units, and each scale has its own operations.
 */
using System;
using System.Reactive.Linq;
using MoreLinq;
using Mint.Abstractions;

namespace Mint.Services
{
    /// <summary>
    /// ServiceContract marks the interface for WCF. Only members that also carry OperationContract
    /// become endpoints, and their WebGet or WebInvoke attribute gives each one its verb and path.
    /// </summary>
    [System.ServiceModel.ServiceContract]
    public interface IPublicApiMotorsService
    {
        /// <summary>
        /// Returns the full MotorsData for every motor in one GET. The /PropertiesThatChangeOften
        /// route returns the smaller MotorsDataLean type for polling values that change often.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/AllProperties")]
        [System.ComponentModel.Description("Gets all properties of all motors.")]

        MotorsData GetAllProperties();

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/PropertiesThatChangeOften")]
        [System.ComponentModel.Description("Gets often-changing properties properties of all motors.")]

        MotorsDataLean GetPropertiesThatChangeOften();

        /// <summary>
        /// The UriTemplate has no path part, so this operation answers GETs at the service base
        /// address that carry only the id query string.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "?id={motorIndex}")]
        [System.ComponentModel.Description("Gets all properties of specific motor. If requested motor is not found or is not available due hardware failure error code 404 is returned.")]
        MotorData GetMotor(int motorIndex);

        /// <summary>
        /// The actual position lags behind the target because syncing with hardware is
        /// asynchronous. A client compares it with /TargetPosition to see whether a move has ended.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/ActualPosition?id={motorIndex}")]
        [System.ComponentModel.Description("Gets actual position of motor in steps. Position is synced with hardware asynchronously.")]

        int GetActualPosition(int motorIndex);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/TargetPosition?id={motorIndex}")]
        [System.ComponentModel.Description("Gets target position of motor in steps.")]

        int GetTargetPosition(int motorIndex);

        /// <summary>
        /// Same reading as /ActualPosition but converted to units such as mm or deg, so it returns
        /// a double rather than whole steps.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/ActualPositionInUnits?id={motorIndex}")]
        [System.ComponentModel.Description("Gets actual position of motor in units (typically mm or deg). Position is synced with hardware asynchronously.")]

        double GetActualPositionInUnits(int motorIndex);

        /// <summary>
        /// Only motorIndex appears in the template, so WCF reads value from the PUT request body.
        /// The call returns as soon as the move starts, and an out-of-range value causes no error.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/TargetPosition?id={motorIndex}", Method = "PUT")]
        [System.ComponentModel.Description("Sets target position in steps and starts moving motor towards it. Invalid positions are silently ignored. See /ActualPosition to know when (and if) motor reaches target position.")]
        void SetTargetPosition(int motorIndex, int value);

        /// <summary>
        /// The offset is added to the current target, not to the actual position. For example, with
        /// a target of 1000 and a value of -200 the new target is 800, even if the motor is still
        /// at 900.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/TargetPositionRelative?id={motorIndex}", Method = "PUT")]
        [System.ComponentModel.Description("Sets target position in steps relative to current target position and starts moving motor towards it. Invalid positions are silently ignored. See /ActualPosition to know when (and if) motor reaches target position.")]

        void SetTargetPositionRelative(int motorIndex, int value);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/TargetPositionInUnits?id={motorIndex}", Method = "PUT")]
        [System.ComponentModel.Description("Sets target position in units and starts moving motor towards it. Invalid positions are silently ignored. See ActualPositionInUnits to know when (and if) motor reaches target position.")]
        void SetTargetPositionInUnits(int motorIndex, double value);

        /// <summary>
        /// Super units are a third position scale with their own setter. As with the units setter,
        /// the double value is read from the PUT body.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/TargetPositionInSuperUnits?id={motorIndex}", Method = "PUT")]
        [System.ComponentModel.Description("Sets target position in super units and starts moving motor towards it. Invalid positions are silently ignored. See ActualPositionInSuperUnits to know when (and if) motor reaches target position.")]

        void SetTargetPositionInSuperUnits(int motorIndex, double value);

     
        /// <summary>
        /// Both stop operations are POSTs with no body. This one halts a single motor chosen by id,
        /// while /StopAll takes no parameters at all.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/Stop?id={motorIndex}", Method = "POST")]
        [System.ComponentModel.Description("Stop motor.")]

        void StopMotor(int motorIndex);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/StopAll", Method = "POST")]
        [System.ComponentModel.Description("Stop all motors.")]

        void StopAllMotors();

        /// <summary>
        /// Homing results are held only in memory. After a restart this GET answers 404 until a new
        /// homing run has completed for that motor.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/LastHomingProcedureResult?id={motorIndex}")]
        [System.ComponentModel.Description("Returns result of last homing procedure for this motor. Results are not saved to persistent storage. If no reset procedures were performed for this motor or motor index is invalid error code 404 (Not found) is returned.")]

        MotorHomingProcedureResult GetMotorLastHomingResult(int motorIndex);

        /// <summary>
        /// Homing runs asynchronously: start it with this POST, watch IsHoming until it clears,
        /// then read /LastHomingProcedureResult. /StopHoming aborts a run that is in progress.
        /// </summary>
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/Home?id={motorIndex}", Method = "POST")]
        [System.ComponentModel.Description("Start motor homing procedure. See /GetMotorLastHomingResult for result after homing has finished. Check IsHoming motor property to know when homing procedure has ended.")]
        void StartMotorHoming(int motorIndex);

        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/StopHoming?id={motorIndex}", Method = "POST")]
        [System.ComponentModel.Description("Stops homing procedure command.")]

        void StopMotorHoming(int motorIndex);
    }
}
