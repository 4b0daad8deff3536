using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Mint.Abstractions;
using Mint.Configuration;
using Serilog;
using Utils;

namespace Mint.Hardware
{
    /// <summary>
    /// Each instance serves the single motor index passed to the constructor; events for other
    /// indices are filtered out before reaching the handlers.
    /// </summary>
    class MotorController : CommonMotorClientBase, IDisposable
    {

        IMotorHardwareService ClientService { get; set; }


        /// <summary>
        /// Looks up the configuration by motor index for the constructor, for each connection, for
        /// homing and for the unit converters; the calls at construction and on connection handle a
        /// null result.
        /// </summary>
        private Func<int, MotorConfiguration> GetBasicMotorConfiguration;

        LastMoveData IsMovingData { get; }




        /// <summary>
        /// Set from the configuration on each connection; while false, ActualPositionChanged never
        /// powers the motor down.
        /// </summary>
        bool UseSoftwarePowerDown { get; set; }
        /// <summary>
        /// Idle time in seconds after which a position report may power the motor down.
        /// </summary>
        double SoftwarePowerDownAfterSeconds => 5;

        /// <summary>
        /// With IsAvailable false, the guarded hooks and the power callbacks skip every hardware
        /// call.
        /// </summary>
        internal void SetUnavailable()
        {
            IsAvailable = false;
        }


        public MotorController(int index,
                               IMotorHardwareService motorService,
                               Func<int, MotorConfiguration> getBasicMotorConfiguration) : base(index)
        {
            ClientService = motorService;
            GetBasicMotorConfiguration = getBasicMotorConfiguration;

            // Both callbacks return false without touching hardware while unavailable; power-down
            // writes current 0 and power-up writes the stored _current, so the configured current
            // is kept across power cycles.
            IsMovingData = new LastMoveData(
                powerDown: () =>
                {
                    if (!IsAvailable) return false;

                    ClientService.SetMotorCurrent(Index, 0);
                    return true;
                },
                powerUp: () =>
                {
                    if (!IsAvailable) return false;

                    ClientService.SetMotorCurrent(Index, _current);
                    return true;
                });

            IsMovingData.ObserveMoving();



            // Named positions and forbidden ranges are copied only here, once per controller, so
            // repeated connection events do not add duplicates.
            var basicConfig = GetBasicMotorConfiguration(index);
            if (basicConfig != null)
            {
                NamedPositions.AddRange(basicConfig.NamedPositions);
                ForbiddenRanges.AddRange(basicConfig.ForbiddenRanges);
            }

            // Each subscription is kept in StuffToDispose so Dispose can detach it; without that
            // the service would keep calling into a disposed controller.
            StuffToDispose.Add(
                ClientService.MotorAvailableChanged
                             .Where((MotorAvailableChangedArgs x) => x.MotorIndex == index)
                             .Subscribe(WriteMotorConfigurationOnConnected));
            StuffToDispose.Add(
                ClientService.ActualPositionChanged
                             .Where(x => x.MotorIndex == index)
                             .Subscribe(ActualPositionChanged));
            StuffToDispose.Add(
                ClientService.TargetPositionChanged
                             .Where(x => x.MotorIndex == index)
                             .Subscribe(TargetPositionChanged));
            StuffToDispose.Add(
                ClientService.EndSwitchStatusChanged
                             .Where(x => x.MotorIndex == index)
                             .Subscribe(EndSwitchStatusChanged));
            StuffToDispose.Add(
                ClientService.MotorIsHomingChanged
                             .Where(x => x.MotorIndex == index)
                             .Subscribe(MotorIsHomingChanged));
        }

        /// <summary>
        /// Leaves ClientService, the configuration delegate and IsMovingData unset.
        /// </summary>
        public MotorController()
        {
        }

