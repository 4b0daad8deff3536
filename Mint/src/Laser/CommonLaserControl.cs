/*
 * Wraps one pump laser controller chosen by type and exposes it as a single WCF service instance
 * that may be called concurrently. Start builds the controller and a one-second poller. Before
 * that, reads return defaults or an empty preset list and commands throw. Each command runs on the
 * controller and then polls at once. Every poll, whether it comes from the timer, ForcePoolStatus
 * or a command, swaps in a new FullLaserState and raises PropertyChanged for those of the four
 * tracked values that differ.
 */
using BasicLaserInterface;
using Mint.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading.Tasks;
using Utils;

namespace Mint.Laser
{
    /// <summary>
    /// Drives the pump laser through the IBasicLaserControl that LaserControlHelper makes for the
    /// configured type, and polls its state once a second. Property changes are raised only when
    /// a polled value differs from the last one.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal class CommonLaserControl : IFullLaserControl
    {
        private readonly LaserControllerType Type;
        private IBasicLaserControl Laser;
        private UpdateStateHelper Poller;
        private readonly object PollLock = new object();

        public CommonLaserControl(LaserControllerType type)
        {
            Type = type;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private FullLaserState State { get; set; } = new FullLaserState();

        public bool IsConnected => State.IsConnected;
        public bool IsOutputEnabled => State.IsOutputEnabled;
        public bool IsConfiguredToConnect { get; private set; }
        public bool IsInActiveUse { get; set; }

        public int PulsePickerDivider
        {
            get => State.PulsePickerDivider;
            // Setting goes through Command, so it throws when there is no controller and triggers
            // an immediate poll.
            set => SetPulsePickerDivider(value);
        }

        public double AttenuatorPercentage
        {
            get => State.AttenuatorPercentage;
            set => SetAttenuatorPercentage(value);
        }

        /// <summary>
        /// Never throws: a controller that cannot be made is logged and leaves the laser disconnected.
        /// The returned task ends after the first poll, with the connection state.
        /// </summary>
        public Task<bool> Start(string address, TimeSpan timeOut)
        {
            // A Fake controller needs no address. Any other type with a blank address stays
            // unconfigured, and Start reports false without creating a poller.
            IsConfiguredToConnect = Type == LaserControllerType.Fake || !string.IsNullOrWhiteSpace(address);
            if (!IsConfiguredToConnect)
                return Task.FromResult(false);
            try
            {
                Laser = LaserControlHelper.ParseLaserTypeToBasicLaserControl(Type, address, timeOut);
            }
            catch (Exception e)
            {
                Log.Warning(e, "Laser control of type {type} could not be created.", Type);
                return Task.FromResult(false);
            }
            Poller = new UpdateStateHelper(TimeSpan.FromSeconds(1), PollStatus) { IgnoreExceptions = true };
            // The continuation runs even if the poll faulted, and it yields whatever IsConnected
            // the latest snapshot holds.
            return ForcePoolStatus().ContinueWith(t => IsConnected);
        }

        public Task ForcePoolStatus()
        {
            return Task.Run(() => PollStatus());
        }

        private void PollStatus()
        {
            // Read once into a local so that one poll uses one controller throughout.
            var laser = Laser;
            if (laser == null)
                return;
            var state = new FullLaserState();
            try
            {
                var data = laser.GetBasicData();
                state.IsOutputEnabled = data.IsOutputEnabled;
                state.PulsePickerDivider = data.PulsePickerDivider;
                state.AttenuatorPercentage = data.AttenuatorPercentage;
                state.Power = data.Power;
                state.RepetitionRate = data.RepetitionRate;
                state.PulseEnergy = data.PulseEnergy;
                state.ActualStatus = data.ActualStatus;
                state.SelectedPresetIndex = data.SelectedPresetIndex;
                // A throw inside GetBasicData leaves every field at its FullLaserState default,
                // and that default snapshot is published like any other.
                state.IsConnected = data.ActualStatus != LaserStatus.Disconnected;
            }
            catch (Exception e)
            {
                Log.Debug(e, "Laser status poll failed.");
            }

            FullLaserState old;
            // Polls can overlap from the timer, ForcePoolStatus and commands. The lock makes each
            // swap see the snapshot it replaces, so each change between consecutive snapshots is
            // reported once. Events are raised after the lock is released.
            lock (PollLock)
            {
                old = State;
                State = state;
            }
            if (old.IsConnected != state.IsConnected) OnPropertyChanged(nameof(IsConnected));
            if (old.IsOutputEnabled != state.IsOutputEnabled) OnPropertyChanged(nameof(IsOutputEnabled));
            if (old.PulsePickerDivider != state.PulsePickerDivider) OnPropertyChanged(nameof(PulsePickerDivider));
            // Exact double comparison: any difference in the read percentage raises the event.
            if (old.AttenuatorPercentage != state.AttenuatorPercentage) OnPropertyChanged(nameof(AttenuatorPercentage));
        }

        /// <summary>
        /// Throws before Start has created a controller, so commands and property setters fail
        /// instead of silently doing nothing.
        /// </summary>
        private IBasicLaserControl ConnectedLaser => Laser ?? throw new InvalidOperationException("Laser control is not configured.");

        /// <summary>
        /// Runs a command on the laser and polls at once, so the new state is seen without waiting.
        /// </summary>
        private void Command(Action<IBasicLaserControl> command)
        {
            command(ConnectedLaser);
            // Skipped when the command throws. The exception reaches the caller, and the state
            // waits for the next timer poll.
            PollStatus();
        }

        public List<GeneralPreset> GetPresets() => Laser?.GetPresets() ?? new List<GeneralPreset>();

        /// <summary>
        /// Polls replace this object rather than change it, so the returned snapshot stays as it
        /// was read.
        /// </summary>
        public FullLaserState GetStatus() => State;

        public void ExecutePreset(int index) => Command(l => l.ExecutePreset(index));

        public void GoToStandby() => Command(l => l.GoToStandby());

        public void EnableOutput() => Command(l => l.EnableOutput());

        public void DisableOutput() => Command(l => l.DisableOutput());

        public void SetPulsePickerDivider(int value) => Command(l => l.SetPPDivider(value));

        public void SetAttenuatorPercentage(double value) => Command(l => l.SetAttenuatorPercentage(value));

        public List<LaserControlConfiguration> GetLasersByIP(string customIP) => LaserControlHelper.GetLasersByIP(customIP);

        public List<LaserControlConfiguration> GetDefaultLasers() => LaserControlHelper.GetDefaultLasers();

        /// <summary>
        /// Saved to LaserControl.json; it takes effect at the next server start.
        /// </summary>
        public void SetActiveLaserConfiguration(LaserControlConfiguration laser) => LaserControlHelper.SetActiveLaserConfiguration(laser);

        /// <summary>
        /// Poller is null until Start has created a controller, hence the null check.
        /// </summary>
        public void Dispose()
        {
            Poller?.Dispose();
        }
    }
}
