/*
 * Holds the configuration and position state of one motor, raises change notifications for it, and
 * converts positions between steps, units and super units. Each public setter checks its guards
 * (homing, frozen, step range, limit switches), writes the new value through an
 * underscore-prefixed protected property, and then calls a protected hook, so a derived class
 * learns of a change only after it has been stored. Those protected properties only store and
 * notify, which lets a derived class load state without firing hooks. Target position in steps is
 * the primary value: units and super units are derived from it, and it is re-derived after any
 * change to Affix, Factor or StepDivision. Two methods copy the state into full and lean snapshot
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Mint.Abstractions;
using Utils;
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;

namespace Mint
{
    /// <summary>
    /// Derived classes implement the abstract hooks and supply the read-only state (actual
    /// positions, switch flags, homing, availability, switch options) through protected setters,
    /// because public code cannot write those members.
    /// </summary>
    public abstract class CommonMotorClientBase : INotifyPropertyChanged
    {
        #region Constructors

        #region Public Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="index"></param>
        protected CommonMotorClientBase(int index)
        {
            // Index goes through its public setter, so a listener that is already attached would
            // be told of the change, although none can be attached yet inside the constructor.
            Index = index;
            // Subscribing here keeps TargetNamedPosition and TargetNamedPositionIndex in step
            // whenever NamedPositions raises CollectionChanged, for example when an entry whose
            // Position equals the current target is added or removed.
            NamedPositions.CollectionChanged += NamedPositions_CollectionChanged;
        }

        /// <summary>
        /// Leaves Index at 0 and attaches no CollectionChanged handler, so with this constructor
        /// the named-target lookup is refreshed only when _targetPosition changes.
        /// </summary>
        public CommonMotorClientBase()
        {
        }

        #endregion Public Constructors

        #endregion Constructors

        #region Events

        /// <summary>
        ///     This events gets called if one of its properties has changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Methods

        #region Protected Methods
        /// <summary>
        /// The public setters and command methods call these abstract hooks only after their guards
        /// pass, and setters call them only after the backing value is stored, so an implementation
        /// reads the new value from the matching property. The relative hook instead receives the
        /// signed step difference from the old target.
        /// </summary>
        protected abstract void SetMotorTargetPosition();
        protected abstract void SetMotorTargetPositionRelative(int diff);
        protected abstract void SetMotorTargetPositionInUnits();
        protected abstract void SetMotorTargetPositionInSuperUnits();
        protected abstract void StartMotorHoming();
        protected abstract void StopMotorHoming();
        protected abstract void StopMotorMoving();
        protected abstract void SetMotorAcceleration();
        protected abstract void SetMotorCurrent();
        protected abstract void SetMotorReverseDirection();
        protected abstract void SetMotorMaximalPosition();
        protected abstract void SetMotorMinimalVelocity();
        protected abstract void SetMotorMaximalVelocity();
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is given, as in
        /// IsAvailable; elsewhere string literals name dependent or derived properties so bindings
        /// re-read them too.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// The base implementation does nothing with the EventTelemetry it receives; an override
        /// can inspect or change it.
        /// </summary>
        [InterceptTelemetry]
        protected virtual void InterceptTelemetryData(EventTelemetry data)
        {
        }
        #endregion Protected Methods

        #region Public Methods

        #region Conversion

        /// <summary>
        /// round trips the position for debugging
        /// </summary>
        /// <param name="units">double</param>
        /// <returns>double</returns>
        public double RoundTripUnits(double units)
        {
            // The result shows how a value snaps to the step grid. With Affix 10, Factor 2,
            // StepDivision 4 (32 steps per unit), 20.01 becomes 320.32 steps, rounds to 320, and
            // returns 20.0. An out-of-range input becomes NaN in the inner call and stays NaN.
            return ConvertStepsToUnits(ConvertUnitsToSteps(units));
        }

        /// <summary>
        /// Converts position in steps to position in units, using scaling factors set in the motor configuration.
        /// </summary>
        /// 
        /// <param name="steps">Position in steps.</param>
        /// 
        /// <returns>
        /// Position in units.
        /// </returns>
        public double ConvertStepsToUnits(double steps)
        {
            // The valid unit range comes from step 0 and MaximalPosition, so a steps value outside
            // that span gives NaN. A NaN input also gives NaN, because both comparisons with NaN
            // are false and the NaN itself is returned.
            var units = ConvertStepsToUnitsNoRangeCheck(steps);
            if (units < MinimalPositionInUnits || units > MaximalPositionInUnits)
            {
                return double.NaN;
            }

            return units;
        }

        /// <summary>
        /// MaximalPositionInUnits and MinimalPositionInUnits are computed with this unchecked
        /// method. The checked ConvertStepsToUnits reads those bounds, so they must use this form,
        /// or the two would call each other without end.
        /// </summary>
        public double ConvertStepsToUnitsNoRangeCheck(double steps)
        {
            // Example: Affix 10, StepDivision 4 and Factor 2 give a divisor of 16 * 2 = 32, so 320
            // steps map to 10 + 320 / 32 = 20 units. A negative Factor makes units fall as steps
            // rise.
            return Affix + steps / (Math.Pow(2.0, StepDivision) * Factor);
        }

        /// <summary>
        /// This static form applies the same formula to values passed in. It serves callers that
        /// hold configuration numbers but no client instance.
        /// </summary>
        public static double ConvertStepsToUnitsNoRangeCheck(double affix, double factor, int stepDivision, double steps)
        {
            return affix + steps / (Math.Pow(2.0, stepDivision) * factor);
        }

        public double ConvertUnitsToStepsNoRangeCheck(double units)
        {
            // This is the inverse of the step formula: (20 - 10) * 16 * 2 = 320. Halves round away
            // from zero, so 2.5 becomes 3 and -2.5 becomes -3. The int cast means the double
            // result is always a whole number.
            return (int)Math.Round((units - Affix) * Math.Pow(2.0, StepDivision) * Factor, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Same arithmetic as the instance method. The integer 2 passed to Math.Pow is widened to
        /// double, so the result matches.
        /// </summary>
        public static double ConvertUnitsToStepsNoRangeCheck(double affix, double factor, int stepDivision, double units)
        {
            return (int)Math.Round((units - affix) * Math.Pow(2, stepDivision) * factor, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Converts position in units to position in steps, using scaling factors set in the motor configuration.
        /// </summary>
        /// 
        /// <param name="units">Position in units.</param>
        /// 
        /// <returns>
        /// Position in steps.
        /// </returns>
        public double ConvertUnitsToSteps(double units)
        {
            // The range test is done in steps, after rounding. A unit value just outside the unit
            // bounds can still be accepted if it rounds onto step 0 or MaximalPosition.
            var steps = (int) ConvertUnitsToStepsNoRangeCheck(units);

            if (!CheckIfPositionIsValid(steps))
            {
                return double.NaN;
            }

            return steps;
        }

        public double ConvertSuperUnitsToUnits(double superUnits)
        {
            // The bounds are ordered before the calculator sees them, because a negative Factor
            // makes MinimalPositionInUnits come from MaximalPosition instead of step 0.
            var rhsMin = Math.Min(MinimalPositionInUnits, MaximalPositionInUnits);
            var rhsMax = Math.Max(MinimalPositionInUnits, MaximalPositionInUnits);
            // Whatever the calculator returns is validated by converting it to steps, so a
            // super-unit value that maps outside 0..MaximalPosition comes back as NaN.
            var result = SuperUnitsCalculator.CalculatePositionInUnits(superUnits, rhsMin, rhsMax);
            if (!CheckIfPositionInUnitsIsValid(result))
            {
                return double.NaN;
            }

            return result;
        }

        public double ConvertUnitsToSuperUnits(double units)
        {
            // Validation happens before the calculator is called, so the calculator is only ever
            // given unit values that map to a valid step.
            if (!CheckIfPositionInUnitsIsValid(units))
            {
                return double.NaN;
            }

            return SuperUnitsCalculator.CalculatePositionInSuperUnits(units);
        }

        /// <summary>
        /// Check if position in steps is valid.
        /// </summary>
        /// <param name="position">Position in steps.</param>
        /// <returns>true if is valid, otherwise false.</returns>
        public bool CheckIfPositionIsValid(int position)
        {
            // The range is inclusive at both ends: with MaximalPosition 1000, steps 0 and 1000
            // pass, while -1 and 1001 fail. If MaximalPosition is negative, no position passes.
            return position >= 0 && !(position > MaximalPosition);
        }

        /// <summary>
        /// Check if position in units is valid.
        /// </summary>
        /// <param name="position">Position in units.</param>
        /// <returns>true if is valid, otherwise false.</returns>
        public bool CheckIfPositionInUnitsIsValid(double position)
        {
            // NaN from ConvertUnitsToSteps is the only failure signal, so this is true exactly
            // when the rounded step lies in 0..MaximalPosition.
            return !double.IsNaN(ConvertUnitsToSteps(position));
        }

        #endregion Conversion

        #endregion Public Methods

        #region PropertyChange
        /// <summary>
        /// These virtual hooks follow the same calling rule as the abstract ones, but their bodies
        /// are empty, so a derived class overrides only the settings it must act on.
        /// </summary>
        protected virtual void SetMotorIsFrozen()
        {
        }
        protected virtual void SetMotorTitle()
        {
        }
        protected virtual void SetMotorRequiredAccessLevel()
        {
        }
        protected virtual void SetMotorLongTitle()
        {
        }
        protected virtual void SetMotorResetOnLaunch()
        {
        }
        protected virtual void SetForbiddenRangesGeneratorMargin()
        {
        }
        protected virtual void SetMotorZeroOffset()
        {
        }
        protected virtual void SetMotorUnitName()
        {
        }
        protected virtual void SetMotorBacklashCompensationSize()
        {
        }
        protected virtual void SetMotorUseTwoSidedBacklashCompensation()
        {
        }
        protected virtual void SetMotorAffix()
        {
        }
        protected virtual void SetMotorFactor()
        {
        }
        #endregion

        /// <summary>
        ///     Get or set index of motor.
        /// </summary>
        int _Index;
        /// <summary>
        /// Set by the indexed constructor. It is also copied into both snapshots, where it
        /// identifies the motor.
        /// </summary>
        [IgnoreTelemetry]
        public int Index
        {
            get { return this._Index; }
            set
            {
                if (this._Index == value)
                    return;

                this._Index = value;
                this.OnPropertyChanged("Index");
            }
        }

        /// <summary>
        ///     Get or set if motor is available.
        /// </summary>
        bool _IsAvailable;

        /// <summary>
        /// Only derived classes can change availability. Writing the same value raises no
        /// notification.
        /// </summary>
        public bool IsAvailable
        {
            get { return _IsAvailable; }
            protected set
            {
                if (_IsAvailable == value)
                    return;

                _IsAvailable = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        ///     Get or set list of named positions of the motor.
        /// </summary>
        FullyObservableCollection<NamedMotorPosition> _NamedPositions = new FullyObservableCollection<NamedMotorPosition>();

        /// <summary>
        /// The collection instance can only be replaced from inside this class. Callers change its
        /// contents, which raises CollectionChanged for the handler attached in the indexed
        /// constructor.
        /// </summary>
        public FullyObservableCollection<NamedMotorPosition> NamedPositions
        {
            get { return _NamedPositions; }
            private set
            {
                if (Equals(NamedPositions, value))
                    return;

                _NamedPositions = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The collection reference is fixed but its contents can change. GetRepresentationalState
        /// wraps it in a ForbiddenMotorPositionRangeData.
        /// </summary>
        public FullyObservableCollection<ForbiddenMotorPositionRange> ForbiddenRanges { get; } = new FullyObservableCollection<ForbiddenMotorPositionRange>();

        /// <summary>
        ///     Get or set class that handles conversions between position in units and in super units.
        /// </summary>
        MotorSuperUnits _superUnitsCalculator = new MotorSuperUnits(MotorSuperUnitsParserEnum.mXParser);
        /// <summary>
        /// By default the calculator is created with the mXParser option. Replacing it changes how
        /// ConvertSuperUnitsToUnits and ConvertUnitsToSuperUnits map values from then on.
        /// </summary>
        public MotorSuperUnits SuperUnitsCalculator
        {
            get { return this._superUnitsCalculator; }
            set
            {
                // Equals is used, so setting the same instance again raises no notification.
                if (Equals(this._superUnitsCalculator, value))
                    return;

                this._superUnitsCalculator = value;
                this.OnPropertyChanged("SuperUnitsCalculator");
            }
        }
        #region Position and target position

        protected virtual void SetMotorIsPositionControlEnabled() { }

        /// <summary>
        ///     Check if is possible to move according to switches position.
        /// </summary>
        private bool CheckIfCanMoveMotorDueSwitches(int oldPosition, int newPosition)
        {
            // Movement is judged by direction from the old target. With the left switch pressed
            // and not ignored, 500 to 400 is refused and 500 to 600 is allowed. The right switch
            // refuses increases in the same way. An unchanged position always passes.
            if (IsLeftSwitchPressed && !IgnoreLeftSwitch)
            {
                if (newPosition < oldPosition)
                    return false;
            }

            if (IsRightSwitchPressed && !IgnoreRightSwitch)
            {
                if (newPosition > oldPosition)
                    return false;
            }

            return true;
        }

        /// <summary>
        ///     Set NamedTargetPosition according to value of the TargetPosition.
        /// </summary>
        private void UpdateNamedTargetPositions()
        {
            // This writes the private backing property, not the public TargetNamedPosition setter,
            // which would route back into TargetPosition. On duplicate positions the first match
            // wins, and when nothing matches the stored entry is null.
            _TargetNamedPosition = NamedPositions.FirstOrDefault(x => x.Position == _targetPosition);
            TargetNamedPositionIndex = NamedPositions.IndexOf(TargetNamedPosition);
        }

        /// <summary>
        /// Rerunning the lookup on every collection change means a target that becomes named, or
        /// stops being named, is reported without the target itself moving.
        /// </summary>
        private void NamedPositions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateNamedTargetPositions();
        }

        int _privTargetPositionField;

        /// <summary>
        ///     Property for interception. Should be used only in this class!
        /// </summary>
        private int _Priv_targetPosition
        {
            // _targetPosition reads and writes go through this property, so every target change
            // passes through here before the named-position lookup runs.
            get
            {
                return this._privTargetPositionField;
            }

            set
            {
                if (this._privTargetPositionField == value)
                    return;

                this._privTargetPositionField = value;
                // Along with the backing names, both step-target views and IsMoving are announced,
                // because all three getters read this value.
                this.OnPropertyChanged("_targetPosition");
                this.OnPropertyChanged("TargetPosition");
                this.OnPropertyChanged("IsMoving");
                this.OnPropertyChanged("TargetPositionByRelative");
                this.OnPropertyChanged("_Priv_targetPosition");
            }
        }

        /// <summary>
        ///     Get or set encoder target position of the motor.
        /// </summary>
        [IgnoreTelemetry]
        protected int _targetPosition
        {
            get
            {
                return this._Priv_targetPosition;
            }

            set
            {
                // The guard stops a write of the same value from rerunning the named-position
                // lookup and repeating notifications.
                if (this._targetPosition == value)
                    return;

                this._Priv_targetPosition = value;
                // The named lookup runs before the TargetPosition notifications below, so a
                // listener reacting to them already sees the matching TargetNamedPosition.
                // Listeners may receive the same property name more than once per change, because
                // the inner setter announces it too.
                this.UpdateNamedTargetPositions();
                this.OnPropertyChanged("TargetPosition");
                this.OnPropertyChanged("IsMoving");
                this.OnPropertyChanged("TargetPositionByRelative");
                this.OnPropertyChanged("_targetPosition");
            }
        }

        public int TargetPosition
        {
            get { return this._targetPosition; }
            set
            {
                if (TargetPosition == value)
                    return;

                // The new target must not be in a homing or frozen state, must lie in
                // 0..MaximalPosition, and must pass the switch test against the old target.
                // Otherwise nothing is stored and no hook is called.
                if (!IsHoming && !IsFrozen && CheckIfPositionIsValid(value) && CheckIfCanMoveMotorDueSwitches(_targetPosition, value))
                {
                    // Units and super units are updated before the steps, so by the time
                    // _targetPosition announces TargetPosition, its derived values already match.
                    // Example: 320 steps with 32 steps per unit and Affix 10 gives 20 units.
                    _targetPositionInUnits = ConvertStepsToUnits(value);
                    _targetPositionInSuperUnits = ConvertUnitsToSuperUnits(_targetPositionInUnits);
                    _targetPosition = value;
                    SetMotorTargetPosition();
                }

                // These are raised even when the value was rejected, so a bound view re-reads the
                // getter and shows the target that actually stands.
                this.OnPropertyChanged("IsMoving");
                this.OnPropertyChanged("TargetPosition");
            }
        }

        /// <summary>
        /// Shares storage with TargetPosition and has the same guards. The difference is that the
        /// hook receives a relative move instead of the absolute target.
        /// </summary>
        public int TargetPositionByRelative
        {
            get { return this._targetPosition; }
            set
            {
                if (TargetPositionByRelative == value)
                    return;

                // The difference must be taken before _targetPosition is overwritten. Example: old
                // target 100, new value 150, diff 50.
                var diff = value - _targetPosition;
                if (!IsHoming && !IsFrozen && CheckIfPositionIsValid(value) && CheckIfCanMoveMotorDueSwitches(_targetPosition, value))
                {
                    _targetPositionInUnits = ConvertStepsToUnits(value);
                    _targetPositionInSuperUnits = ConvertUnitsToSuperUnits(_targetPositionInUnits);
                    _targetPosition = value;
                    SetMotorTargetPositionRelative(diff);
                }

                this.OnPropertyChanged("TargetPositionByRelative");
            }
        }

        double _targetPositionInUnitsField;

        /// <summary>
        ///     Get or set target position in units of the motor.
        /// </summary>
        protected double _targetPositionInUnits
        {
            get
            {
                return this._targetPositionInUnitsField;
            }

            set
            {
                // Announcing both unit views keeps the absolute and relative unit bindings in
                // step, because they read the same backing value.
                if (this._targetPositionInUnitsField == value)
                    return;

                this._targetPositionInUnitsField = value;
                this.OnPropertyChanged("TargetPositionInUnits");
                this.OnPropertyChanged("TargetPositionInUnitsRelative");
                this.OnPropertyChanged("_targetPositionInUnits");
            }
        }

        public double TargetPositionInUnits
        {
            get { return this._targetPositionInUnits; }
            set
            {
                if (TargetPositionInUnits == value)
                    return;

                // Validity is checked by a trial conversion to steps. Only values that map into
                // 0..MaximalPosition reach the switch test.
                if (!IsHoming && !IsFrozen && CheckIfPositionInUnitsIsValid(value))
                {
                    var steps = (int)ConvertUnitsToSteps(value);
                    if (CheckIfCanMoveMotorDueSwitches(_targetPosition, steps))
                    {
                        _targetPosition = steps;
                        // Units are re-derived from the stored steps, so the stored value snaps to
                        // the step grid. Example: 20.01 requested, 320 steps stored, 20.0 kept.
                        _targetPositionInUnits = ConvertStepsToUnits(_targetPosition);
                        _targetPositionInSuperUnits = ConvertUnitsToSuperUnits(_targetPositionInUnits);
                        SetMotorTargetPositionInUnits();
                    }
                }

                this.OnPropertyChanged("TargetPositionInUnits");
            }
        }

        public double TargetPositionInUnitsRelative
        {
            get { return this._targetPositionInUnits; }
            set
            {
                // Shares storage with TargetPositionInUnits. An accepted value sends a step
                // difference to the relative hook.
                if (TargetPositionInUnitsRelative == value)
                    return;

                if (!IsHoming && !IsFrozen && CheckIfPositionInUnitsIsValid(value))
                {
                    var steps = (int)ConvertUnitsToSteps(value);
                    // The difference is in steps and is taken against the old target before it is
                    // replaced. Example: old 320, request 21 units with 32 steps per unit (352
                    // steps), diff 32.
                    var diff = steps - _targetPosition;
                    if (CheckIfCanMoveMotorDueSwitches(_targetPosition, steps))
                    {
                        _targetPosition = steps;
                        _targetPositionInUnits = ConvertStepsToUnits(_targetPosition);
                        _targetPositionInSuperUnits = ConvertUnitsToSuperUnits(_targetPositionInUnits);
                        SetMotorTargetPositionRelative(diff);
                    }
                }

                this.OnPropertyChanged("TargetPositionInUnitsRelative");
            }
        }

        double _targetPositionInSuperUnitsField;

        /// <summary>
        ///     Get or set target position in super units of the motor.
        /// </summary>
        protected double _targetPositionInSuperUnits
        {
            get
            {
                return this._targetPositionInSuperUnitsField;
            }

            set
            {
                if (this._targetPositionInSuperUnitsField == value)
                    return;

                this._targetPositionInSuperUnitsField = value;
                this.OnPropertyChanged("TargetPositionInSuperUnits");
                this.OnPropertyChanged("TargetPositionInSuperUnitsRelative");
                this.OnPropertyChanged("_targetPositionInSuperUnits");
            }
        }

        public double TargetPositionInSuperUnits
        {
            get { return this._targetPositionInSuperUnits; }
            set
            {
                // There is no equality shortcut here, so writing the current value repeats the
                // conversions and calls the hook again if the guards pass.
                if (!IsHoming && !IsFrozen)
                {
                    // A NaN result from the conversion means the value maps outside the step
                    // range, and the request is dropped without touching any state.
                    var units = ConvertSuperUnitsToUnits(value);
                    if (!double.IsNaN(units))
                    {
                        var steps = (int)ConvertUnitsToSteps(units);
                        if (CheckIfCanMoveMotorDueSwitches(_targetPosition, steps))
                        {
                            // The super-unit value is kept as given rather than re-derived from
                            // the rounded steps, so it can differ slightly from the grid position
                            // that the steps and units describe.
                            _targetPositionInSuperUnits = value;
                            _targetPosition = steps;
                            _targetPositionInUnits = ConvertStepsToUnits(_targetPosition);
                            SetMotorTargetPositionInSuperUnits();
                        }
                    }
                }

                this.OnPropertyChanged("TargetPositionInSuperUnits");
            }
        }

        public double TargetPositionInSuperUnitsRelative
        {
            get { return this._targetPositionInSuperUnits; }
            set
            {
                if (!IsHoming && !IsFrozen)
                {
                    var units = ConvertSuperUnitsToUnits(value);
                    if (!double.IsNaN(units))
                    {
                        var steps = (int)ConvertUnitsToSteps(units);
                        // As with the other relative paths, the step difference is measured from
                        // the old target before the new steps are stored.
                        var diff = steps - _targetPosition;
                        if (CheckIfCanMoveMotorDueSwitches(_targetPosition, steps))
                        {
                            _targetPositionInSuperUnits = value;
                            _targetPosition = steps;
                            _targetPositionInUnits = ConvertStepsToUnits(_targetPosition);
                            // This path shares the relative hook with the step and unit forms, so
                            // the hook sees only a step difference and not which unit system
                            // started the move.
                            SetMotorTargetPositionRelative(diff);
                        }
                    }
                }

                this.OnPropertyChanged("TargetPositionInSuperUnitsRelative");
            }
        }

        #endregion

        #region _isFrozen

        bool _isFrozenField;

        /// <summary>
        ///     Get or set if is movement of the motor frozen.
        /// </summary>
        protected bool _isFrozen
        {
            get
            {
                return this._isFrozenField;
            }

            set
            {
                if (this._isFrozenField == value)
                    return;

                this._isFrozenField = value;
                OnPropertyChanged(nameof(IsFrozen));
                OnPropertyChanged("_isFrozen");
            }
        }
        public bool IsFrozen
        {
            get { return this._isFrozen; }
            set
            {
                // Unlike most setters here, freezing is not blocked while homing. The flag blocks
                // all target setters and StartHoming, but not StopMoving or StopHoming.
                if (value != _isFrozen)
                {
                    _isFrozen = value;
                    // The hook is called only when the flag actually changes. The notification
                    // below is raised in both cases.
                    SetMotorIsFrozen();
                }

                this.OnPropertyChanged("IsFrozen");
            }
        }
        #endregion _isFrozen

        #region _title
        string _titleField = "";
        /// <summary>
        ///     Get or set name of the motor.
        /// </summary>
        protected string _title
        {
            get
            {
                return this._titleField;
            }

            set
            {
                // The comparison is ordinal and case-sensitive, so "Axis" and "axis" count as
                // different titles.
                if (string.Equals(this._titleField, value, StringComparison.Ordinal))
                    return;

                this._titleField = value;
                this.OnPropertyChanged("Title");
                this.OnPropertyChanged("_title");
            }
        }

        public string Title
        {
            get { return this._title; }
            set
            {
                if (value != _title)
                {
                    // Storing through _title announces Title. The extra notification below also
                    // fires when the value is unchanged, which refreshes bindings.
                    _title = value;
                    SetMotorTitle();
                }

                this.OnPropertyChanged("Title");
            }
        }
        #endregion _title

        #region _RequiredAccessLevel
        int _requiredAccessLevelField;
        /// <summary>
        ///     Get or set required Access Level required to user to pass in order to be able to use motor.
        /// </summary>
        protected int _RequiredAccessLevel
        {
            get
            {
                return this._requiredAccessLevelField;
            }

            set
            {
                if (this._requiredAccessLevelField == value)
                    return;

                this._requiredAccessLevelField = value;
                this.OnPropertyChanged("RequiredAccessLevel");
                this.OnPropertyChanged("_RequiredAccessLevel");
            }
        }

        public int RequiredAccessLevel
        {
            get { return this._RequiredAccessLevel; }
            set
            {
                // This value is only stored, announced and passed to its hook; no guard in this
                // class reads it.
                if (value != _RequiredAccessLevel)
                {
                    _RequiredAccessLevel = value;
                    SetMotorRequiredAccessLevel();
                }

                this.OnPropertyChanged("RequiredAccessLevel");
            }
        }
        #endregion _RequiredAccessLevel

        #region _longTitle
        string _longTitleField = "";
        /// <summary>
        ///     Get or set long name of the motor.
        /// </summary>
        protected string _longTitle
        {
            get
            {
                return this._longTitleField;
            }

            set
            {
                if (string.Equals(this._longTitleField, value, StringComparison.Ordinal))
                    return;

                this._longTitleField = value;
                this.OnPropertyChanged("LongTitle");
                this.OnPropertyChanged("_longTitle");
            }
        }

        public string LongTitle
        {
            get { return this._longTitle; }
            set
            {
                // LongTitle follows the same pattern as Title: store on change, call the hook, and
                // always re-announce.
                if (value != _longTitle)
                {
                    _longTitle = value;
                    SetMotorLongTitle();
                }

                this.OnPropertyChanged("LongTitle");
            }
        }
        #endregion _longTitle

        #region _ResetOnLaunch
        bool _resetOnLaunchField;
        /// <summary>
        ///     Get or set whether motor should be reset while software starts or not.
        /// </summary>
        protected bool _ResetOnLaunch
        {
            get
            {
                return this._resetOnLaunchField;
            }

            set
            {
                if (this._resetOnLaunchField == value)
                    return;

                this._resetOnLaunchField = value;
                this.OnPropertyChanged("ResetOnLaunch");
                this.OnPropertyChanged("_ResetOnLaunch");
            }
        }

        public bool ResetOnLaunch
        {
            get { return this._ResetOnLaunch; }
            set
            {
                // This setting can be changed while homing, because only the offset, range,
                // velocity, acceleration, current and direction setters check IsHoming.
                if (value != _ResetOnLaunch)
                {
                    _ResetOnLaunch = value;
                    SetMotorResetOnLaunch();
                }

                this.OnPropertyChanged("ResetOnLaunch");
            }
        }
        #endregion _ResetOnLaunch

        #region _zeroOffset
        int _zeroOffsetField;
        /// <summary>
        ///     Get or set zero offset in units.
        /// </summary>
        protected int _zeroOffset
        {
            get
            {
                return this._zeroOffsetField;
            }

            set
            {
                if (this._zeroOffsetField == value)
                    return;

                this._zeroOffsetField = value;
                this.OnPropertyChanged("ZeroOffset");
                this.OnPropertyChanged("_zeroOffset");
            }
        }

        public int ZeroOffset
        {
            get { return this._zeroOffset; }
            set
            {
                if (ZeroOffset == value)
                    return;

                // Refused while homing. The conversion formulas here read Affix, Factor and
                // StepDivision but not this offset.
                if (!IsHoming && value != _zeroOffset)
                {
                    _zeroOffset = value;
                    SetMotorZeroOffset();
                }

                this.OnPropertyChanged("ZeroOffset");
            }
        }
        #endregion _zeroOffset

        #region _maximalPosition
        int _maximalPositionField;
        /// <summary>
        ///     Get or set maximal position of the motor.
        /// </summary>
        protected int _maximalPosition
        {
            get
            {
                return this._maximalPositionField;
            }

            set
            {
                if (this._maximalPositionField == value)
                    return;

                this._maximalPositionField = value;
                // Both unit bounds are derived from MaximalPosition, so they are announced with
                // it. ConvertStepsToUnits range checks use the new bounds immediately.
                this.OnPropertyChanged("MaximalPosition");
                this.OnPropertyChanged("MaximalPositionInUnits");
                this.OnPropertyChanged("MinimalPositionInUnits");
                this.OnPropertyChanged("_maximalPosition");
            }
        }

        public int MaximalPosition
        {
            get { return this._maximalPosition; }
            set
            {
                if (MaximalPosition == value)
                    return;

                // Refused while homing. Lowering the limit affects later range checks only; a
                // target stored earlier is not re-validated here.
                if (!IsHoming && value != _maximalPosition)
                {
                    _maximalPosition = value;
                    SetMotorMaximalPosition();
                }

                this.OnPropertyChanged("MaximalPositionInUnits");
                this.OnPropertyChanged("MinimalPositionInUnits");
                this.OnPropertyChanged("MaximalPosition");
            }
        }
        #endregion _maximalPosition

        #region _unitName
        string _unitNameField = "";
        /// <summary>
        ///     Get or set name of the unit.
        /// </summary>
        protected string _unitName
        {
            get
            {
                return this._unitNameField;
            }

            set
            {
                if (string.Equals(this._unitNameField, value, StringComparison.Ordinal))
                    return;

                this._unitNameField = value;
                this.OnPropertyChanged("UnitName");
                this.OnPropertyChanged("_unitName");
            }
        }

        public string UnitName
        {
            get { return this._unitName; }
            set
            {
                // The unit name is not part of any conversion. It is only stored, announced and
                // passed to its hook.
                if (value != _unitName)
                {
                    _unitName = value;
                    SetMotorUnitName();
                }

                this.OnPropertyChanged("UnitName");
            }
        }
        #endregion _unitName

        #region _useTwoSidedBacklashCompensation
        bool _useTwoSidedBacklashCompensationField;
        /// <summary>
        ///     Get or set whether to use two-sided backlash compensation.
        /// </summary>
        protected bool _useTwoSidedBacklashCompensation
        {
            get
            {
                return this._useTwoSidedBacklashCompensationField;
            }

            set
            {
                if (this._useTwoSidedBacklashCompensationField == value)
                    return;

                this._useTwoSidedBacklashCompensationField = value;
                this.OnPropertyChanged("UseTwoSidedBacklashCompensation");
                this.OnPropertyChanged("_useTwoSidedBacklashCompensation");
            }
        }

        public bool UseTwoSidedBacklashCompensation
        {
            get { return this._useTwoSidedBacklashCompensation; }
            set
            {
                // Not refused while homing, unlike the motion-related settings.
                if (value != _useTwoSidedBacklashCompensation)
                {
                    _useTwoSidedBacklashCompensation = value;
                    SetMotorUseTwoSidedBacklashCompensation();
                }

                this.OnPropertyChanged("UseTwoSidedBacklashCompensation");
            }
        }
        #endregion _useTwoSidedBacklashCompensation

        #region _backlashCompensationSize
        int _backlashCompensationSizeField;
        /// <summary>
        ///     Get or set size of the motor backlash compensation.
        /// </summary>
        protected int _backlashCompensationSize
        {
            get
            {
                return this._backlashCompensationSizeField;
            }

            set
            {
                if (this._backlashCompensationSizeField == value)
                    return;

                this._backlashCompensationSizeField = value;
                this.OnPropertyChanged("BacklashCompensationSize");
                this.OnPropertyChanged("_backlashCompensationSize");
            }
        }

        public int BacklashCompensationSize
        {
            get { return this._backlashCompensationSize; }
            set
            {
                // Stored whenever it differs, with no range check and no homing check.
                if (value != _backlashCompensationSize)
                {
                    _backlashCompensationSize = value;
                    SetMotorBacklashCompensationSize();
                }

                this.OnPropertyChanged("BacklashCompensationSize");
            }
        }
        #endregion _backlashCompensationSize

        #region _affix
        double _affixField;
        /// <summary>
        ///     Get or set affix of the motor.
        /// </summary>
        protected double _affix
        {
            get
            {
                return this._affixField;
            }

            set
            {
                if (this._affixField == value)
                    return;

                this._affixField = value;
                this.OnPropertyChanged("Affix");
                this.OnPropertyChanged("MaximalPositionInUnits");
                this.OnPropertyChanged("MinimalPositionInUnits");
                this.OnPropertyChanged("_affix");
            }
        }

        public double Affix
        {
            get { return this._affix; }
            set
            {
                if (Affix == value)
                    return;

                // double.Epsilon is the smallest positive double, so this inner test only skips
                // when the two values are exactly equal, the same condition as the check above.
                if (!(Math.Abs(_affix - value) < double.Epsilon))
                {
                    _affix = value;
                    SetMotorAffix();
                    // The step target stays fixed and its unit views move. Example: 320 steps, 32
                    // steps per unit, Affix 10 to 12 gives 22 units instead of 20. The unit range
                    // shifts by the same amount, so the target stays in range.
                    _targetPositionInUnits = ConvertStepsToUnits(TargetPosition);
                    _targetPositionInSuperUnits = ConvertUnitsToSuperUnits(_targetPositionInUnits);
                }

                this.OnPropertyChanged("MaximalPositionInUnits");
                this.OnPropertyChanged("MinimalPositionInUnits");
                this.OnPropertyChanged("Affix");
            }
        }
        #endregion _affix

        #region _factor
        double _factorField;
        /// <summary>
        ///     Get or set factor of the motor.
        /// </summary>
        protected double _factor
        {
            get
            {
                return this._factorField;
            }

            set
            {
                if (this._factorField == value)
                    return;

                this._factorField = value;
                this.OnPropertyChanged("Factor");
                this.OnPropertyChanged("MaximalPositionInUnits");
                this.OnPropertyChanged("MinimalPositionInUnits");
                this.OnPropertyChanged("_factor");
            }
        }

        public double Factor
        {
            get { return this._factor; }
            set
            {
                if (Factor == value)
                    return;

                // The same exact-equality test as for Affix. The bounds notifications below are
                // raised either way.
                if (!(Math.Abs(_factor - value) < double.Epsilon))
                {
                    _factor = value;
                    SetMotorFactor();
                    // The target in steps is kept and re-expressed in units. Example: Affix 10,
                    // StepDivision 4, Factor 2 to 4 gives 10 + 320 / 64 = 15 instead of 20.
                    _targetPositionInUnits = ConvertStepsToUnits(TargetPosition);
                    _targetPositionInSuperUnits = ConvertUnitsToSuperUnits(_targetPositionInUnits);
                }

                this.OnPropertyChanged("MaximalPositionInUnits");
                this.OnPropertyChanged("MinimalPositionInUnits");
                this.OnPropertyChanged("Factor");
            }
        }
        #endregion _factor

        #region _minimalVelocity
        int _minimalVelocityField;
        /// <summary>
        ///     Get or set lower speed limit.
        /// </summary>
        protected int _minimalVelocity
        {
            get
            {
                return this._minimalVelocityField;
            }

            set
            {
                if (this._minimalVelocityField == value)
                    return;

                this._minimalVelocityField = value;
                this.OnPropertyChanged("MinimalVelocity");
                this.OnPropertyChanged("_minimalVelocity");
            }
        }

        public int MinimalVelocity
        {
            get { return this._minimalVelocity; }
            set
            {
                if (MinimalVelocity == value)
                    return;

                // Refused while homing. No check ties it to MaximalVelocity.
                if (!IsHoming && value != _minimalVelocity)
                {
                    _minimalVelocity = value;
                    SetMotorMinimalVelocity();
                }

                this.OnPropertyChanged("MinimalVelocity");
            }
        }
        #endregion _minimalVelocity

        #region _maximalVelocity
        int _maximalVelocityField;
        /// <summary>
        ///     Get or set maximal speed.
        /// </summary>
        protected int _maximalVelocity
        {
            get
            {
                return this._maximalVelocityField;
            }

            set
            {
                if (this._maximalVelocityField == value)
                    return;

                this._maximalVelocityField = value;
                this.OnPropertyChanged("MaximalVelocity");
                this.OnPropertyChanged("_maximalVelocity");
            }
        }

        public int MaximalVelocity
        {
            get { return this._maximalVelocity; }
            set
            {
                if (MaximalVelocity == value)
                    return;

                // Refused while homing, like the other motion parameters. The value is stored as
                // given.
                if (!IsHoming && value != _maximalVelocity)
                {
                    _maximalVelocity = value;
                    SetMotorMaximalVelocity();
                }

                this.OnPropertyChanged("MaximalVelocity");
            }
        }
        #endregion _maximalVelocity

        #region _acceleration
        int _accelerationField;
        /// <summary>
        ///     Get or set acceleration.
        /// </summary>
        protected int _acceleration
        {
            get
            {
                return this._accelerationField;
            }

            set
            {
                if (this._accelerationField == value)
                    return;

                this._accelerationField = value;
                this.OnPropertyChanged("Acceleration");
                this.OnPropertyChanged("_acceleration");
            }
        }

        public int Acceleration
        {
            get { return this._acceleration; }
            set
            {
                if (Acceleration == value)
                    return;

                // Acceleration follows the same homing guard; the outer equality check returns
                // before the inner test could fail.
                if (!IsHoming && value != _acceleration)
                {
                    _acceleration = value;
                    SetMotorAcceleration();
                }

                this.OnPropertyChanged("Acceleration");
            }
        }
        #endregion _acceleration

        #region _ForbiddenRangesGeneratorMargin

        double _forbiddenRangesGeneratorMarginField;

        /// <summary>
        ///     Get or set setting for the forbidden ranges generator
        /// </summary>
        protected double _ForbiddenRangesGeneratorMargin
        {
            get
            {
                return this._forbiddenRangesGeneratorMarginField;
            }

            set
            {
                if (this._forbiddenRangesGeneratorMarginField == value)
                    return;

                this._forbiddenRangesGeneratorMarginField = value;
                this.OnPropertyChanged(nameof(ForbiddenRangesGeneratorMargin));
                this.OnPropertyChanged("_ForbiddenRangesGeneratorMargin");
            }
        }

        public double ForbiddenRangesGeneratorMargin
        {
            get { return this._ForbiddenRangesGeneratorMargin; }
            set
            {
                // Stored and passed to its hook whenever it changes. This class does not use it to
                // build ForbiddenRanges.
                if (value != _ForbiddenRangesGeneratorMargin)
                {
                    _ForbiddenRangesGeneratorMargin = value;
                    SetForbiddenRangesGeneratorMargin();
                }

                this.OnPropertyChanged("ForbiddenRangesGeneratorMargin");
            }
        }

        #endregion

        #region _current
        int _currentField;
        /// <summary>
        ///     Get or set current of the motor.
        /// </summary>
        protected int _current
        {
            get
            {
                return this._currentField;
            }

            set
            {
                if (this._currentField == value)
                    return;

                this._currentField = value;
                this.OnPropertyChanged("Current");
                this.OnPropertyChanged("_current");
            }
        }

        public int Current
        {
            get { return this._current; }
            set
            {
                if (Current == value)
                    return;

                // Refused while homing. The value is stored without a range check.
                if (!IsHoming && value != _current)
                {
                    _current = value;
                    SetMotorCurrent();
                }

                this.OnPropertyChanged("Current");
            }
        }
        #endregion _current

        #region _stepDivision
        int __stepDivision;
        /// <summary>
        ///     Get or set step division of the motor.
        /// </summary>
        protected int _stepDivision
        {
            get
            {
                return this.__stepDivision;
            }

            set
            {
                if (this.__stepDivision == value)
                    return;

                // Step division scales the conversion by a power of two, so both unit bounds
                // change with it and are announced.
                this.__stepDivision = value;
                this.OnPropertyChanged("StepDivision");
                this.OnPropertyChanged("MaximalPositionInUnits");
                this.OnPropertyChanged("MinimalPositionInUnits");
                this.OnPropertyChanged("_stepDivision");

                // recalculate values of conversions
                _targetPositionInUnits = ConvertStepsToUnits(TargetPosition);
                // The super-unit target follows the recalculated unit target. Example: target 320
                // steps, StepDivision 4 to 5 with Factor 2 and Affix 10 gives 15 units instead of
                // 20.
                _targetPositionInSuperUnits = ConvertUnitsToSuperUnits(_targetPositionInUnits);
            }
        }
        /// <summary>
        /// Public code can only read this. Derived classes set it through _stepDivision, which also
        /// re-derives the target in units.
        /// </summary>
        public int StepDivision
        {
            get { return _stepDivision; }
        }
        #endregion _stepDivision

        #region _reverseDirection
        bool _reverseDirectionField;
        /// <summary>
        ///     Get or set reverse direction.
        /// </summary>
        protected bool _reverseDirection
        {
            get
            {
                return this._reverseDirectionField;
            }

            set
            {
                if (this._reverseDirectionField == value)
                    return;

                this._reverseDirectionField = value;
                this.OnPropertyChanged("ReverseDirection");
                this.OnPropertyChanged("_reverseDirection");
            }
        }

        public bool ReverseDirection
        {
            get { return this._reverseDirection; }
            set
            {
                if (ReverseDirection == value)
                    return;

                // Refused while homing. Direction is not used in the conversion formulas here.
                if (!IsHoming && _reverseDirection != value)
                {
                    _reverseDirection = value;
                    SetMotorReverseDirection();
                }

                this.OnPropertyChanged("ReverseDirection");
            }
        }
        #endregion _reverseDirection

        #region ActualPosition
        /// <summary>
        ///     Get or set actual position of the motor.
        /// </summary>
        int _ActualPosition;

        public int ActualPosition
        {
            get
            {
                return _ActualPosition;
            }

            protected set
            {
                if (_ActualPosition == value)
                    return;

                _ActualPosition = value;
                // IsMoving compares this with TargetPosition, so it is announced whenever the
                // actual step position changes.
                OnPropertyChanged(nameof(IsMoving));
                OnPropertyChanged(nameof(ActualPosition));
            }
        }
        #endregion ActualPosition

        #region ActualPositionInUnits

        /// <summary>
        ///     Get or set actual position in units of the motor.
        /// </summary>
        double _ActualPositionInUnits;

        /// <summary>
        /// Set separately by derived classes rather than computed here from ActualPosition, so it
        /// stays as last written.
        /// </summary>
        public double ActualPositionInUnits
        {
            get
            {
                return _ActualPositionInUnits;
            }

            protected set
            {
                if (_ActualPositionInUnits == value)
                    return;

                // Unit and super-unit actual positions are announced only under their own names,
                // because nothing derived here depends on them.
                _ActualPositionInUnits = value;
                OnPropertyChanged("ActualPositionInUnits");
            }
        }

        #endregion ActualPositionInUnits
        #region ActualPositionInSuperUnits
        /// <summary>
        ///     Get or set actual position in super units of the motor.
        /// </summary>
        double _ActualPositionInSuperUnits;

        public double ActualPositionInSuperUnits
        {
            get
            {
                return _ActualPositionInSuperUnits;
            }

            protected set
            {
                if (_ActualPositionInSuperUnits == value)
                    return;

                _ActualPositionInSuperUnits = value;
                OnPropertyChanged("ActualPositionInSuperUnits");
            }
        }
        #endregion ActualPositionInSuperUnits
        /// <summary>
        ///     True if motor is moving to target position, otherwise false.
        /// </summary>
        public bool IsMoving => TargetPosition != ActualPosition;

        #region IsLeftSwitchPressed
        /// <summary>
        ///     Get or set if is left limit switch pressed.
        /// </summary>
        bool _IsLeftSwitchPressed;

        public bool IsLeftSwitchPressed
        {
            get
            {
                return _IsLeftSwitchPressed;
            }

            protected set
            {
                if (_IsLeftSwitchPressed == value)
                    return;

                _IsLeftSwitchPressed = value;
                // IsAnySwitchPressed has no backing field, so each switch setter announces it for
                // bindings.
                OnPropertyChanged("IsAnySwitchPressed");
                OnPropertyChanged("IsLeftSwitchPressed");
            }
        }
        #endregion IsLeftSwitchPressed
        #region IsRightSwitchPressed
        /// <summary>
        ///     Get or set if is right switch pressed.
        /// </summary>
        bool _IsRightSwitchPressed;

        public bool IsRightSwitchPressed
        {
            get
            {
                return _IsRightSwitchPressed;
            }

            protected set
            {
                if (_IsRightSwitchPressed == value)
                    return;

                _IsRightSwitchPressed = value;
                // The right switch blocks target increases in CheckIfCanMoveMotorDueSwitches
                // unless IgnoreRightSwitch is set.
                OnPropertyChanged("IsAnySwitchPressed");
                OnPropertyChanged("IsRightSwitchPressed");
            }
        }
        #endregion IsRightSwitchPressed

        /// <summary>
        ///     True if any switch is pressed, otherwise false.
        /// </summary>
        public bool IsAnySwitchPressed => IsLeftSwitchPressed || IsRightSwitchPressed;

        #region IsHoming
        /// <summary>
        ///     Get if is motor doing homing operation.
        /// </summary>
        bool _IsHoming;

        /// <summary>
        /// Only derived classes change this flag. While it is true, all target setters and the
        /// motion settings reject new values.
        /// </summary>
        public bool IsHoming
        {
            get
            {
                return _IsHoming;
            }

            protected set
            {
                if (_IsHoming == value)
                    return;

                _IsHoming = value;
                OnPropertyChanged("IsHoming");
            }
        }
        #endregion IsHoming

        #region IgnoreLeftSwitch

        /// <summary>
        ///     Get or set if left switch should be ignored.
        /// </summary>
        bool _IgnoreLeftSwitch;

        /// <summary>
        /// When true, a pressed left switch no longer blocks decreasing targets in
        /// CheckIfCanMoveMotorDueSwitches.
        /// </summary>
        public bool IgnoreLeftSwitch
        {
            get
            {
                return _IgnoreLeftSwitch;
            }

            protected set
            {
                if (_IgnoreLeftSwitch == value)
                    return;

                _IgnoreLeftSwitch = value;
                OnPropertyChanged("IgnoreLeftSwitch");
            }
        }
        #endregion IgnoreLeftSwitch
        #region IgnoreRightSwitch
        /// <summary>
        ///     Get or set if right switch should be ignored.
        /// </summary>
        bool _IgnoreRightSwitch;

        /// <summary>
        /// When true, a pressed right switch no longer blocks increasing targets in the switch
        /// check.
        /// </summary>
        public bool IgnoreRightSwitch
        {
            get
            {
                return _IgnoreRightSwitch;
            }

            protected set
            {
                if (_IgnoreRightSwitch == value)
                    return;

                _IgnoreRightSwitch = value;
                OnPropertyChanged("IgnoreRightSwitch");
            }
        }
        #endregion IgnoreRightSwitch
        #region InverseLeftSwitch
        /// <summary>
        ///     If it is set to true then left limit switch will act as right limit switch.
        /// </summary>
        bool _InverseLeftSwitch;

        public bool InverseLeftSwitch
        {
            get
            {
                return _InverseLeftSwitch;
            }

            protected set
            {
                if (_InverseLeftSwitch == value)
                    return;

                _InverseLeftSwitch = value;
                OnPropertyChanged("InverseLeftSwitch");
            }
        }
        #endregion InverseLeftSwitch
        #region InverseRightSwitch
        /// <summary>
        ///     If it is set to true then right limit switch will act as left limit switch.
        /// </summary>
        bool _InverseRightSwitch;

        public bool InverseRightSwitch
        {
            get
            {
                return _InverseRightSwitch;
            }

            protected set
            {
                if (_InverseRightSwitch == value)
                    return;

                _InverseRightSwitch = value;
                OnPropertyChanged("InverseRightSwitch");
            }
        }
        #endregion InverseRightSwitch
        #region SwapSwitches
        /// <summary>
        ///     If it is set to true then right and left limit switch will be swapped.
        /// </summary>
        bool _SwapSwitches;

        public bool SwapSwitches
        {
            get
            {
                return _SwapSwitches;
            }

            protected set
            {
                if (_SwapSwitches == value)
                    return;

                _SwapSwitches = value;
                OnPropertyChanged("SwapSwitches");
            }
        }
        #endregion SwapSwitches

        #region _TargetNamedPosition
        /// <summary>
        ///     Get or set TargetNamedPosition.
        /// </summary>
        NamedMotorPosition _targetNamedPositionField;

        /// <summary>
        /// Written only by UpdateNamedTargetPositions, so the stored entry always reflects the
        /// current step target.
        /// </summary>
        private NamedMotorPosition _TargetNamedPosition
        {
            get
            {
                return _targetNamedPositionField;
            }

            set
            {
                if (Equals(_targetNamedPositionField, value))
                    return;

                _targetNamedPositionField = value;
                // TargetPositionIsNamed is derived from this value, so it is announced alongside
                // it.
                OnPropertyChanged("TargetNamedPosition");
                OnPropertyChanged("TargetPositionIsNamed");
                OnPropertyChanged("_TargetNamedPosition");
            }
        }

        public NamedMotorPosition TargetNamedPosition
        {
            get { return this._TargetNamedPosition; }
            set
            {
                if (Equals(TargetNamedPosition, value))
                    return;

                // Only entries held in NamedPositions are accepted. Any other value changes
                // nothing except the notifications below.
                if (NamedPositions.Contains(value))
                {
                    // The move goes through the TargetPosition setter with all its guards. The
                    // named entry is then re-resolved from the stored steps, which can yield a
                    // different entry with the same Position.
                    TargetPosition = value.Position;
                }

                this.OnPropertyChanged("TargetPositionIsNamed");
                this.OnPropertyChanged("TargetNamedPosition");
            }
        }
        #endregion _TargetNamedPosition

        /// <summary>
        ///     True if current position is same as position defined in any named position, otherwise false.
        /// </summary>
        public bool TargetPositionIsNamed => TargetNamedPosition != null;

        #region TargetNamedPositionIndex
        /// <summary>
        ///     Get index of target named position.
        /// </summary>
        int _TargetNamedPositionIndex;

        /// <summary>
        /// Set only by UpdateNamedTargetPositions, from IndexOf on the entry that matches the
        /// current target.
        /// </summary>
        public int TargetNamedPositionIndex
        {
            get
            {
                return _TargetNamedPositionIndex;
            }

            private set
            {
                if (_TargetNamedPositionIndex == value)
                    return;

                _TargetNamedPositionIndex = value;
                OnPropertyChanged("TargetNamedPositionIndex");
            }
        }
        #endregion TargetNamedPositionIndex

        /// <summary>
        ///     Converts MaximalPosition to units.
        /// </summary>
        public double MaximalPositionInUnits => Math.Max(ConvertStepsToUnitsNoRangeCheck(MaximalPosition), ConvertStepsToUnitsNoRangeCheck(0));

        /// <summary>
        ///     Converts MinimalPosition to units.
        /// </summary>
        public double MinimalPositionInUnits => Math.Min(ConvertStepsToUnitsNoRangeCheck(MaximalPosition), ConvertStepsToUnitsNoRangeCheck(0));

        #region internal

        /// <summary>
        ///     Convert representational MotorClient data to MotorData
        /// </summary>
        /// <returns>MotorData</returns>
        public Services.MotorData GetRepresentationalState()
        {
            // Copies the configuration and state into a new MotorData. Named positions and
            // forbidden ranges are wrapped in their Services data types, and computed bounds and
            // unit values are read through their getters.
            return new Services.MotorData
            {
                RequiredAccessLevel = RequiredAccessLevel,
                IsHoming = IsHoming,
                MaximalPosition = MaximalPosition,
                Acceleration = Acceleration,
                ActualPosition = ActualPosition,
                Affix = Affix,
                Current = Current,
                Factor = Factor,
                Index = Index,
                IsLeftSwitchPressed = IsLeftSwitchPressed,
                IsRightSwitchPressed = IsRightSwitchPressed,
                MaximalVelocity = MaximalVelocity,
                MinimalVelocity = MinimalVelocity,
                TargetPosition = TargetPosition,
                Title = Title,
                LongTitle = LongTitle,
                UnitName = UnitName,
                ZeroOffset = ZeroOffset,
                MaximalPositionInUnits = MaximalPositionInUnits,
                ActualPositionInUnits = ActualPositionInUnits,
                ActualPositionInSuperUnits = ActualPositionInSuperUnits,
                TargetPositionInUnits = TargetPositionInUnits,
                StepDivision = StepDivision,
                ReverseDirection = ReverseDirection,
                NamedPositions = new Services.NamedMotorPositionData(NamedPositions),
                ForbiddenRangesGeneratorMargin = ForbiddenRangesGeneratorMargin,
                ForbiddenRanges = new Services.ForbiddenMotorPositionRangeData(ForbiddenRanges),
                SuperUnitsCalculator = SuperUnitsCalculator,
                TargetPositionInSuperUnits = TargetPositionInSuperUnits,
                MinimalPositionInUnits = MinimalPositionInUnits,
                BacklashCompensationSize = BacklashCompensationSize,
                UseTwoSidedBacklashCompensation = UseTwoSidedBacklashCompensation,
                IsFrozen = IsFrozen,
                IgnoreLeftSwitch = IgnoreLeftSwitch,
                IgnoreRightSwitch = IgnoreRightSwitch,
                ResetMotorOnLaunch = ResetOnLaunch
            };
        }

        /// <summary>
        ///     Convert representational MotorClient data that changes often to MotorDataThatChangesOften
        /// </summary>
        /// <returns>MotorDataThatChangesOften</returns>
        public Services.MotorDataThatChangesOften GetRepresentationalStateLean()
        {
            // Holds only the fields that change during motion or switching, together with Index to
            // identify the motor.
            return new Services.MotorDataThatChangesOften
            {
                Index = Index,
                ActualPosition = ActualPosition,
                IsHoming = IsHoming,
                ActualPositionInUnits = ActualPositionInUnits,
                ActualPositionInSuperUnits = ActualPositionInSuperUnits,
                IsLeftSwitchPressed = IsLeftSwitchPressed,
                IsRightSwitchPressed = IsRightSwitchPressed,
                TargetPosition = TargetPosition,
                TargetPositionInUnits = TargetPositionInUnits,
                TargetPositionInSuperUnits = TargetPositionInSuperUnits
            };
        }
        #endregion
        /// <summary>
        ///     Stop moving of the motor.
        /// </summary>
        public void StopMoving()
        {
            // No homing or frozen check, so a stop request is always passed to the hook.
            StopMotorMoving();
        }

        /// <summary>
        ///     Begin homing operation.
        /// </summary>
        public void StartHoming()
        {
            // A frozen motor cannot start homing. IsHoming is not set here; it changes only
            // through its protected setter.
            if (IsFrozen)
                return;

            StartMotorHoming();
        }

        /// <summary>
        ///     Stop homing operation.
        /// </summary>
        public void StopHoming()
        {
            // Like StopMoving, this has no guard, so it reaches the hook even while frozen.
            StopMotorHoming();
        }

        #endregion Methods
    }
}