        /// <summary>
        /// IsAvailable follows every event, including false ones; only a true event reapplies the
        /// configuration, and a missing configuration logs an error and leaves IsConfigurationSet
        /// unchanged.
        /// </summary>
        void WriteMotorConfigurationOnConnected(MotorAvailableChangedArgs args)
        {
            IsAvailable = args.IsAvailable;

            if (args.IsAvailable)
            {
                var config = GetBasicMotorConfiguration(args.MotorIndex);

                if (config == null)
                {
                    Log.Error("Motor {index} configuration was not found!", args.MotorIndex);
                    return;
                }

                UseSoftwarePowerDown = config.UseSoftwarePowerDown;

                Title = config.Title;
                LongTitle = config.LongTitle;
                ZeroOffset = config.ZeroOffset;
                MaximalPosition = config.MaximalPosition;
                UnitName = config.UnitName;
                Affix = config.Affix;
                ReverseDirection = config.ReverseDirection;
                Factor = config.Factor;

                MinimalVelocity = config.MinimalVelocity;
                MaximalVelocity = config.MaximalVelocity;
                Acceleration = config.Acceleration;
                RequiredAccessLevel = config.RequiredAccessLevel;
                Current = config.Current;

                SuperUnitsCalculator = config.SuperUnitsCalculator;

                // Target is read back from the hardware rather than taken from the configuration,
                // so the board's current target is kept after a reconnect.
                TargetPosition = ClientService.GetMotorTargetPosition(Index);

                ForbiddenRangesGeneratorMargin = config.ForbiddenRangesGeneratorMargin;
                BacklashCompensationSize = config.BacklashCompensationSize;
                UseTwoSidedBacklashCompensation = config.UseTwoSidedBacklashCompensation;

                IgnoreLeftSwitch = config.IgnoreLeftSwitch;
                IgnoreRightSwitch = config.IgnoreRightSwitch;

                InverseLeftSwitch = config.InverseLeftSwitch;
                InverseRightSwitch = config.InverseRightSwitch;


                SwapSwitches = config.SwapSwitches;


                _stepDivision = config.StepDivision;

                ResetOnLaunch = config.ResetOnLaunch;


                // These overrides run after the configured Ignore flags are copied above, so the
                // homing mode wins: FirstLeftThenRight ignores both switches and
                // TurnOnLeftSwitchForHomingOnly ignores the left one.
                if (config.CustomHomingLogic == MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight)
                {
                    IgnoreLeftSwitch = true;
                    IgnoreRightSwitch = true;
                }

                if (config.CustomHomingLogic == MotorConfiguration.CustomHomingLogicEnum.TurnOnLeftSwitchForHomingOnly)
                {
                    IgnoreLeftSwitch = true;
                }


                // Until this is set, CheckIfApproachingForbiddenRange always returns false.
                IsConfigurationSet = true;
            }
        }

        bool IsConfigurationSet { get; set; }


        private int _targetPositionWithBacklashCompensation;

        // any from backlash takes control. We can this way move precisely.
        int _TargetPositionWithBacklashCompensation
        {
            get => _targetPositionWithBacklashCompensation;
            // Also raises IsWaitingForBacklash, since that value is derived from this field.
            set
            {
                if (_targetPositionWithBacklashCompensation == value) return;
                _targetPositionWithBacklashCompensation = value;
                OnPropertyChanged(nameof(IsWaitingForBacklash));
                OnPropertyChanged(nameof(_TargetPositionWithBacklashCompensation));
            }
        }

        bool IsBackLashEnabled => BacklashCompensationSize != 0;
        /// <summary>
        /// True while the first, overshooting leg of a backlash move is pending; the stop hooks set
        /// both targets equal to clear it.
        /// </summary>
        bool IsWaitingForBacklash =>
            _TargetPositionWithBacklashCompensation != TargetPosition;

        public MotorHomingResult LastHomingResult { get; set; }







