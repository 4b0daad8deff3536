/*
 * Drives the instrument to a requested wavelength and tracks whether it got there. A request goes
 * through GrandTopasLogic, which picks an interaction and computes motor positions and the outputs
 * of other devices; the positions are then range-checked. Under OutputLock the result moves the
 * motors, tells other devices' wavelength services to set their outputs, holds or releases
 * shutters, and replaces Output, with the old value kept in PreviousOutput. Subscribers learn of
 * changes through two Rx subjects and PropertyChanged. Initialize, called once by the internal
 * constructor, restores or undefines the last state and starts a governor loop that every 490 ms
 * finalizes, waits for the user, reports progress or fails the setting. Dispose unhooks the events
 * and cancels that loop.
 */
using Mint.Abstractions;
using Mint.Hardware;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Mint
{
    partial class WavelengthControl : IDisposable, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The caller's member name is filled in by the compiler, so property setters call this
        /// with no argument and the setter's own property name is raised.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Its token is the only way out of the governor loop started by Initialize; Dispose
        /// cancels it, which makes the pending Task.Delay throw TaskCanceledException.
        /// </summary>
        private CancellationTokenSource CheckStateCancel = new CancellationTokenSource();

        /// <summary>
        /// Keyed by motor index. Each value is the absolute step distance between a motor's actual
        /// position and its new target at the moment a result is mapped. For example, an actual
        /// position of 1200 steps and a target that converts to 1000 steps gives 200. It is cleared
        /// and refilled on every mapping, so it only describes the latest setting.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<int, double> MotorPositionsStepsDiffOnWavelengthChangeStart { get; } = new Dictionary<int, double>();

        /// <summary>
        /// Supplies the motor controllers keyed by index, the optical, separation and sensing
        /// configurations, the shutter control and SaveToDisk. Nearly every member reads it.
        /// </summary>
        private IWavelengthControlInputs Injected { get; }

        // actually property can and is checked for nulls. However, compiler wrongly assumes that it cannot be null since it has been checked once
#pragma warning disable CS8603
        private OutputData Output
        {
            get => FieldOutput;
            // Equal values are ignored. Otherwise three notifications are raised, because
            // OutputSnapshot and WavelengthSettingCompletionPart both read through Output. The
            // setter does not move the Output_PropertyChanged subscription. Each caller detaches
            // from the old object before assigning and attaches to the new one afterwards, so only
            // the current Output feeds the handler.
            set
            {
                if (Equals(FieldOutput, value))
                {
                    return;
                }
                FieldOutput = value;
                OnPropertyChanged(nameof(OutputSnapshot));
                OnPropertyChanged(nameof(WavelengthSettingCompletionPart));
                OnPropertyChanged(nameof(Output));
            }
        }
        /// <summary>
        /// Holds the output that the latest setting or undefine replaced. It is published with
        /// every SignalChanges call.
        /// </summary>
        private OutputData PreviousOutput
        {
            get => FieldPreviousOutput;
            set
            {
                if (Equals(FieldPreviousOutput, value))
                {
                    return;
                }
                FieldPreviousOutput = value;
                OnPropertyChanged(nameof(PreviousOutputSnapshot));
                OnPropertyChanged(nameof(PreviousOutput));
            }
        }
#pragma warning restore CS8603

        /// <summary>
        /// Evaluated on every read, so each access calls DeepCopy on whatever Output is current at
        /// that moment.
        /// </summary>
        public OutputData OutputSnapshot => Output.DeepCopy();

        public OutputData PreviousOutputSnapshot => PreviousOutput.DeepCopy();

        /// <summary>
        /// TargetWavelengthChanged emits only when SignalChanges is called with true.
        /// OutputPropertyChanged emits on every SignalChanges call. AsObservable exposes the
        /// subjects without letting callers push values into them.
        /// </summary>
        public IObservable<OpticalSystemData> TargetWavelengthChanged => TargetWavelengthChangedSub.AsObservable();
        public IObservable<OpticalSystemData> OutputPropertyChanged => OutputPropertyChangedSub.AsObservable();

        //If called when modifying output then modifying output will also initiate output property changed
        private Subject<OpticalSystemData> TargetWavelengthChangedSub = new Subject<OpticalSystemData>();
        /// <summary>
        /// TargetWavelengthChangedSub is always fed before this subject within the same
        /// SignalChanges call, and both receive the same data object.
        /// </summary>
        private Subject<OpticalSystemData> OutputPropertyChangedSub = new Subject<OpticalSystemData>();

        /// <summary>
        /// Recomputed on every read from the injected configurations. Nothing here caches the
        /// hashes.
        /// </summary>
        public string OpticalConfHash => Injected.OpticalDevicesConf.CalculateHash();
        public string SeparationConfHash => Injected.SeparationDevicesConf.CalculateHash();
        public string SensingConfHash => Injected.SensingConf.CalculateHash();

        private List<MessageData> _LastWavelengthChangeMessages = new List<MessageData>();
        /// <summary>
        /// The messages of the last successful setting, or those restored by Initialize. List does
        /// not override Equals, so the guard only skips assigning the very same list instance.
        /// </summary>
        public List<MessageData> LastWavelengthChangeMessages
        {
            get => _LastWavelengthChangeMessages;
            private set
            {
                if (Equals(LastWavelengthChangeMessages, value))
                {
                    return;
                }
                _LastWavelengthChangeMessages = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Messages queued from outside. The next calculation that gets past the empty-interaction
        /// check appends them and clears the queue, even if that calculation later fails.
        /// Duplicates are kept as queued.
        /// </summary>
        private List<MessageData> _MessagesToInsert { get; } = new List<MessageData>();

        /// <summary>
        /// Only queues the messages. They reach a result, and keep the IsNew value they arrive
        /// with, at the next PerformWavelengthChangeCalculations.
        /// </summary>
        public void InsertSeparationMessagesForNextWavelengthSetting(List<MessageData> messages)
        {
            _MessagesToInsert.AddRange(messages);
        }

        /// <summary>
        /// Injected must be assigned before Initialize, because Initialize reads the motors and the
        /// shutter control through it.
        /// </summary>
        internal WavelengthControl(OutputData lastKnownState, IWavelengthControlInputs wavelengthControlInputs)
        {
            Injected = wavelengthControlInputs;
            Initialize(lastKnownState);
        }

        /// <summary>
        /// Leaves Injected unset and never calls Initialize, so no governor loop runs for an
        /// instance built this way.
        /// </summary>
        public WavelengthControl()
        {
        }

        /// <summary>
        /// Reaches the IWavelengthService of another device by its serial-number key. In this
        /// class, Item1 of the returned tuple is treated as success and Item2 as the service's
        /// return value.
        /// </summary>
        private OtherDevicesServicesHelper<IWavelengthService> OtherDevicesHelper { get; } = new OtherDevicesServicesHelper<IWavelengthService>();

        /// <summary>
        /// The current interaction is passed as a hint only while Output is defined; otherwise null
        /// is passed. If no interaction is found, the empty-interaction check in
        /// PerformWavelengthChangeCalculations returns a failed result, and nothing is moved.
        /// </summary>
        internal WavelengthCalculationResult SetTargetWavelength(WavelengthDataSingleInteraction wavelengthData)
        {
            var highlyProbableInteraction = GrandTopasLogic.FindBestInteraction(Injected.OpticalDevicesConf,
                Injected.Motors.GetNamedPositions(),
                wavelengthData.Wavelength,
                wavelengthData.Interaction,
                wavelengthData.IsInteractionsSpecified,
                Output.IsUndefined ? null : Output.Interaction,
                wavelengthData.Priorities);
            return SetTargetWavelengthCommon(wavelengthData.Wavelength, highlyProbableInteraction, new WavelengthControlOptions(wavelengthData));
        }

        /// <summary>
        /// Same interaction search as a single-interaction request. The extra hook applies the
        /// preset's offsets and explicit positions after the calculation and message handling but
        /// before the success and range checks, so preset positions are range-checked too.
        /// </summary>
        internal WavelengthCalculationResult SetPreset(PresetData wavelengthData)
        {
            var highlyProbableInteraction = GrandTopasLogic.FindBestInteraction(Injected.OpticalDevicesConf,
                Injected.Motors.GetNamedPositions(),
                wavelengthData.Wavelength,
                wavelengthData.Interaction,
                wavelengthData.IsInteractionsSpecified,
                Output.IsUndefined ? null : Output.Interaction,
                wavelengthData.Priorities);
            return SetTargetWavelengthCommon(wavelengthData.Wavelength, highlyProbableInteraction, 
                new WavelengthControlOptions(wavelengthData) { CalulationResultModificationHook = (rr) => ModifyWithPresetData(rr, wavelengthData)});
        }

        /// <summary>
        /// Runs inside PerformWavelengthChangeCalculations through the options hook and edits the
        /// result in place.
        /// </summary>
        private static void ModifyWithPresetData(WavelengthCalculationResult rr, PresetData preset)
        {
            foreach (var offset in preset.MotorOffsets)
            {
                // Only a successful, unit-based position chosen by a curve takes an offset. Step
                // positions, failed entries, positions decided otherwise and motors missing from
                // the result are all skipped.
                if (rr.MotorPositions.ContainsKey(offset.Key) 
                    && !rr.MotorPositions[offset.Key].HasFailed
                    && !rr.MotorPositions[offset.Key].IsPositionInSteps 
                    && rr.MotorPositions[offset.Key].DecidedBy == MotorPositionDecidedByEnum.Curve)
                {
                    // For example, a curve position of 12.5 units and an offset of 0.3 become
                    // 12.8.
                    rr.MotorPositions[offset.Key].Position += offset.Value;
                }
            }
            foreach (var explicitMotorPosition in preset.ExplicitMotorPositions)
            {
                // This loop runs after the offsets, so an explicit position replaces any offset
                // result for the same motor. It also adds motors that the calculation did not
                // produce.
                rr.MotorPositions[explicitMotorPosition.Key] = new MotorPositionCalculationResult(MotorPositionDecidedByEnum.Unspecified, explicitMotorPosition.Value, false);
            }
            rr.IsPreset = true;
            rr.PresetGuid = preset.GUID;
        }

        /// <summary>
        /// Always passes true for IsInteractionsSpecified and gives no priorities, unlike the
        /// single-interaction overload.
        /// </summary>
        internal WavelengthCalculationResult SetTargetWavelength(WavelengthDataMultipleInteractions wavelengthData)
        {
            var highlyProbableInteraction = GrandTopasLogic.FindBestInteraction(Injected.OpticalDevicesConf,
                Injected.Motors.GetNamedPositions(),
                wavelengthData.Wavelength, 
                wavelengthData.Interactions, true,
                Output.IsUndefined ? null : Output.Interaction);
            return SetTargetWavelengthCommon(wavelengthData.Wavelength, highlyProbableInteraction,new WavelengthControlOptions(wavelengthData));
        }

        /// <summary>
        /// A dry run. It computes and range-checks a result but moves nothing, changes no shutter
        /// and leaves Output unchanged. It skips other-device queries, message marking, queued
        /// messages and presets.
        /// </summary>
        internal WavelengthCalculationResult CheckIfWavelengengthCanBeSet(double wavelength, string interactionCanBeRegex, List<InteractionPriority> priorities, bool ignoreSeparation, bool forBackground)
        {
            // This object is built only to derive IsInteractionsSpecified from the regex text.
            var wavelengthData = new WavelengthDataSingleInteraction(wavelength, interactionCanBeRegex)
                { IgnoreSeparation = ignoreSeparation, SetForBackground = forBackground };
            var highlyProbableInteraction = GrandTopasLogic.FindBestInteraction(Injected.OpticalDevicesConf,
                Injected.Motors.GetNamedPositions(),
                wavelength,
                interactionCanBeRegex, wavelengthData.IsInteractionsSpecified,
                Output.IsUndefined ? null : Output.Interaction,
                priorities);
            if (highlyProbableInteraction == null)
            {
                return new WavelengthCalculationResult($"No interactions matching request {interactionCanBeRegex} can provide wavelength {wavelength} nm.", false);
            }
            // This CalculateEverything overload takes ignoreSeparation and forBackground directly,
            // whereas the real setting path swaps in an empty separation configuration and a
            // separate background method.
            var result = GrandTopasLogic.CalculateEverything(Injected.OpticalDevicesConf, Injected.SeparationDevicesConf, Injected.Motors.GetNamedPositions(), highlyProbableInteraction, wavelength, ignoreSeparation, forBackground);
            
            // Only the first out-of-range motor is reported.
            var rangeFailText = GenerateErrorIfMotorPositionsAreOutOfRange(result.MotorPositions);
            if (!string.IsNullOrWhiteSpace(rangeFailText))
            {
                result.SetFailed(rangeFailText, true);
            }

            return result;
        }

        internal List<BasicInteractionInfo> GetExpandedInteractions()
        {
            return GrandTopasLogic.CalculateAllExpandedInteractions(Injected.OpticalDevicesConf.AllInteractions);
        }

        /// <summary>
        /// Lists every interaction that can reach the wavelength with the current named motor
        /// positions, using InteractionSH.Any as the filter.
        /// </summary>
        internal List<WavelengthCalculationResult> GetPossibleOutputs(double wavelength)
        {
            return GrandTopasLogic.CalculateAvailableInteractions(Injected.OpticalDevicesConf, Injected.Motors.GetNamedPositions(),
                wavelength, InteractionSH.Any).ToList();
        }

        /// <summary>
        /// Select keeps the input order, so entry i of the result belongs to wavelength i.
        /// </summary>
        [Obsolete] // use ConvertSigToIdler with correct interaction instead
        public List<double?> ConvertSigToIdlerNoInteraction(List<double> wavelengths)
        {
            return wavelengths.Select(
                x => GrandTopasLogic.ConvertSignalWavelengthToIdlerNoInteraction(Injected.OpticalDevicesConf, x)
                ).ToList();
        }
        [Obsolete] // use ConvertIdlerToSig with correct interaction instead
        public List<double?> ConvertIdlerToSigNoInteraction(List<double> wavelengths)
        {
            return wavelengths.Select(
                x => GrandTopasLogic.ConvertIdlerWavelengthToSignalNoInteraction(Injected.OpticalDevicesConf, x)
                ).ToList();
        }

        /// <summary>
        /// The source interaction is handed to GrandTopasLogic together with the whole list, in one
        /// call.
        /// </summary>
        public List<double?> ConvertSigToIdler(string sourceInteraction, List<double> wavelengths)
        {
            return GrandTopasLogic.ConvertSignalWavelengthsToIdler(Injected.OpticalDevicesConf, sourceInteraction, wavelengths);
        }
        public List<double?> ConvertIdlerToSig(string sourceInteraction, List<double> wavelengths)
        {
            return GrandTopasLogic.ConvertIdlerWavelengthsToSignal(Injected.OpticalDevicesConf, sourceInteraction, wavelengths);
        }

        /// <summary>
        /// Builds one OpticalSystemData and sends it to both subjects. The message list is copied
        /// with ToList, so replacing LastWavelengthChangeMessages later does not change what was
        /// sent, though the message objects themselves are shared.
        /// </summary>
        private void SignalChanges(bool targetWavelengthChanged)
        {
            var data = new OpticalSystemData
            {
                Output = OutputSnapshot,
                PreviousOutput = PreviousOutputSnapshot,
                WavelengthChangeMessages = LastWavelengthChangeMessages.ToList()
            };
            if (targetWavelengthChanged)
            {
                TargetWavelengthChangedSub.OnNext(data);
            }
            OutputPropertyChangedSub.OnNext(data);
        }

        /// <summary>
        /// A shorter path than SetTargetWavelengthCommon. It does no shutter handling, talks to no
        /// other device and runs no range check here; it writes the motor targets and swaps Output
        /// under the lock. It always returns true.
        /// </summary>
        internal bool ExecuteWavelengthSettingForSmoothSetter(WavelengthCalculationResult result)
        {
            //no need to perform calculation again. 
            //Assuming that appropriate checks and modifications already applied, simply do the calculation again
            var outputData = new OutputData
            {
                Wavelength = result.Output,
                Interaction = result.Interaction,
            };
            lock (OutputLock)
            {
                // Restarts the stillness count so the governor needs two fresh still ticks before
                // it can judge the new targets as missed.
                MotorsStillForMs = 0;
                foreach (var motorPosition in result.MotorPositions)
                {
                    if (motorPosition.Value.IsPositionInSteps)
                    {
                        // The cast truncates toward zero. For example, 1000.9 steps becomes a
                        // target of 1000.
                        Injected.Motors[motorPosition.Key].TargetPosition = (int)motorPosition.Value.Position;
                    }
                    else
                    {
                        Injected.Motors[motorPosition.Key].TargetPositionInUnits = motorPosition.Value.Position;
                    }
                }
                // Also sets IsWavelengthSettingInProgress on the new OutputData, which is what the
                // governor watches.
                MapWavelengthCalculationResultToOutputData(result, outputData);


                // Detach, swap, attach: the order keeps the handler tied to exactly one live
                // Output.
                Output.PropertyChanged -= Output_PropertyChanged;
                PreviousOutput = Output;
                Output = outputData;
                Output.PropertyChanged += Output_PropertyChanged;

                LastWavelengthChangeMessages = result.Messages;

                SignalChanges(true);
            }
            return true;
        }

        /// <summary>
        /// A prefix marking message texts that came from other devices. The later loop uses it to
        /// tell them apart from this device's messages and strips it again.
        /// </summary>
        private static string OtherDeviceMessageHackMark => "ced31d74-8def-42a1-8dab-63895b35f8aa";

        /// <summary>
        /// Calculates without touching hardware, in this order: calculate, query other devices,
        /// mark messages as new, append queued messages, run the hook, then check success and
        /// range. The hook runs before both checks, so its changes are checked as well.
        /// </summary>
        private WavelengthCalculationResult PerformWavelengthChangeCalculations(double wavelength, string simpleInteraction, WavelengthControlOptions options)
        {

            if (string.IsNullOrWhiteSpace(simpleInteraction))
            {
                return new WavelengthCalculationResult($"No interactions found that can provide wavelength {wavelength} nm", false);
            }

            var outputData = new OutputData
            {
                Wavelength = wavelength,
                Interaction = simpleInteraction
            };

            // A snapshot of each motor's named positions, taken as lists, for the calculation.
            var motorPositionNamedPositions = Injected.Motors.ToDictionary(
                x => x.Key,
                x => x.Value.NamedPositions.ToList());

            WavelengthCalculationResult result;
            // An empty separation configuration is used to leave separation out of the
            // calculation.
            var separationDevicesConfiguration = options.IgnoreSeparation ? new SeparationDevicesConfiguration() : Injected.SeparationDevicesConf;
            if (options.IsBackground)
            {
                result = GrandTopasLogic.CalculateEverythingForBackground(Injected.OpticalDevicesConf, separationDevicesConfiguration, motorPositionNamedPositions,
                    outputData.Interaction, outputData.Wavelength);
            }
            else
            {
                result = GrandTopasLogic.CalculateEverything(Injected.OpticalDevicesConf, separationDevicesConfiguration, motorPositionNamedPositions,
                    outputData.Interaction, outputData.Wavelength);
            }


            //For other devices, I'm throwing away result of calculations 
            //(that doesn't involve communications with devices) and ask their API to calculate each of them
            //if they also can give wavelengths that we need. 
            foreach (var otherDeviceOutput in result.OtherOpticalDevicesOutputs) 
            {
                // Each other device is asked whether it can set its share of the output, and for
                // its current output. Only when both calls succeed are its messages merged. A
                // device that fails either call adds nothing and does not fail the result here.
                var otherDeviceResult = OtherDevicesHelper.PerformActionForOtherDevice(
                    otherDeviceOutput.Key,
                    true,
                    (IWavelengthService service) => service.CheckIfCanSetOutput(
                        new WavelengthDataSingleInteraction()
                        {
                            Wavelength = otherDeviceOutput.Value.Position,
                            Interaction = otherDeviceOutput.Value.Interaction
                        }));

                var otherDeviceCurrentOutput = OtherDevicesHelper.PerformActionForOtherDevice(
                    otherDeviceOutput.Key,
                    true,
                    (IWavelengthService service) => service.GetOutput());

                if (otherDeviceResult.Item1 && otherDeviceCurrentOutput.Item1)
                {

                    // A message counts as new only if the device's current output does not already
                    // contain it. Contains uses MessageData equality.
                    foreach (var messageData in otherDeviceResult.Item2.Messages)
                    {
                        //If message was new and still new, it should still be considered new, with other devices and our device as well
                        messageData.IsNew = !otherDeviceCurrentOutput.Item2.Messages.Contains(messageData);

                        // Serial number part added to the message text for identifying which device generated it.
                        // It is recognized with the help of the special mark prefix.
                        if (!string.IsNullOrWhiteSpace(messageData.Text))
                        {
                            // The key is inserted right after the last '#'. For example, with key
                            // D1, "Turn knob #A" becomes "Turn knob #D1: A". When there is no '#',
                            // LastIndexOf gives -1 and the key goes at the front: "Turn knob"
                            // becomes "D1: Turn knob".
                            int pos = messageData.Text.LastIndexOf("#");
                            messageData.Text = OtherDeviceMessageHackMark + messageData.Text.Insert(pos + 1, otherDeviceOutput.Key + ": ");
                        }
                        // The images of other devices' messages are cleared.
                        messageData.Image = "";
                    }

                    result.Messages.AddRange(otherDeviceResult.Item2.Messages);
                }
            }

            // Marked messages only get the mark removed, and they keep the IsNew set from the
            // device's own output. Every other message is new if the current Output does not hold
            // it.
            foreach (var message in result.Messages)
            {
                if (message.Text.StartsWith(OtherDeviceMessageHackMark))
                {
                    message.Text = message.Text.Replace(OtherDeviceMessageHackMark, "");
                }
                else
                {
                    message.IsNew = !Output.Messages.Contains(message);
                }
            }

            // Queued messages are added after the IsNew pass, so their IsNew stays as supplied.
            if (_MessagesToInsert.Any())
            {
                result.Messages.AddRange(_MessagesToInsert);
                _MessagesToInsert.Clear();
            }

            options.CalulationResultModificationHook?.Invoke(result);

            // A failure carries its own reason plus this text naming the wavelength and
            // interaction. No range check is run on a failed result.
            if (!result.IsSuccess)
            {
                result.SetFailed($"Wavelength setting to {wavelength} failed after interaction ({outputData.Interaction}) selection.", true);
                return result;
            }
            
            var outOfRangeResult = GenerateErrorIfMotorPositionsAreOutOfRange(result.MotorPositions);
            if (!string.IsNullOrWhiteSpace(outOfRangeResult))
            {
                result.SetFailed(outOfRangeResult, true);
            }

            return result;
        }

        /// <summary>
        /// The calculation runs outside the lock; only execution and the Output swap hold
        /// OutputLock. If execution fails, Output stays the old one. Shutter changes and other
        /// devices already asked to set their outputs before the failing one are not undone here.
        /// </summary>
        private WavelengthCalculationResult SetTargetWavelengthCommon(double wavelength, string simpleInteraction, WavelengthControlOptions options)
        {
            var outputData = new OutputData
            {
                Wavelength = wavelength,
                Interaction = simpleInteraction,
            };

            var result = PerformWavelengthChangeCalculations(wavelength, simpleInteraction, options);
            if (!result.IsSuccess)
            {
                Log.Error("Wavelength {wl} setting failed. Reason: {reason}", wavelength, result.ErrorMessage);
                return result;
            }

            Log.Information("Setting {wl} nm on ({interaction}) interaction.", outputData.Wavelength, outputData.Interaction);

            // Mapping happens before execution, so the step differences are measured against
            // positions from before the motors get their new targets.
            MapWavelengthCalculationResultToOutputData(result, outputData);

            lock (OutputLock)
            {
                if (ExecuteWavelengthSetting(
                    result, 
                    new WavelengthChangeExecutionOptions { DontTouchShutterOnInteractionChange = options.DontTouchShutterOnInteractionChange }))
                {
                    Output.PropertyChanged -= Output_PropertyChanged;
                    PreviousOutput = Output;
                    Output = outputData;
                    Output.PropertyChanged += Output_PropertyChanged;

                    LastWavelengthChangeMessages = result.Messages;

                    SignalChanges(true);
                }
                else
                {
                    result.SetFailed("The wavelength configuration process has encountered a failure, despite the successful calculations for setting the wavelength.", true);
                }
            }

            return result;
        }
        
        /// <summary>
        /// Every position is stored in units: step positions go through ConvertStepsToUnits first.
        /// Converting back to steps gives the distance recorded in
        /// MotorPositionsStepsDiffOnWavelengthChangeStart.
        /// </summary>
        private void MapWavelengthCalculationResultToOutputData(WavelengthCalculationResult result, OutputData target)
        {
            MotorPositionsStepsDiffOnWavelengthChangeStart.Clear();
            foreach (var motorPosition in result.MotorPositions)
            {
                var wavelengthUnits = motorPosition.Value.IsPositionInSteps ?
                    Injected.Motors[motorPosition.Key].ConvertStepsToUnits(motorPosition.Value.Position) :
                    motorPosition.Value.Position;

                // Add throws on a duplicate key, so the target must start with no motor positions;
                // each call site passes a freshly built OutputData.
                target.MotorPositions.Add(motorPosition.Key, wavelengthUnits);

                var positionInSteps =
                    Injected.Motors[motorPosition.Key].ConvertUnitsToSteps(wavelengthUnits);
                MotorPositionsStepsDiffOnWavelengthChangeStart.Add(motorPosition.Key, Math.Abs(Injected.Motors[motorPosition.Key].ActualPosition - positionInSteps));
            }
            target.OpticalDeviceOutputs = result.OpticalDeviceOutputs;
            target.OtherDevicesOutputs =
                result.OtherOpticalDevicesOutputs.ToDictionary(x => x.Key, x => x.Value.Position);
            target.Messages = result.Messages;
            target.ActualInteraction = result.ActualInteraction;
            target.IdlerWavelength = result.IdlerWavelength;
            target.SignalWavelength = result.SignalWavelength;
            // Marks the setting as in progress. The governor clears this flag when the setting
            // finishes or times out.
            target.IsWavelengthSettingInProgress = true;
            target.IsForBackgroundMeasurement = result.IsForBackgroundMeasurement;
            target.IsPreset = result.IsPreset;
            target.PresetGuid = result.PresetGuid;
        }

        /// <summary>
        /// Changes to IsUndefined are published as a target change. The three status flags are
        /// published as plain property changes. Any other property, such as
        /// WavelengthSettingCompletionPart, does not reach the subjects.
        /// </summary>
        private void Output_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(OutputData.IsUndefined):
                    SignalChanges(true); //needed for undefined interaction on startup
                    break;
                case nameof(OutputData.IsWavelengthSettingInProgress):
                case nameof(OutputData.IsWavelengthStrict):
                case nameof(OutputData.IsWaitingForUserAction):
                    SignalChanges(false);
                    break;
            }
        }

        #region Setting wavelength

        /// <summary>
        /// Null means no decision is pending. False means the shutter must stay closed after the
        /// setting. Once false, it stays false through later settings until a successful finish
        /// resets it to null, because ShouldShutterBeOpenedAfterSettingWavelength returns false
        /// while it is false.
        /// </summary>
        private bool? ShouldOpenShutterAfterDoneSettingWavelength
        {
            get => FieldShouldOpenShutterAfterDoneSettingWavelength;
            set
            {
                if (Equals(ShouldOpenShutterAfterDoneSettingWavelength, value))
                    return;
                FieldShouldOpenShutterAfterDoneSettingWavelength = value;
                OnPropertyChanged();
            }
        }
        [Obsolete]
        private bool WasShutterOpenBeforeSettingWavelength
        {
            get => FieldWasShutterOpenBeforeSettingWavelength;
            set
            {
                if (FieldWasShutterOpenBeforeSettingWavelength == value)
                    return;
                FieldWasShutterOpenBeforeSettingWavelength = value;
                OnPropertyChanged();
            }
        }

        #endregion
        /// <summary>
        /// Reads through Output, so it follows whichever object Output currently is.
        /// </summary>
        public double WavelengthSettingCompletionPart => Output.WavelengthSettingCompletionPart;

        /// <summary>
        /// The checks run in this order, and the first true answer wins: the first setting, the
        /// configuration, the size of the wavelength change, an interaction change, new messages,
        /// then separation motors that are not yet in place.
        /// </summary>
        protected bool ShouldShutterBeClosedBeforeSettingWavelength(WavelengthCalculationResult result, WavelengthChangeExecutionOptions options)
        {
            if (!options.DontTouchShutterOnInteractionChange && Output.IsUndefined) //Always close on the first time
            {
                return true;
            }
            if (Injected.ShutterControl.Configuration.AlwaysCloseShutterOnWavelengthChange)
            {
                return true;
            }
            
            if (!options.DontTouchShutterOnInteractionChange)
            {
                const double smallFraction = 0.15; //if change in wavelength is smaller than 15%, assume that motors will move by such a small amount
                // The change is measured relative to the target. From 1000 to 1200 nm gives
                // 200/1200 ≈ 0.167, which closes the shutter; from 1000 to 1100 nm gives 100/1100
                // ≈ 0.091, which does not. A target of 0 gives an infinite ratio, or NaN when the
                // current wavelength is also 0, and NaN compares false.
                if (Math.Abs(result.Output - Output.Wavelength) / result.Output > smallFraction)
                {
                    return true;
                }
                //higher chance of motors moving, because interaction changed
                if (result.ActualInteraction != Output.ActualInteraction) 
                {
                    return true;
                }
            }

            // A new critical message always closes the shutter. Any other new message closes it
            // only when interaction changes may touch the shutter.
            if (result.Messages.Any(x => x.IsNew && (x.IsCritical || !options.DontTouchShutterOnInteractionChange)))
            {
                return true;
            }

            //Uncertainty around Separation logic message existence should be eliminated when using separation motor steps
            foreach (var separationPosition in result.MotorPositions.Where(d => d.Value.DecidedBy == MotorPositionDecidedByEnum.SeparationLogic && d.Value.IsPositionInSteps && !d.Value.HasFailed))
            {
                // A successful separation step target closes the shutter unless its motor exists
                // and already sits exactly on that step count.
                if (!Injected.Motors.TryGetValue(separationPosition.Key, out MotorController currentValue)
                    || currentValue.ActualPosition != separationPosition.Value.Position)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stays closed after the setting if an earlier decision said so or if any message is new.
        /// </summary>
        protected bool ShouldShutterBeOpenedAfterSettingWavelength(WavelengthCalculationResult result)
        {
            if (ShouldOpenShutterAfterDoneSettingWavelength == false)
                return false;

            if (result.Messages.Any(x => x.IsNew))
                return false;

            return true;
        }

        /// <summary>
        /// Hold identifiers. The same text must be passed when ending a hold that was started with
        /// it.
        /// </summary>
        private string CloseShutterId => "Setting wavelength.";
        private string OtherDeviceCloseShutterId => "Other device wavelength setting.";

        /// <summary>
        /// Runs in this order: decide on and apply our shutter, release devices that dropped out of
        /// the result, hold and set each device in the result, then move our motors. It returns
        /// false as soon as one device fails to set its output, before any of our motors get
        /// targets.
        /// </summary>
        protected bool ExecuteWavelengthSetting(WavelengthCalculationResult result, WavelengthChangeExecutionOptions options)
        {
            WasShutterOpenBeforeSettingWavelength = Injected.ShutterControl.IsShutterOpen; // since there can be only one outstanding wavelength change adjustment this should not cause any issues
            var shouldCloseShutter = ShouldShutterBeClosedBeforeSettingWavelength(result, options);

            if (!shouldCloseShutter)
            {
                Injected.ShutterControl.EndCloseShutterUntilNotice(CloseShutterId); // if there is an outstanding closed shutter that can be cancelled then this it is a good place to do it
            }
            else
            {
                // When closing, the open-after decision is made first. If the shutter must stay
                // closed, IsShutterOpen is cleared before the hold so that ending the hold later
                // leaves it closed.
                ShouldOpenShutterAfterDoneSettingWavelength = ShouldShutterBeOpenedAfterSettingWavelength(result);
                if (ShouldOpenShutterAfterDoneSettingWavelength == false) 
                {
                    Injected.ShutterControl.IsShutterOpen = false; // this will automatically close the shutter and mark it closed
                }
                Injected.ShutterControl.CloseShutterUntilNotice(CloseShutterId, CloseShutterReason.SetWavelength);
            }

            // Devices used by the old output but not by the new result get their shutter closed
            // and their hold ended.
            foreach (var otherDeviceOutput in Output.OtherDevicesOutputs.Where(d=>!result.OtherOpticalDevicesOutputs.ContainsKey(d.Key)))
            {
                if (!OtherDevicesShutterHelper.ContainsKey(otherDeviceOutput.Key))
                {
                    OtherDevicesShutterHelper[otherDeviceOutput.Key] = new OtherDeviceShutterControl(otherDeviceOutput.Key, true);
                }
                OtherDevicesShutterHelper[otherDeviceOutput.Key].OpenCloseShutter(false);
                OtherDevicesShutterHelper[otherDeviceOutput.Key].EndCloseShutterUntilNotice(OtherDeviceCloseShutterId);
            }
            // A shutter helper is created for every device in the result. Other members index
            // OtherDevicesShutterHelper directly by the keys of Output.OtherDevicesOutputs and
            // rely on this.
            foreach (var item in result.OtherOpticalDevicesOutputs)
            {
                if (!OtherDevicesShutterHelper.ContainsKey(item.Key))
                {
                    OtherDevicesShutterHelper[item.Key] = new OtherDeviceShutterControl(item.Key, true);
                }
                if (shouldCloseShutter)
                {
                    OtherDevicesShutterHelper[item.Key].StartCloseShutterUntilNotice(OtherDeviceCloseShutterId, true);
                }

                var result1 = OtherDevicesHelper.PerformActionForOtherDevice(
                    item.Key,
                    true,
                    (IWavelengthService service) => service.SetOutput(
                        new WavelengthDataSingleInteraction()
                        {
                            Wavelength = item.Value.Position,
                            Interaction = item.Value.Interaction
                        }));
                // Devices after the failing one are neither held nor set.
                if (!result1.Item1)
                {
                    return false;
                }
            }

            // The stillness count restarts so the governor does not judge the new targets against
            // stillness from the previous setting.
            MotorsStillForMs = 0;
            foreach (var motorPosition in result.MotorPositions)
            {
                if (motorPosition.Value.IsPositionInSteps)
                {
                    Injected.Motors[motorPosition.Key].TargetPosition = (int)motorPosition.Value.Position;
                }
                else
                {
                    Injected.Motors[motorPosition.Key].TargetPositionInUnits = motorPosition.Value.Position;
                }
            }

            return true;
        }
        /// <summary>
        /// Returns the text for the first invalid position, in dictionary order, or an empty string
        /// when all positions are valid or there are none. Step positions are truncated to int
        /// before the check.
        /// </summary>
        private string GenerateErrorIfMotorPositionsAreOutOfRange(Dictionary<int, MotorPositionCalculationResult> positions)
        {
            foreach (var motorPosition in positions)
            {
                if (motorPosition.Value.IsPositionInSteps)
                {
                    if (!Injected.Motors[motorPosition.Key].CheckIfPositionIsValid((int)motorPosition.Value.Position))
                    {
                        return $"Position {motorPosition.Value.Position} steps is out of range for motor {Injected.Motors[motorPosition.Key].Title}.";
                    }
                }
                else
                {
                    if (!Injected.Motors[motorPosition.Key].CheckIfPositionInUnitsIsValid(motorPosition.Value.Position))
                    {
                        return $"Position {motorPosition.Value.Position} units is out of range for motor {Injected.Motors[motorPosition.Key].Title}.";
                    }
                }
            }

            return string.Empty;
        }


        /// <summary>
        /// Shutter helpers of other devices keyed by serial number, created on first need with the
        /// constructor flag true. Dispose disposes each of them.
        /// </summary>
        private Dictionary<string, OtherDeviceShutterControl> FieldOtherDevicesShutterHelper = new Dictionary<string, OtherDeviceShutterControl>();
        private Dictionary<string, OtherDeviceShutterControl> OtherDevicesShutterHelper
        {
            get => FieldOtherDevicesShutterHelper;
            set
            {
                if (Equals(FieldOtherDevicesShutterHelper, value))
                {
                    return;
                }
                FieldOtherDevicesShutterHelper = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// An empty OtherDevicesOutputs gives true, with allStill true. A device still setting and
        /// not waiting for the user clears allStill. The method stops at the first device that is
        /// missing a service, off by 0.001 nm or more, not strict, still setting or throwing, so
        /// allStill only covers the devices checked up to that point.
        /// </summary>
        protected bool CheckOtherDevicesReachedTarget(out bool allStill)
        {
            allStill = true;
            foreach (var otherDeviceOutput in Output.OtherDevicesOutputs)
            {
                var device = otherDeviceOutput.Key;
                var wavelength = otherDeviceOutput.Value;
                if (!OtherDevicesHelper.HasServiceForDevice(device))
                {
                    return false;
                }
                OutputData otherDeviceOutputData;
                try
                {
                    otherDeviceOutputData = OtherDevicesHelper.PerformActionForOtherDevice(
                        device,
                        false,
                        s => s.GetOutput()).Item2;
                    if (otherDeviceOutputData.IsWavelengthSettingInProgress
                    && !otherDeviceOutputData.IsWaitingForUserAction)
                    {
                        allStill = false;
                    }
                    if (Math.Abs(otherDeviceOutputData.Wavelength - wavelength) >= 0.001
                    || (!otherDeviceOutputData.IsWaitingForUserAction &&
                    (otherDeviceOutputData.IsWavelengthSettingInProgress || !otherDeviceOutputData.IsWavelengthStrict)))
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }

                // A second GetOutput query through HasOtherDeviceReachedTarget applies the
                // tolerance and strictness rules again on fresh data.
                if (!HasOtherDeviceReachedTarget(otherDeviceOutput.Key, otherDeviceOutput.Value))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The slowest motor decides. For example, parts of 1.0, 0.6 and 0.9 give 0.6. With no
        /// motors, the result is 1.0, which counts as complete.
        /// </summary>
        protected double GetMinimalMotorTargetCompletionPart()
        {
            var positions =
                (Output.MotorPositions.Select(x => MotorReachedTargetPart(x.Key, x.Value)))
                .ToList();
            if (positions.Count == 0)
            {
                return 1.0; //Handle no motors situation
            }
            return positions.Min();
        }


        /// <summary>
        /// Milliseconds that all motors have been still. It grows by 490 on each still tick and is
        /// reset whenever something moves or a setting starts.
        /// </summary>
        private int MotorsStillForMs = 0;
        private bool IsInitialized = false;
        /// <summary>
        /// Held by a governor tick and by each setting while they read and replace Output, the
        /// stillness counter and the other devices' shutter helpers.
        /// </summary>
        private readonly object OutputLock = new object();

        /// <summary>
        /// The governor's tick length in milliseconds, which also serves as the stillness
        /// threshold.
        /// </summary>
        private int WaitTillMotorsReallyStill => 490;

        /// <summary>
        /// Loops until the token is cancelled; cancellation surfaces as TaskCanceledException from
        /// Task.Delay. Each tick holds OutputLock for its whole check, so a tick never interleaves
        /// with an Output swap.
        /// </summary>
        private async Task StartActualOutputGovernorAsync(CancellationToken cancel)
        {
            while (true)
            {
                await Task.Delay(WaitTillMotorsReallyStill, cancel); // should be long enough to wait for motors to start moving (we read MotorController.IsMoving that comes with current position and cache time is 100 ms)
                lock (OutputLock)
                {
                    // A moving motor resets the count and skips the rest of the tick. Continue
                    // leaves the lock block, so the lock is released before the next delay.
                    if (Injected.Motors.Values.Any(x => x.IsMoving))
                    {
                        MotorsStillForMs = 0;
                        continue;
                    }
                    MotorsStillForMs += WaitTillMotorsReallyStill;
                    var otherDevicesNotDone = !CheckOtherDevicesReachedTarget(out bool allStill);

                    // Another device that is not done and is also still moving resets the count,
                    // so the failure timeout only runs while everything is still.
                    if (otherDevicesNotDone)
                    {
                        if (!allStill)
                        {
                            MotorsStillForMs = 0;
                        }
                    }

                    var motorTargetReachedPart = GetMinimalMotorTargetCompletionPart();
                    // The setting finishes only when every other device is done and every motor
                    // reports a part of at least 1. Otherwise progress is reported. For example,
                    // on the first still tick the count is 490, which does not pass the threshold;
                    // on the second it is 980, so an in-progress setting whose motors stopped
                    // short is failed about a second after they stop.
                    if (!otherDevicesNotDone && motorTargetReachedPart >= 1)
                    {
                        ShowMessagesAndFinalize();
                    }
                    else
                    {
                        WavelengthSetProgressUpdate(motorTargetReachedPart);
                    }
                }
            }
        }
        /// <summary>
        /// Reached on every tick while at target. When new messages exist, the holds are released
        /// once and the output waits for the user; the IsWaitingForUserAction and
        /// IsUserActionCompleted flags stop later ticks from repeating this. If the setting had
        /// closed the shutter, the new messages already made it stay closed, so releasing the hold
        /// leaves it shut while the user acts.
        /// </summary>
        private void ShowMessagesAndFinalize()
        {
            Output.WavelengthSettingCompletionPart = 1.0;
            if (LastWavelengthChangeMessages.Any(x => x.IsNew))
            {
                if (!Output.IsUserActionCompleted && !Output.IsWaitingForUserAction)
                {
                    Injected.ShutterControl.EndCloseShutterUntilNotice(CloseShutterId);
                    foreach (var otherDeviceOutput in Output.OtherDevicesOutputs)
                    {
                        OtherDevicesShutterHelper[otherDeviceOutput.Key].EndCloseShutterUntilNotice(OtherDeviceCloseShutterId);
                    }
                    Log.Information("Motors are in positions for wavelength " + Output.Wavelength + ", waiting for user action");
                    Output.IsWaitingForUserAction = true;
                }
            }
            else
            {
                EndSuccessfulWavelengthSetting();
            }
        }
        /// <summary>
        /// Runs on every tick while not at target. It first fails a stalled setting, then undefines
        /// a finished output whose motors have left their targets, then marks the wavelength as not
        /// strict and records progress. Once the count passes the threshold, in-progress is
        /// cleared.
        /// </summary>
        private void WavelengthSetProgressUpdate(double motorTargetReachedPart)
        {
            if (Output.IsWavelengthSettingInProgress && MotorsStillForMs > WaitTillMotorsReallyStill) // detect motor calculation change
            {
                EndFailedWavelengthSetting();
            }
            if (!Output.IsWavelengthSettingInProgress && !Output.IsUndefined &&
                CheckShouldSetWavelengthToUndefined())// detect fast and slow motor calculation change
            {
                SetOutputToUndefined();
            }
            Output.IsWavelengthStrict = false;
            Output.WavelengthSettingCompletionPart = motorTargetReachedPart;
            if (MotorsStillForMs > WaitTillMotorsReallyStill)
            {
                Output.IsWavelengthSettingInProgress = false;
            }
        }
        /// <summary>
        /// Undefines when more than 4 motors are off target, or when every motor is off target and
        /// there is at least one. For example, 2 of 6 off gives false, 5 of 6 off gives true, and 3
        /// of 3 off gives true.
        /// </summary>
        private bool CheckShouldSetWavelengthToUndefined()
        {

            var notDone = Output.MotorPositions.Count(x => !HasMotorReachedTarget(x.Key, x.Value));
            if (notDone > 4) // whatever, just some is needed to skip when just separation moves
            {
                return true;
            }
            if (notDone == Output.MotorPositions.Keys.Count && notDone > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Acts only while waiting for the user and not yet completed; otherwise it returns false
        /// and changes nothing. The other devices' results are not checked.
        /// </summary>
        public bool FinishWavelengthSettingAfterUserActions(bool restoreShutterState)
        {
            lock (OutputLock)
            {
                if (Output.IsWaitingForUserAction && !Output.IsUserActionCompleted)
                {
                    foreach (var output in Output.OtherDevicesOutputs)
                    {
                        OtherDevicesHelper.PerformActionForOtherDevice(output.Key, 
                            true, 
                            (service) => service.FinishWavelengthSettingAfterUserActions(new FinishSettingWavelengthOptions { RestoreShutter = restoreShutterState }));
                        OtherDevicesShutterHelper[output.Key].EndCloseShutterUntilNotice(OtherDeviceCloseShutterId);
                    }
                    Output.IsUserActionCompleted = true;
                    // In-progress is still true here, because the governor does not call
                    // WavelengthSetProgressUpdate while at target. That makes
                    // EndSuccessfulWavelengthSetting release the holds and save.
                    Output.IsWaitingForUserAction = false; // so that next tick user action is not restored and user actions are marked as completed (even if repreated actions included it is the new that replaces old)
                    EndSuccessfulWavelengthSetting(); // this also restores shutter
                    if (!restoreShutterState)
                    {
                        Injected.ShutterControl.IsShutterOpen = Injected.ShutterControl.ShutterStateExceptUntilNotice; // so that shutter is still not open when user deemed it should be closed
                    }
                    Injected.ShutterControl.EndCloseShutterUntilNotice(CloseShutterId);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Only the first call after a setting does the shutter release, the decision reset and the
        /// save, because the call clears in-progress. Later governor ticks at target only set
        /// strict again.
        /// </summary>
        private void EndSuccessfulWavelengthSetting()
        {
            var showShutterMessage = Output.IsWavelengthSettingInProgress; // Setting wavelength -> undefined -> same wavelength/any other interaction algorithm stops the shutter from opening
            Output.IsWavelengthStrict = true;
            Output.IsWavelengthSettingInProgress = false;
            if (showShutterMessage)
            {
                Injected.ShutterControl.EndCloseShutterUntilNotice(CloseShutterId);
                foreach (var otherDeviceOutput in Output.OtherDevicesOutputs)
                {
                    OtherDevicesShutterHelper[otherDeviceOutput.Key].EndCloseShutterUntilNotice(OtherDeviceCloseShutterId);
                }
                ShouldOpenShutterAfterDoneSettingWavelength = null;
                Injected.SaveToDisk(Output);
            }
        }

        /// <summary>
        /// Each shutter, ours and those of the other devices used, is closed before its hold is
        /// released, so ending the hold cannot reopen it after a failed setting.
        /// </summary>
        private void EndFailedWavelengthSetting()
        {
            // Runs from WavelengthSetProgressUpdate when motors stay still short of target past
            // the threshold.
            Log.Warning("Wavelength setting was interupted. Some motors did not reach target destinations. Check detailed logs for the complete motor list.");
            Log.Debug("Failed motors list:");
            // ToList evaluates which motors missed before any logging.
            foreach (var motor in Output.MotorPositions.Where(x => !HasMotorReachedTarget(x.Key, x.Value)).ToList())
            {
                Log.Debug($"motorIndex: {motor.Key} target: {motor.Value}");
            }
            foreach (var otherDeviceOutput in Output.OtherDevicesOutputs)
            {
                OtherDevicesShutterHelper[otherDeviceOutput.Key].OpenCloseShutter(false);
                OtherDevicesShutterHelper[otherDeviceOutput.Key].EndCloseShutterUntilNotice(OtherDeviceCloseShutterId);
            }
            // PreviousOutput keeps the failed output so subscribers can see what was attempted.
            SetOutputToUndefined();
            Injected.ShutterControl.IsShutterOpen = false;
            Injected.ShutterControl.EndCloseShutterUntilNotice(CloseShutterId);
        }

        /// <summary>
        /// PreviousOutput is assigned before the swap, so it holds the abandoned output. The change
        /// is published as a target change.
        /// </summary>
        private void SetOutputToUndefined()
        {
            PreviousOutput = Output;
            Output.PropertyChanged -= Output_PropertyChanged;
            Output = OutputData.Undefined;
            Output.PropertyChanged += Output_PropertyChanged;
            SignalChanges(true);
        }

        /// <summary>
        /// True when the device reports a wavelength within 0.001 nm and is either waiting for the
        /// user or strict and no longer setting. For example, it reports 800.0005 against 800 and
        /// is strict. No service, a wavelength 0.001 or more away, or any exception gives false.
        /// </summary>
        private bool HasOtherDeviceReachedTarget(string serialNumber, double wavelength)
        {
            if (!OtherDevicesHelper.HasServiceForDevice(serialNumber))
            {
                return false;
            }
            try
            {
                var otherDeviceOutputData = OtherDevicesHelper.PerformActionForOtherDevice(
                        serialNumber,
                        false,
                        s => s.GetOutput()).Item2;
                if (Math.Abs(otherDeviceOutputData.Wavelength - wavelength) < 0.001)
                {
                    if (otherDeviceOutputData.IsWaitingForUserAction // wavelength is "strict" until user action pressed
                        || (!otherDeviceOutputData.IsWavelengthSettingInProgress && otherDeviceOutputData.IsWavelengthStrict))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A second call returns at once. The last known state is restored only when every stored
        /// motor exists and its actual step position equals the stored units converted to steps.
        /// For example, 12.5 units converting to 2500 steps matches only an actual position of
        /// exactly 2500. An empty MotorPositions leaves isInSync false, so the output starts
        /// undefined.
        /// </summary>
        public void Initialize(OutputData lastKnownState)
        {
            if (IsInitialized)
            {
                return;
            }
            IsInitialized = true;

            bool isInSync = false;
            foreach (var motor in lastKnownState.MotorPositions)
            {
                // there can be inconsistency due to catched motor break down
                if (!Injected.Motors.ContainsKey(motor.Key))
                {
                    isInSync = false;
                    break;
                }
                var motorSteps = Injected.Motors[motor.Key].ConvertUnitsToSteps(motor.Value);
                // restore the last known state only if motor positions match
                if (Injected.Motors[motor.Key].ActualPosition != motorSteps)
                {
                    isInSync = false;
                    break;
                }
                isInSync = true; // has to be set on last loop iteration as well!
            }
            // Detaches from the default Undefined output before replacing it, then attaches to
            // whichever object ends up as Output.
            Output.PropertyChanged -= Output_PropertyChanged;
            if (isInSync)
            {
                Output = lastKnownState;
                PreviousOutput = lastKnownState;
                LastWavelengthChangeMessages = lastKnownState.Messages;
            }
            else
            {
                PreviousOutput = OutputData.Undefined;
                Output = OutputData.Undefined;
            }

            Output.PropertyChanged += Output_PropertyChanged;

            // Publishes the starting state, defined or undefined, as a target change.
            SignalChanges(true);

            // Mirrors the main shutter onto other devices from now on; Dispose removes this
            // handler.
            Injected.ShutterControl.PropertyChanged += ShutterControl_PropertyChanged;

            // Start background process that checks if wavelength is getting close to target multiple times a sec
            _ = Task.Run(async () =>
            {
                try
                {
                    await StartActualOutputGovernorAsync(CheckStateCancel.Token);
                }
                catch (TaskCanceledException) { }
            });
        }

        /// <summary>
        /// Only the IsShutterOpen change of the main shutter is copied to each other device, and
        /// only while the output is defined and uses other devices. Missing helpers are created
        /// here.
        /// </summary>
        private void ShutterControl_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!Output.IsUndefined && Output.OtherDevicesOutputs.Any())
            {
                if (e.PropertyName == nameof(ShutterInterlockController.IsShutterOpen))
                {
                    foreach (var otherDeviceOutput in Output.OtherDevicesOutputs)
                    {
                        if (!OtherDevicesShutterHelper.ContainsKey(otherDeviceOutput.Key))
                        {
                            OtherDevicesShutterHelper[otherDeviceOutput.Key] = new OtherDeviceShutterControl(otherDeviceOutput.Key, true);
                        }
                        OtherDevicesShutterHelper[otherDeviceOutput.Key].OpenCloseShutter(Injected.ShutterControl.IsShutterOpen);
                    }
                }
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Set once by Dispose(bool), so repeated Dispose calls do nothing.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Both outputs start as OutputData.Undefined until Initialize decides whether to restore
        /// the last known state.
        /// </summary>
        private OutputData FieldOutput = OutputData.Undefined;
        private OutputData FieldPreviousOutput = OutputData.Undefined;
        private bool? FieldShouldOpenShutterAfterDoneSettingWavelength = null;
        private bool FieldWasShutterOpenBeforeSettingWavelength = false;

        /// <summary>
        /// Unhooks both event handlers, disposes every other-device shutter helper, then cancels
        /// the governor loop.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Injected.ShutterControl.PropertyChanged -= ShutterControl_PropertyChanged;
                    Output.PropertyChanged -= Output_PropertyChanged;
                    foreach (var device in OtherDevicesShutterHelper)
                    {
                        device.Value?.Dispose();
                    }

                    // Dispose background process
                    CheckStateCancel?.Cancel();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Runs the managed cleanup path of Dispose(bool).
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
