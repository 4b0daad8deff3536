/*
 * Mirrors a motor held by a remote motors service: the base class's setting hooks are overridden
 * to send the matching backing field, together with this motor's Index, to that service.
 * Frequently changing state from the service is copied back in through
 * UpdateFromRepresentationalState. Most overrides swallow any exception, so a failed call leaves
 * the local value changed without notice. SetMotorIsFrozen instead restores the flag and rethrows,
 * and SendForbiddenRangesToServer lets failures reach the caller. Tracked telemetry events get
 * serial number, model, title and index properties added first.
 */
using System;
using System.Collections.Generic;
using Mint.Abstractions;
using Mint.Services;
using Nito.AsyncEx;
using Microsoft.ApplicationInsights.DataContracts;
using ApplicationInsightsWeaver;
using System.ComponentModel;

namespace Mint
{
    public class MotorClient : CommonMotorClientBase, INotifyPropertyChanged
    {
        [InterceptTelemetry]
        protected override void InterceptTelemetryData(EventTelemetry data)
        {
            // The two delegates are invoked here, when the event is tracked, so they must have
            // been supplied by the four-argument constructor. Properties.Add throws if any of
            // these four keys is already present on the event.
            data.Properties.Add("SN", GetSerialNumber());
            data.Properties.Add("Model", GetDeviceModel());
            data.Properties.Add("MotorTitle", Title);
            data.Properties.Add("MotorIndex", Index.ToString());
            Logger.TrackEvent(data);
        }

        /// <summary>
        /// Backing fields for the two delegate properties below; the properties' setters raise
        /// PropertyChanged when the value changes.
        /// </summary>
        private Func<string> _GetSerialNumber;
        private Func<string> _GetDeviceModel;