        /// <summary>
        /// Syncing the backlash target with TargetPosition stops ActualPositionChanged from issuing
        /// the second leg after a stop.
        /// </summary>
        protected override void StopMotorHoming()
        {
            if (IsBackLashEnabled) _TargetPositionWithBacklashCompensation = TargetPosition;
            ClientService.StopMotorHoming(Index);
        }
        protected override void StopMotorMoving()
        {
            if (IsBackLashEnabled) _TargetPositionWithBacklashCompensation = TargetPosition;
            ClientService.StopMotor(Index);
        }
        /// <summary>
        /// Example: MaximalPosition 10000, ZeroOffset 1 and StepDivision 4 give 10000 + 16 = 10016;
        /// at a velocity of 5000 per second that is about 2.003 s, so 2.003 × 2.3 + 6 ≈ 10.607 s
        /// returns 10607 ms.
        /// </summary>
        int CalculateMaxMsForMotorFullRangeTravel()
        {
            // calculate max ms for a motors to go from left to right switch.
            double vel = ConvertSpeedToPhysicalUnits(Index, MaximalVelocity);
            double timeSec = (MaximalPosition + ZeroOffset * Math.Pow(2, StepDivision)) / vel; // relies on fact that left is 0

            // add some factor of safety and return in milliseconds.
            return (int)Math.Round(1000d * (timeSec * 2.3 + 6)); // 2.3 and 6 was determined experimentaly. /// Used to be 2.1 and 5 before.
        }
        /// <summary>
        /// Does nothing while unavailable; the Skip mode sends no hardware command and only reports
        /// homing started and then, after one second, finished successfully with difference 0.
        /// </summary>
        protected override void StartMotorHoming()
        {
            if (!IsAvailable) return;


            if (GetBasicMotorConfiguration(Index).CustomHomingLogic
                == MotorConfiguration.CustomHomingLogicEnum.Skip)
            {
                Task.Factory.StartNew(async () =>
                {
                    MotorIsHomingChanged(new MotorIsHomingChangedArgs(Index, true, null));
                    await Task.Delay(1000);
                    MotorIsHomingChanged(new MotorIsHomingChangedArgs(Index,
                                                                      false,
                                                                      new MotorHomingResult(true, "", 0)));
                });
            }
            else
            {
                IsMovingData.PowerUpIfDown();

                // The zero offset is scaled by 2^StepDivision and rounded, e.g. ZeroOffset 1.5
                // with StepDivision 3 sends 12; the timeout comes from
                // CalculateMaxMsForMotorFullRangeTravel.
                ClientService.StartHomingProcedure(Index,
                                                   (int)Math.Round(ZeroOffset * Math.Pow(2, StepDivision)),
                                                   MaximalPosition,
                                                   CalculateMaxMsForMotorFullRangeTravel());
            }
        }
        void ActualPositionChanged(PositionChangedArgs args)
        {
            // Must be computed before ActualPosition is overwritten below, since a changed
            // position counts as movement.
            bool isMoving = IsHoming || IsMoving || ActualPosition != args.Position;

            if (UseSoftwarePowerDown)
            {
                if (isMoving)
                {
                    IsMovingData.ObserveMoving();
                }
                else
                {
                    // The idle check runs only when a position report arrives while stopped, so
                    // power-down happens at the first such report after more than five idle
                    // seconds.
                    if (IsMovingData.SecondsSinceLastMove > SoftwarePowerDownAfterSeconds)
                    {
                        IsMovingData.PowerDownIfUp();
                    }
                }
            }

            // Order matters: units come from steps, super units from units, and both
            // forbidden-range checks read the freshly updated unit position.
            ActualPosition = args.Position;
            ActualPositionInUnits = ConvertStepsToUnits(args.Position);
            ActualPositionInSuperUnits = ConvertUnitsToSuperUnits(ActualPositionInUnits);

            IsInForbiddenRange = CheckIfIsInForbiddenRange();
            ApproachingForbiddenRange = CheckIfApproachingForbiddenRange(ActualPositionInUnits,
                                                                         TargetPositionInUnits,
                                                                         isMoving);


            #region backlash
            // Second leg of a backlash move: e.g. target 1000 with compensation 50 first drives to
            // 1050; when the reported position reaches 1050, the real target 1000 is sent.
            bool isPositionValueNeedsToBeLastInBacklashingMotion =
                IsBackLashEnabled
                && IsWaitingForBacklash
                && args.Position == _TargetPositionWithBacklashCompensation
                && _TargetPositionWithBacklashCompensation != TargetPosition
                && IsAvailable;

            if (isPositionValueNeedsToBeLastInBacklashingMotion)
            {
                IsMovingData.PowerUpIfDown();
                ClientService.SetMotorTargetPosition(Index, _targetPosition);
            }
            #endregion
        }


