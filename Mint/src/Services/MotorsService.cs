/*
 * Exposes the motor controllers held by IFullMotorsAccess as a WCF/REST service: each per-motor
 * call first validates the index, then reads or writes one property or calls one action on the
 * matching controller. Named positions, forbidden ranges and super-unit parameters are changed on
 * the live controller and then copied into MintServer.Default.HardwareConfiguration, which is
 * saved right away. Homing calls close every shutter through ShutterInterlockController before any
 * motor moves. Homing all motors runs in a background task that homes them one by one and checks a
 * flag that StopAllMotors sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading.Tasks;
using Mint.Abstractions;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Services;
using MoreLinq;

namespace Mint.Services
{
    /// <summary>
    /// One instance serves every client, so the DoNotContinueWithHoming flag is shared by all
    /// callers. IncludeExceptionDetailInFaults sends exception details back to clients in faults.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    class MotorsService : IMotorsService, IPublicApiMotorsService
    {
        /// <summary>
        /// Motors keyed by integer index; every per-motor method looks its controller up here after
        /// validation.
        /// </summary>
        private IFullMotorsAccess Master { get; }
        /// <summary>
        /// Used only to close all shutters before single-motor or all-motor homing starts.
        /// </summary>
        private ShutterInterlockController ShutterControl { get; }
        /// <summary>
        /// Told about named-position changes only by OverwriteNamedMotorPositions; the add and
        /// delete paths do not call it.
        /// </summary>
        private IMotorAndCalibrationChangesSync SyncHelper { get; }

        public MotorsService(IFullMotorsAccess motors, ShutterInterlockController shutterControler, IMotorAndCalibrationChangesSync syncHelper)
        {
            Master = motors;
            ShutterControl = shutterControler;
            SyncHelper = syncHelper;
        }

        /// <summary>
        /// The key check comes first in the ||, so the indexer is never reached for a missing key.
        /// A motor that exists but is not available gets the same 404 as a missing one, so every
        /// per-motor endpoint treats unavailable motors as absent.
        /// </summary>
        private void Throw404IfMotorNoutFound(int motorIndex)
        {
            if (!Master.Motors.ContainsKey(motorIndex) || !Master.Motors[motorIndex].IsAvailable)
            {
                throw RestFault.Create("Invalid motor index. Either no such motor or motor is unavailable", HttpStatusCode.NotFound);
            }
        }

        /// <summary>
        /// Includes only available motors, in the dictionary's value order; with none available the
        /// result holds no motors.
        /// </summary>
        public MotorsData GetAllProperties()
        {
            var state = new MotorsData();
            foreach (var motor in Master.Motors.Values.Where(m => m.IsAvailable))
            {
                state.Motors.Add(motor.GetRepresentationalState());
            }

            return state;
        }

        /// <summary>
        /// Same filter as GetAllProperties, but collects the lean representation of each motor.
        /// </summary>
        public MotorsDataLean GetPropertiesThatChangeOften()
        {
            var state = new MotorsDataLean();
            foreach (var motor in Master.Motors.Values.Where(m => m.IsAvailable))
            {
                state.Add(motor.GetRepresentationalStateLean());
            }

            return state;
        }

        public MotorData GetMotor(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.GetRepresentationalState();
        }

        public bool GetMotorIsMoving(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.IsMoving;
        }

        #region Getters

        /// <summary>
        /// Each getter below follows the same pattern: a 404 fault for an unknown or unavailable
        /// index, then a direct read of one controller property with no conversion done here.
        /// </summary>
        public int GetTargetPosition(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.TargetPosition;
        }

        public double GetMotorTargetPositionInUnits(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.TargetPositionInUnits;
        }

        public double GetMotorTargetPositionInSuperUnits(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.TargetPositionInSuperUnits;
        }

        public int GetMotorMaximalPosition(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.MaximalPosition;
        }

        public double GetMotorMaximalPositionInUnits(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.MaximalPositionInUnits;
        }

        public double GetMotorMinimalPositionInUnits(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.MinimalPositionInUnits;
        }

        public string GetMotorTitle(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.Title;
        }

        public int GetActualPosition(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.ActualPosition;
        }

        public double GetActualPositionInUnits(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.ActualPositionInUnits;
        }

        public bool GetMotorIsLeftSwitchPressed(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.IsLeftSwitchPressed;
        }

        public bool GetMotorIsRightSwitchPressed(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.IsRightSwitchPressed;
        }

        public int GetMotorAcceleration(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.Acceleration;
        }

        public int GetMotorCurrent(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.Current;
        }

        public int GetMotorMaximalVelocity(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.MaximalVelocity;
        }

        public int GetMotorMinimalVelocity(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.MinimalVelocity;
        }

        public string GetMotorUnitName(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.UnitName;
        }

        public double GetMotorAffix(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.Affix;
        }

        public double GetMotorFactor(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.Factor;
        }

        public int GetMotorStepDivision(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.StepDivision;
        }

        public bool GetMotorIsHoming(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            return motor.IsHoming;
        }

        #endregion

        #region Setters

        /// <summary>
        /// The motor is stopped before the flag is written, so it stops whether the call freezes or
        /// unfreezes it.
        /// </summary>
        public void SetMotorIsFrozen(int motorIndex, bool value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].StopMoving();
            Master.Motors[motorIndex].IsFrozen = value;
        }

        public void SetMotorTitle(int motorIndex, string value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].Title = value;
        }

        public void SetMotorRequiredAccessLevel(int motorIndex, int value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].RequiredAccessLevel = value;
        }

        public void SetMotorLongTitle(int motorIndex, string value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].LongTitle = value;
        }

        public void SetMotorResetUponLaunch(int motorIndex, bool value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].ResetOnLaunch = value;
        }

        /// <summary>
        /// Negative and NaN values are dropped silently and no fault is sent; e.g. -0.5 leaves the
        /// current margin unchanged. Zero and positive infinity pass the check.
        /// </summary>
        public void SetForbiddenRangesGeneratorMargin(int motorIndex, double value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            if ((value < 0.0) || (double.IsNaN(value)))
                return;

            Master.Motors[motorIndex].ForbiddenRangesGeneratorMargin = value;
        }

        /// <summary>
        /// The raw integer target is written straight to the controller; no range check is done in
        /// this method.
        /// </summary>
        public void SetTargetPosition(int motorIndex, int value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].TargetPosition = value;
        }

        public void SetTargetPositionInUnits(int motorIndex, double value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].TargetPositionInUnits = value;
        }

        public void SetTargetPositionInSuperUnits(int motorIndex, double value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].TargetPositionInSuperUnits = value;
        }

        /// <summary>
        /// Adds to the current TargetPosition, not to ActualPosition; e.g. a target of 1000 with
        /// value -250 becomes 750, even if the motor has not reached 1000 yet.
        /// </summary>
        public void SetTargetPositionRelative(int motorIndex, int value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].TargetPosition += value;
        }

        public void SetMotorAcceleration(int motorIndex, int value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].Acceleration = value;
        }

        public void SetMotorCurrent(int motorIndex, int value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].Current = value;
        }

        public void SetMotorMaximalVelocity(int motorIndex, int value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].MaximalVelocity = value;
        }

        public void SetMotorMinimalVelocity(int motorIndex, int value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].MinimalVelocity = value;
        }

        public void SetMotorUnitName(int motorIndex, string value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].UnitName = value;
        }

        public void SetMotorBacklashCompensationSize(int motorIndex, int value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].BacklashCompensationSize = value;
        }

        public void SetMotorUseTwoSidedBacklashCompensation(int motorIndex, bool value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].UseTwoSidedBacklashCompensation = value;
        }

        public void SetMotorAffix(int motorIndex, double value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].Affix = value;
        }

        public void SetMotorFactor(int motorIndex, double value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].Factor = value;
        }

        /// <summary>
        /// Settings from here on are written only to the live controller; unlike named positions or
        /// ranges, this class does not save them to the hardware configuration.
        /// </summary>
        public void SetMotorZeroOffset(int motorIndex, int value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].ZeroOffset = value;
        }

        public void SetMotorMaximalPosition(int motorIndex, int value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].MaximalPosition = value;
        }

        public void SetMotorReverseDirection(int motorIndex, bool value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].ReverseDirection = value;
        }

        #endregion

        #region motor methods (home, stop, etc)
        /// <summary>
        /// Shutters are closed before homing starts. If the index is invalid, the 404 is thrown
        /// first and the shutters stay as they are.
        /// </summary>
        public void StartMotorHoming(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            ShutterControl.CloseAllShutters();
            Master.Motors[motorIndex].StartHoming();
        }

        public void StopMotorHoming(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].StopHoming();
        }

        public void StopMotor(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].StopMoving();
        }
        #endregion

        #region motor level methods
        /// <summary>
        /// Deleting by name first makes this an add-or-replace. The delete also saves the
        /// configuration, so a single add saves twice.
        /// </summary>
        public void AddNamedMotorPosition(int motorIndex, NamedMotorPosition position)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];
            DeleteNamedMotorPosition(motorIndex, position.Name); //AddNamedPosition may actually be used for changing named position
            motor.NamedPositions.Add(position);
            SaveChangesToNamedPositions(motorIndex);
        }

        public void DeleteNamedMotorPosition(int motorIndex, string positionName)
        {
            Throw404IfMotorNoutFound(motorIndex);
            var motor = Master.Motors[motorIndex];

            // The names are compared with string ==, which is ordinal and case-sensitive. Only the
            // first match is removed, so any later duplicates with the same name stay.
            var position = motor.NamedPositions.Where(x => x.Name == positionName).FirstOrDefault();
            if (position != null)
                motor.NamedPositions.Remove(position);
            // Saves even when no position matched, so the stored list is rewritten from the live
            // one every time.
            SaveChangesToNamedPositions(motorIndex);
        }

        /// <summary>
        /// Explicit interface implementation: the method can be reached only through
        /// IMotorsService, not through IPublicApiMotorsService. ToList gives the result a snapshot,
        /// not the live collection.
        /// </summary>
        NamedMotorPositionData IMotorsService.GetMotorNamedPositions(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);
            IList<NamedMotorPosition> positions = Master.Motors[motorIndex].NamedPositions.ToList();
            var result = new NamedMotorPositionData(positions);
            return result;
        }

        /// <summary>
        /// The live list is replaced wholesale, in the order the input gives. Unlike
        /// OverwriteNamedMotorPositions, SyncHelper is not informed here.
        /// </summary>
        public void OverwriteForbiddenMotorPositionRanges(int motorIndex, ForbiddenMotorPositionRangeData positions)
        {
            Throw404IfMotorNoutFound(motorIndex);
            Master.Motors[motorIndex].ForbiddenRanges.Clear();
            foreach (var position in positions)
            {
                Master.Motors[motorIndex].ForbiddenRanges.Add(position);
            }
            SaveChangesToForbiddenRanges(motorIndex);
        }

        public void SetMotorSuperUnitsParameters(int motorIndex, MotorSuperUnits value)
        {
            Throw404IfMotorNoutFound(motorIndex);
            // The live calculator gets the new values first, and then the configuration entry with
            // the same Index is replaced and saved. First throws InvalidOperationException if the
            // configuration has no entry for this index.
            Master.Motors[motorIndex].SuperUnitsCalculator.TransferParameters(value);
            MintServer.Default.HardwareConfiguration.Motors.First(x => x.Index == motorIndex).SuperUnitsCalculator = value;
            MintServer.Default.SaveHardwareConfiguration();
        }

        public void OverwriteNamedMotorPositions(int motorIndex, NamedMotorPositionData positions)
        {
            Throw404IfMotorNoutFound(motorIndex);

            // The old list is copied with ToList before the Clear below. This way SyncHelper gets
            // the positions as they were before this call, not the already emptied collection.
            SyncHelper.InformAboutNamedMotorPositionChanges(motorIndex, Master.Motors[motorIndex].NamedPositions.ToList(), positions);

            Master.Motors[motorIndex].NamedPositions.Clear();
            foreach (var position in positions)
            {
                Master.Motors[motorIndex].NamedPositions.Add(position);
            }
            SaveChangesToNamedPositions(motorIndex);
        }

        /// <summary>
        /// Stores a copied list, so the configuration does not share the controller's collection.
        /// Later in-memory edits reach the configuration only through another call to this method.
        /// </summary>
        private void SaveChangesToNamedPositions(int motorIndex)
        {
            MintServer.Default.HardwareConfiguration.Motors.First(x => x.Index == motorIndex).NamedPositions = Master.Motors[motorIndex].NamedPositions.ToList();
            MintServer.Default.SaveHardwareConfiguration();
        }

        private void SaveChangesToForbiddenRanges(int motorIndex)
        {
            MintServer.Default.HardwareConfiguration.Motors.First(x => x.Index == motorIndex).ForbiddenRanges = Master.Motors[motorIndex].ForbiddenRanges.ToList();
            MintServer.Default.SaveHardwareConfiguration();
        }
        #endregion

        #region global level methods
        /// <summary>
        /// Returns as soon as the background task is queued; the homing itself runs later. StartNew
        /// with an async lambda yields a Task&lt;Task&gt; that is never awaited, so errors inside
        /// the loop are not reported to the caller.
        /// </summary>
        public void StartAllMotorHoming()
        {
            ShutterControl.CloseAllShutters();
            Task.Factory.StartNew<Task>(async () =>
            {
                // Cleared inside the task, not before it starts. A StopAllMotors call made before
                // the task runs is therefore overwritten, and the sequence still runs.
                DoNotContinueWithHoming = false;  
                // Covers every motor in the dictionary, including unavailable ones. The
                // single-motor endpoints, in contrast, reject unavailable motors.
                foreach (var motor in Master.Motors.Values)
                {
                    // The flag is checked only before the next motor starts, not inside the wait
                    // loop. After a stop, the loop still waits until the current motor reports
                    // IsHoming false, then leaves.
                    if (DoNotContinueWithHoming)
                        break;
                    motor.StartHoming();
                    // do-while waits at least 200 ms after each start before IsHoming is checked
                    // the first time. It then polls every 200 ms until the motor reports it is no
                    // longer homing.
                    do
                    {
                        await Task.Delay(200);
                    }
                    while (motor.IsHoming);
                }
            });
        }

        /// <summary>
        /// Shared between StopAllMotors and the background homing loop; it is a plain property with
        /// no locking.
        /// </summary>
        private bool DoNotContinueWithHoming { get; set; }
        public void StopAllMotors()
        {
            // The flag is set before the motors are stopped, so the homing loop will not start
            // another motor after the stop. Every motor in the dictionary is stopped, available or
            // not.
            DoNotContinueWithHoming = true;
            Master.Motors.ForEach(x => x.Value.StopMoving());
        }
        #endregion

        public MotorHomingProcedureResult GetMotorLastHomingResult(int motorIndex)
        {
            Throw404IfMotorNoutFound(motorIndex);

            // A null LastHomingResult, meaning no homing has been recorded, becomes a 404 fault
            // instead of an empty result.
            MotorHomingResult result = Master.Motors[motorIndex].LastHomingResult;
            if (result == null)
                throw RestFault.Create("No reset procedures were performed for this motor.", HttpStatusCode.NotFound);
            var ret = new MotorHomingProcedureResult
            {
                FailureDescription = result.FailureDescription,
                IsSuccessful = result.IsSuccess,
                LatchedPositionDifference = result.LatchedPositionDifference
            };
            return ret;
        }

        public Topas3MotorBoardsStatus GetTopas3BoardsStatus()
        {
            // The cast gives null when the full motor service does not implement
            // ICanGetTopas3ModulesState. In that case only IsHardwareTopas3 = false is returned,
            // with no module list added.
            var provider = MintServer.Default.MotorFullService as ICanGetTopas3ModulesState;
            if (provider == null)
            {
                return new Topas3MotorBoardsStatus
                           {
                               IsHardwareTopas3 = false
                           };
            }

            var ret = new Topas3MotorBoardsStatus
            {
                IsHardwareTopas3 = true,
            };

            // The module states come from the provider in its order; the loop below only fills in
            // each Title.
            ret.Motors.AddRange(provider.GetMotorModulesStatus());

            // get titles of the motors
            foreach (var topas3MotorModuleState in ret.Motors)
            {
                // A module whose Index is a key in Master.Motors gets that controller's title,
                // even if the motor is unavailable. Any other module is labelled "<<Hidden>>".
                topas3MotorModuleState.Title = Master.Motors.TryGetValue(topas3MotorModuleState.Index, out MotorController mc) ? Master.Motors[topas3MotorModuleState.Index].Title : "<<Hidden>>";
            }

            return ret;
        }
    }
}