        /// <summary>
        /// The positions are wrapped in a NamedMotorPositionData and sent under this motor's Index;
        /// any failure is discarded.
        /// </summary>
        public void SendNamedPositionsToServer(IEnumerable<NamedMotorPosition> positions)
        {
            try
            {
                ClientService.OverwriteNamedMotorPositions(Index, new Mint.Services.NamedMotorPositionData(positions));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Unlike the other Send methods there is no try block, so a service exception reaches the
        /// caller.
        /// </summary>
        public void SendForbiddenRangesToServer(IEnumerable<ForbiddenMotorPositionRange> ranges)
        {
            ClientService.OverwriteForbiddenMotorPositionRanges(Index, new Mint.Services.ForbiddenMotorPositionRangeData(ranges));
        }

        [IgnoreTelemetry]
        public void SendSuperUnitsCalculatorParametersToServer()
        {
            try
            {
                // Sends the SuperUnitsCalculator held by the base class; any failure is discarded.
                ClientService.SetMotorSuperUnitsParameters(Index, SuperUnitsCalculator);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Assigned only by the four-argument constructor; every override below depends on it.
        /// </summary>
        protected IMotorsService ClientService { get; }

        /// <summary>
        /// base(index) supplies the Index passed with every service call. The delegates go through
        /// the private setters, so each raises PropertyChanged.
        /// </summary>
        public MotorClient(int index, IMotorsService clientService, Func<string> getSerialNumber, Func<string> getDeviceModel) : base(index)
        {
            GetSerialNumber = getSerialNumber;
            GetDeviceModel = getDeviceModel;
            ClientService = clientService;
        }

        /// <summary>
        /// Sets none of ClientService, GetSerialNumber or GetDeviceModel, so all three stay null.
        /// </summary>
        public MotorClient()
        {
        }

        public Func<string> GetSerialNumber
        {
            get => _GetSerialNumber; 
            private set
        {
        // object.Equals on delegates compares target and method, so assigning an equivalent
        // delegate raises no event.
        if (object.Equals(GetSerialNumber, value)) return;
                _GetSerialNumber = value;
                OnPropertyChanged();
            }
        }

        public Func<string> GetDeviceModel
        {
            get => _GetDeviceModel;
            private set
            {
                // Same change check as GetSerialNumber: an equal delegate leaves the field alone
                // and raises nothing.
                if (object.Equals(GetDeviceModel, value)) return;
                _GetDeviceModel = value;
                OnPropertyChanged();
            }
        }

		[IgnoreTelemetry]
		public void UpdateFromRepresentationalState(MotorDataThatChangesOften motorDataLean)
        {
            // Target values go straight into the backing fields, skipping whatever the base
            // property setters do. Actual positions and switch states go through their properties
            // instead.
            _targetPosition = motorDataLean.TargetPosition;
            _targetPositionInUnits = motorDataLean.TargetPositionInUnits;
            _targetPositionInSuperUnits = motorDataLean.TargetPositionInSuperUnits;
            ActualPosition = motorDataLean.ActualPosition;
            ActualPositionInUnits = motorDataLean.ActualPositionInUnits;
            _targetPosition = motorDataLean.TargetPosition;
            IsLeftSwitchPressed = motorDataLean.IsLeftSwitchPressed;
            IsRightSwitchPressed = motorDataLean.IsRightSwitchPressed;
            IsHoming = motorDataLean.IsHoming;
            // Every received update marks the motor available, whatever the data holds.
            IsAvailable = true;
        }

        /// <summary>
        /// The server gets the current value of _isFrozen, which the base class must set before
        /// calling this method. If the server call fails, the value is set back and the failure is
        /// passed on.
        /// </summary>
        protected override void SetMotorIsFrozen()
        {
            try
            {
                ClientService.SetMotorIsFrozen(Index, _isFrozen);
            }
            catch (Exception)
            {
                // Example: the base sets _isFrozen from false to true and calls this method. If
                // the service throws, the flag returns to false and the exception is passed on, so
                // local and remote state stay matched.
                _isFrozen = !_isFrozen;
                throw;
            }
        }
        

        protected override void SetMotorTargetPosition()
        {
            try
            {
                // Sends the absolute step target already stored in _targetPosition; on failure the
                // local target keeps the new value.
                ClientService.SetTargetPosition(Index, _targetPosition);
            }
            catch (Exception) { }
        }

        protected override void SetMotorTargetPositionRelative(Int32 diff)
        {
            try
            {
                // The offset goes straight to the service as an argument; no local target field is
                // changed here.
                ClientService.SetTargetPositionRelative(Index, diff);
            }
            catch (Exception) { }
        }

        protected override void SetMotorTargetPositionInUnits()
        {
            try
            {
                // Same pattern for the unit-based target, read from _targetPositionInUnits.
                ClientService.SetTargetPositionInUnits(Index, _targetPositionInUnits);
            }
            catch (Exception) { }

        }

        protected override void SetMotorTargetPositionInSuperUnits()
        {
            try
            {
                // Same pattern for the super-unit target; conversion between units is left to the
                // service.
                ClientService.SetTargetPositionInSuperUnits(Index, _targetPositionInSuperUnits);
            }
            catch (Exception) { }
        }


        protected override void StartMotorHoming()
        {
            try
            {
                // Homing start and stop only pass Index; IsHoming is later updated from the
                // service data.
                ClientService.StartMotorHoming(Index);
            }
            catch (Exception) { }
        }

        protected override void StopMotorHoming()
        {
            try
            {
                ClientService.StopMotorHoming(Index);
            }
            catch (Exception) { }
        }

        protected override void StopMotorMoving()
        {
            try
            {
                // Stop requests that fail are discarded like the others, so the caller gets no
                // signal.
                ClientService.StopMotor(Index);
            }
            catch (Exception) { }
        }

        protected override void SetMotorTitle()
        {
            try
            {
                // The base method runs first inside the try. If it throws, the service is not
                // called and the exception is swallowed. The same order is used for the access
                // level, long title, reset-on-launch, margin, zero offset, unit name, backlash,
                // affix and factor overrides.
                base.SetMotorTitle();
                ClientService.SetMotorTitle(Index, _title);
            }
            catch (Exception) { }
        }

        protected override void SetMotorRequiredAccessLevel()
        {
            try
            {
                base.SetMotorRequiredAccessLevel();
                ClientService.SetMotorRequiredAccessLevel(Index, _RequiredAccessLevel);
            }
            catch (Exception) { }
        }


        protected override void SetMotorLongTitle()
        {
            try
            {
                base.SetMotorLongTitle();
                ClientService.SetMotorLongTitle(Index, _longTitle);
            }
            catch (Exception) { }
        }

        protected override void SetMotorResetOnLaunch()
        {
            try
            {
                base.SetMotorResetOnLaunch();
                // The local ResetOnLaunch value is sent through the service's
                // SetMotorResetUponLaunch.
                ClientService.SetMotorResetUponLaunch(Index, _ResetOnLaunch);
            }
            catch (Exception) { }
        }

        protected override void SetForbiddenRangesGeneratorMargin()
        {
            try
            {
                base.SetForbiddenRangesGeneratorMargin();
                ClientService.SetForbiddenRangesGeneratorMargin(Index, _ForbiddenRangesGeneratorMargin);
            }
            catch (Exception) { }
        }

        protected override void SetMotorZeroOffset()
        {
            try
            {
                base.SetMotorZeroOffset();
                // The zero offset is sent only after the base method has run.
                ClientService.SetMotorZeroOffset(Index, _zeroOffset);
            }
            catch (Exception) { }
        }

        protected override void SetMotorMaximalPosition()
        {
            try
            {
                // No base call here, unlike the zero offset: only the service is told. The
                // velocity, acceleration, current and reverse-direction overrides follow this
                // pattern too.
                ClientService.SetMotorMaximalPosition(Index, _maximalPosition);
            }
            catch (Exception) { }
        }

        protected override void SetMotorUnitName()
        {
            try
            {
                base.SetMotorUnitName();
                ClientService.SetMotorUnitName(Index, _unitName);
            }
            catch (Exception) { }
        }

        protected override void SetMotorBacklashCompensationSize()
        {
            try
            {
                base.SetMotorBacklashCompensationSize();
                // Backlash size and the two-sided flag are sent separately, each after its own
                // base call.
                ClientService.SetMotorBacklashCompensationSize(Index, _backlashCompensationSize);
            }
            catch (Exception) { }
        }

        protected override void SetMotorUseTwoSidedBacklashCompensation()
        {
            try
            {
                base.SetMotorUseTwoSidedBacklashCompensation();
                ClientService.SetMotorUseTwoSidedBacklashCompensation(Index, _useTwoSidedBacklashCompensation);
            }
            catch (Exception) { }
        }

        protected override void SetMotorAffix()
        {
            try
            {
                base.SetMotorAffix();
                ClientService.SetMotorAffix(Index, _affix);
            }
            catch (Exception) { }
        }

        protected override void SetMotorFactor()
        {
            try
            {
                base.SetMotorFactor();
                // The factor is sent after the base method has run; a failure in either is
                // discarded.
                ClientService.SetMotorFactor(Index, _factor);
            }
            catch (Exception) { }
        }

        protected override void SetMotorMinimalVelocity()
        {
            try
            {
                // Minimal and maximal velocity are sent as separate calls, each reading its own
                // backing field.
                ClientService.SetMotorMinimalVelocity(Index, _minimalVelocity);
            }
            catch (Exception) { }
        }

        protected override void SetMotorMaximalVelocity()
        {
            try
            {
                ClientService.SetMotorMaximalVelocity(Index, _maximalVelocity);
            }
            catch (Exception) { }
        }

        protected override void SetMotorAcceleration()
        {
            try
            {
                ClientService.SetMotorAcceleration(Index, _acceleration);
            }
            catch (Exception) { }
        }

        protected override void SetMotorCurrent()
        {
            try
            {
                // The current value is sent as stored in _current; any failure is discarded.
                ClientService.SetMotorCurrent(Index, _current);
            }
            catch (Exception) { }
        }

        protected override void SetMotorReverseDirection()
        {
            try
            {
                // Sends the stored direction flag; the base class is not called first.
                ClientService.SetMotorReverseDirection(Index, _reverseDirection);
            }
            catch (Exception) { }
            
        }
    }

}