        private bool _approachingForbiddenRange;
        public bool ApproachingForbiddenRange
        {
            get => _approachingForbiddenRange;
            private set
            {
                if (_approachingForbiddenRange == value) return;
                _approachingForbiddenRange = value;
                OnPropertyChanged(nameof(ApproachingForbiddenRange));
            }
        }
        private bool _isInForbiddenRange;
        public bool IsInForbiddenRange
        {
            get => _isInForbiddenRange;
            private set
            {
                if (_isInForbiddenRange == value) return;
                _isInForbiddenRange = value;
                OnPropertyChanged(nameof(IsInForbiddenRange));
            }
        }


        /// <summary>
        /// Reads ActualPositionInUnits, so it gives current results only after
        /// ActualPositionChanged has updated that value.
        /// </summary>
        bool CheckIfIsInForbiddenRange()
        {
            double pos = ActualPositionInUnits;
            return ForbiddenRanges.Any((ForbiddenMotorPositionRange x) => x.IsEnabled && x.IsPositionInRange(pos));
        }
        /// <summary>
        /// Returns false when stationary or before a configuration is applied; otherwise true if
        /// any enabled range lies on the path from actual to target.
        /// </summary>
        bool CheckIfApproachingForbiddenRange(double actualPos, double targetPosition, bool isMoving)
        {
            if (!isMoving || !IsConfigurationSet) return false;
            return ForbiddenRanges.Any(x => x.IsEnabled && x.WillCrossThisRange(actualPos, targetPosition));
        }



        /// <summary>
        /// Writes the backing fields instead of the TargetPosition properties, so a target reported
        /// by the hardware does not pass through the property setters.
        /// </summary>
        void TargetPositionChanged(PositionChangedArgs args)
        {
            _targetPosition = args.Position;
            _targetPositionInUnits = ConvertStepsToUnits(args.Position);
            _targetPositionInSuperUnits = ConvertUnitsToSuperUnits(TargetPositionInUnits);
        }



        /// <summary>
        /// Bit flags recording which switches have reported at least once: 1 for left, 2 for right,
        /// 3 for both.
        /// </summary>
        private int _hasSwitchesState;
        int _HasSwitchesState
        {
            get => _hasSwitchesState;
            set
            {
                if (value == _hasSwitchesState) return;
                _hasSwitchesState = value;
                OnPropertyChanged(nameof(_HasSwitchesState));
            }
        }

        void EndSwitchStatusChanged(EndSwitchStatusChangedArgs args)
        {
            // The guards add each bit at most once, e.g. a second left report at state 1 or 3
            // leaves the value unchanged.
            if (_HasSwitchesState == 0 || _HasSwitchesState == 2)
                if (args.Switch == MotorSwitch.Left)
                    _HasSwitchesState += 1;
            if (_HasSwitchesState == 0 || _HasSwitchesState == 1)
                if (args.Switch == MotorSwitch.Right)
                    _HasSwitchesState += 2;




            // A switch change counts as strange only when the motor is idle, both switches have
            // reported before and the switch is not ignored; it compares against the old pressed
            // state, so it must run before the flags are updated.
            bool isStrangeSwitches = false;
            if (!IsMoving && !IsHoming && _HasSwitchesState == 3)
                if ((args.Switch == MotorSwitch.Left && IsLeftSwitchPressed != args.IsPressed && !IgnoreLeftSwitch) ||
                     (args.Switch == MotorSwitch.Right && IsRightSwitchPressed != args.IsPressed && !IgnoreRightSwitch))
                    isStrangeSwitches = true;

            if (args.Switch == MotorSwitch.Left)
                IsLeftSwitchPressed = args.IsPressed;
            if (args.Switch == MotorSwitch.Right)
                IsRightSwitchPressed = args.IsPressed;

            if (isStrangeSwitches)
            {
                // Metric value packs left as 1 and right as 2, e.g. both pressed gives 3.
                var strangeSwitches = new Microsoft.ApplicationInsights.DataContracts.MetricTelemetry(
                        "StrangeSwitches",
                        (IsLeftSwitchPressed ? 1 : 0) + (IsRightSwitchPressed ? 2 : 0));
                strangeSwitches.Properties.Add("MotorIndex", Index.ToString());
                strangeSwitches.Properties.Add("MotorTitle", Title);
                strangeSwitches.Properties.Add("LeftSwitch", IsLeftSwitchPressed ? "1" : "0");
                strangeSwitches.Properties.Add("RightSwitch", IsRightSwitchPressed ? "1" : "0");
                ApplicationInsightsWeaver.Logger.Client.TrackMetric(strangeSwitches);
                Log.Warning("Strange switches state change for motor {title}. New state: {state}.", Title, strangeSwitches.Value.ToNiceString(1, false));
            }


            // Stops a move heading toward a pressed switch, with the left one at lower positions
            // and the right one at higher, except during homing or when that switch is ignored.
            if (IsLeftSwitchPressed && TargetPosition < ActualPosition && !IsHoming && !IgnoreLeftSwitch)
                StopMotorMoving();
            if (IsRightSwitchPressed && TargetPosition > ActualPosition && !IsHoming && !IgnoreRightSwitch)
                StopMotorMoving();
        }


        /// <summary>
        /// Results are recorded and sent as metrics only on a finish event carrying a result; the
        /// Skip start event passes null and only updates IsHoming.
        /// </summary>
        void MotorIsHomingChanged(MotorIsHomingChangedArgs args)
        {
            IsHoming = args.IsHoming;

            if (args.HomingFinishedResult != null)
            {
                if (!args.IsHoming)
                {
                    LastHomingResult = args.HomingFinishedResult;

                    var resetMotorMetric = new Microsoft.ApplicationInsights.DataContracts.MetricTelemetry(
                        "ResetMotor",
                        args.HomingFinishedResult.LatchedPositionDifference);
                    resetMotorMetric.Properties.Add("IsOk", args.HomingFinishedResult.IsSuccess.ToString());
                    resetMotorMetric.Properties.Add("FailureReason", args.HomingFinishedResult.FailureDescription);
                    resetMotorMetric.Properties.Add("MotorIndex", Index.ToString());
                    resetMotorMetric.Properties.Add("MotorTitle", Title);
                    ApplicationInsightsWeaver.Logger.Client.TrackMetric(resetMotorMetric);

                    //quick fix
                    TargetPositionByRelative += 1;
                    TargetPositionByRelative -= 1;

                }
                // Logged for any event that carries a result, whether or not homing has finished.
                Log.Debug(Index + " " + args.HomingFinishedResult?.ToString());
            }
        }




        #region converters



        /// <summary>
        /// Hands the motor's configuration to the service converters as a dynamic value.
        /// </summary>
        dynamic GetSpeedCalculationAdditionalInfo(int motorIndex)
        {
            return GetBasicMotorConfiguration(motorIndex);
        }


        public double ConvertAccelerationToPhysicalUnits(int motorIndex, int acceleration)
        {
            return ClientService.ConvertAccelerationToPhysicalUnits(motorIndex, acceleration, GetSpeedCalculationAdditionalInfo(motorIndex));
        }
        public int ConvertAccelerationToBoardUnits(int motorIndex, double acceleration)
        {
            return ClientService.ConvertAccelerationToBoardUnits(motorIndex, acceleration, GetSpeedCalculationAdditionalInfo(motorIndex));
        }
        public double ConvertSpeedToPhysicalUnits(int motorIndex, int speed)
        {
            return ClientService.ConvertSpeedToPhysicalUnits(motorIndex, speed, GetSpeedCalculationAdditionalInfo(motorIndex));
        }
        public int ConvertSpeedToBoardUnits(int motorIndex, double speed)
        {
            return ClientService.ConvertSpeedToBoardUnits(motorIndex, speed, GetSpeedCalculationAdditionalInfo(motorIndex));
        }

        #endregion converters




        /// <summary>
        /// Asks the service directly rather than returning the cached ActualPosition, which changes
        /// only when a position event arrives.
        /// </summary>
        public int GetFreshMotorActualPositon()
        {
            return ClientService.GetMotorActualPosition(Index);
        }




        /// <summary>
        /// Also powers the motor up before any move; unavailable motors get no command at all.
        /// </summary>
        void SetTargetPositionWithBacklashCompensation()
        {
            if (!IsAvailable) return;
            IsMovingData.PowerUpIfDown();

            // Direction matches when the move sign times the compensation sign is 1, e.g. actual
            // 0, target 1000 and compensation +50 give 1 × 1 = 1, while actual 2000 toward 1000
            // gives −1.
            bool isMotionInBacklashDirection = Math.Sign(_targetPosition - ActualPosition) * Math.Sign(BacklashCompensationSize) == 1;


            // With compensation off, a zero-length move, a move against the backlash direction
            // without two-sided mode, or an overshoot position that is invalid, the plain target
            // is sent in one move.
            if (IsBackLashEnabled && _targetPosition != ActualPosition)
            {
                if (isMotionInBacklashDirection || UseTwoSidedBacklashCompensation)
                {
                    if (CheckIfPositionIsValid(_targetPosition + BacklashCompensationSize))
                    {
                        _TargetPositionWithBacklashCompensation = _targetPosition + BacklashCompensationSize;
                        ClientService.SetMotorTargetPosition(Index, _TargetPositionWithBacklashCompensation);
                        return;
                    }
                }
            }

            ClientService.SetMotorTargetPosition(Index, _targetPosition);
        }
        /// <summary>
        /// All four target hooks share one path, so every move gets the same backlash and power-up
        /// handling.
        /// </summary>
        protected override void SetMotorTargetPosition()
        {
            SetTargetPositionWithBacklashCompensation();
        }
        protected override void SetMotorTargetPositionRelative(int diff)
        {
            // TargetPosition is updated first, since SetTargetPositionWithBacklashCompensation
            // reads _targetPosition.
            TargetPosition += diff; /* Checks in this setter */
            SetTargetPositionWithBacklashCompensation();
        }
        protected override void SetMotorTargetPositionInUnits()
        {
            SetTargetPositionWithBacklashCompensation();
        }
        protected override void SetMotorTargetPositionInSuperUnits()
        {
            SetTargetPositionWithBacklashCompensation();
        }


        protected override void SetMotorAcceleration()
        {
            ClientService.SetMotorAcceleration(Index, _acceleration);
        }
        /// <summary>
        /// The new current reaches the service through IsMovingData; the constructor's powerUp
        /// callback is the code here that writes _current.
        /// </summary>
        protected override void SetMotorCurrent()
        {
            if (!IsAvailable) return;
            IsMovingData.PowerUp();
        }
        protected override void SetMotorReverseDirection()
        {
            if (!IsAvailable) return;
            ClientService.SetMotorReverseDirection(Index, _reverseDirection);
        }
        protected override void SetMotorMaximalPosition()
        {
            if (!IsAvailable) return;
            ClientService.SetMotorMaximalPosition(Index, _maximalPosition);
        }
        protected override void SetMotorMinimalVelocity()
        {
            if (!IsAvailable) return;
            ClientService.SetMotorMinimalVelocity(Index, _minimalVelocity);
        }
        protected override void SetMotorMaximalVelocity()
        {
            ClientService.SetMotorMaximalVelocity(Index, _maximalVelocity);
        }




        #region IDisposable Support


        /// <summary>
        /// Holds the event subscriptions made in the constructor.
        /// </summary>
        System.Collections.Generic.List<IDisposable> StuffToDispose = new System.Collections.Generic.List<IDisposable>();
        bool disposedValue = false;
        /// <summary>
        /// disposedValue makes repeated calls harmless, and clearing the list drops the references
        /// after each subscription is disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    StuffToDispose.ForEach(x => x.Dispose());
                    StuffToDispose.Clear();
                }

                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion



    }
}
