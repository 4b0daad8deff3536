/*
 * Drives a main shutter (index 0) and any further indexed shutters reported by a hardware service,
 * tracks the safety interlock, and can coordinate the main shutter with a laser's output enable.
 * The constructor subscribes to hardware, interlock and button observables, whose handlers update
 * the per-shutter records in _AllShutters. Commands from properties, the button and callers pass
 * through OpenCloseSpecificShutter, which sends index 0 to an asynchronous laser-aware sequence
 * and other indexes straight to the hardware. Each shutter can be held closed by string ids until
 * every id is cleared, and StateExceptUntilNotice keeps the state it returns to afterwards.
 * Dispose closes all shutters and waits before dropping the subscriptions.
 */
using Mint.Abstractions;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Laser;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mint
{
	public partial class ShutterInterlockController : IDisposable, System.ComponentModel.INotifyPropertyChanged
	{
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		private IShutterInterlockHardwareService Service => Injected.ShutterHardware;

		private bool _isCountingInterlockSwitches = false;
		/// <summary>
		/// Private counterpart of IsCountingInterlockSwitches; it raises change notices for both
		/// names so bindings to either one refresh.
		/// </summary>
		private bool _IsCountingInterlockSwitches
		{
			get => _isCountingInterlockSwitches;
			set
			{
				if (_isCountingInterlockSwitches == value)
				{
					return;
				}

				_isCountingInterlockSwitches = value;
				OnPropertyChanged(nameof(IsCountingInterlockSwitches));
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Switching counting on resets the counter to zero so each counting session starts empty;
		/// switching it off keeps the last count visible.
		/// </summary>
		public bool IsCountingInterlockSwitches
		{
			get => _IsCountingInterlockSwitches;
			set
			{
				if (_IsCountingInterlockSwitches == value)
				{
					return;
				}

				_IsCountingInterlockSwitches = value;
				if (value)
				{
					InterlockCounterCount = 0;
				}

				OnPropertyChanged();
			}
		}

		private int _InterlockCounterCount;
		/// <summary>
		/// Only InterlockStateChanged increments this, and each change also notifies the derived
		/// percentage.
		/// </summary>
		public int InterlockCounterCount
		{
			get => _InterlockCounterCount;
			private set
			{
				if (_InterlockCounterCount == value)
				{
					return;
				}

				_InterlockCounterCount = value;
				OnPropertyChanged(nameof(InterlockCounterAuthenticationPercent));
				OnPropertyChanged();
			}
		}

		public double InterlockerCounterCountsNeeded => 10;

		/// <summary>
		/// The divisor is a double, so the division is not integer division: 4 counts gives 100 *
		/// min(1, 0.4) = 40, and 13 counts is capped at 100.
		/// </summary>
		public double InterlockCounterAuthenticationPercent => 100 * Math.Min(1, InterlockCounterCount / InterlockerCounterCountsNeeded);

		private List<IDisposable> StuffToDispose { get; } = new List<IDisposable>();
		private IShutterInterlockControllerInputs Injected { get; }
		private ILaserOutputControl LaserOutputContol => Injected.LaserControl;
		public ShutterControlConfiguration Configuration { get; }
		public bool IsLaserConnectionOk => Injected.LaserControl.IsConnected;
		public bool IsLaserControlConfiguredToConnect => Injected.LaserControl.IsConfiguredToConnect;

		/// <summary>
		/// The setter does nothing when the value is unchanged, so no redundant save happens;
		/// otherwise the configuration is written to disk before the laser control is told whether
		/// it is in active use.
		/// </summary>
		public bool UseLaserOutputControl
		{
			get => Configuration.UseLaserOutputControl;
			set
			{
				if (UseLaserOutputControl == value)
				{
					return;
				}

				Configuration.UseLaserOutputControl = value;
				Injected.SaveToDisk(Configuration);
				Injected.LaserControl.IsInActiveUse = value;

				OnPropertyChanged();
			}
		}

		/// <summary>
		/// When true, _OpenCloseOutput uses the synced laser sequence even if the laser output is
		/// currently disabled.
		/// </summary>
		public bool SyncLaserOutputControl => Configuration.SyncLaserOutputControl;

		private bool _IsInterlockOpen;
		/// <summary>
		/// Set only by InterlockStateChanged from hardware reports.
		/// </summary>
		public bool IsInterlockOpen
		{
			get => _IsInterlockOpen;
			private set
			{
				if (_IsInterlockOpen == value)
				{
					return;
				}

				_IsInterlockOpen = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Single requires exactly one index-0 record; the list is seeded with it, and
		/// ShuttersStateChanged appends only indexes it does not already hold.
		/// </summary>
		public bool ShutterStateExceptUntilNotice => _AllShutters.Single(d => d.Index == 0).StateExceptUntilNotice;

		private List<IndexedShutterState> _ShuttersStateExceptUntilNotice = new List<IndexedShutterState>();
		private List<IndexedShutterState> ShuttersStateExceptUntilNotice
		{
			get => _ShuttersStateExceptUntilNotice;
			set
			{
				if (object.Equals(ShuttersStateExceptUntilNotice, value))
				{
					return;
				}

				_ShuttersStateExceptUntilNotice = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Seeded with the main shutter; other shutters are appended the first time the hardware
		/// reports their index.
		/// </summary>
		private List<IndexedShutterState> _AllShutters { get; } = new List<IndexedShutterState>()
		{
			new IndexedShutterState(){ Index = 0, Name = "Main", IsHidden = false,}
		};
		/// <summary>
		/// Returns a new list each call, so callers can iterate while ShuttersStateChanged appends;
		/// the records inside are the same objects.
		/// </summary>
		public IList<IndexedShutterState> AllShuters => _AllShutters.ToList();

		/// <summary>
		/// Serializes changes to until-notice ids and shared keys across callers.
		/// </summary>
		private object NoticeLock { get; } = new object();
		[Obsolete("Use per-shutter ids", true)]
		private List<string> UntilNoticeShutterClosers { get; } = new List<string>();


		private bool _isShutterOpen = false;
		/// <summary>
		/// Mirrors the hardware-reported main shutter state and is written only from
		/// ShuttersStateChanged.
		/// </summary>
		private bool _IsShutterOpen
		{
			get => _isShutterOpen;
			set
			{
				if (_isShutterOpen == value)
				{
					return;
				}

				_isShutterOpen = value;
				OnPropertyChanged(nameof(IsShutterOpen));
				OnPropertyChanged();
			}
		}

		public bool IsShutterOpen
		{
			// Reads false while a laser-coordinated sequence for the main shutter is running, so
			// the shutter shows as open only once that sequence has finished.
			get => _IsShutterOpen && !_IsWaitingForLaserToOpen;
			set
			{
				if (_AllShutters.Single(d => d.Index == 0).IsClosedUntilNotice && value == true) // cant open shutter until notice has been removed.
				{
					// note: property not re-updates, otherwise it'd open
				}
				else
				{
					// Storing the requested state lets EndCloseShutterUntilNotice reopen the
					// shutter later; the call below goes through the public overload, which writes
					// the state again.
					_AllShutters.Single(d => d.Index == 0).StateExceptUntilNotice = value;
					OnPropertyChanged(nameof(ShutterStateExceptUntilNotice));
					OpenCloseSpecificShutter(new IndexedShutterState { Index = 0, IsShutterOpen = value });
				}

				// Raised even when an open was refused, so bound views re-read the value that is
				// still closed.
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Adds a key that holds the shutter open; it commands an open, and records open as the
		/// desired state, only when the shutter is not held closed until notice and its record
		/// shows it closed.
		/// </summary>
		public void SetSharedShutterKey(int shutterIndex, string key)
		{
			if (string.IsNullOrEmpty(key))
			{
				throw new ArgumentException("Key is null or empty.");
			}

			lock (NoticeLock)
			{
				var shutterState = _AllShutters.FirstOrDefault(d => d.Index == shutterIndex);
				if (shutterState == null)
				{
					throw new ArgumentException("No such shutter " + shutterIndex);
				}

				shutterState.SharedControlIDs.Add(key);

				// need to actually open the thing
				if (!shutterState.IsClosedUntilNotice && !shutterState.IsShutterOpen)
				{
					OpenCloseSpecificShutter(new IndexedShutterState { Index = shutterIndex, IsShutterOpen = true }, writeState: true);
				}
			}
		}

		/// <summary>
		/// Removes every key the predicate matches; once none remain the shutter is closed and its
		/// desired state becomes closed. This also happens when the key list was already empty.
		/// </summary>
		public void ClearSharedShutterKey(int shutterIndex, Predicate<string> match)
		{
			lock (NoticeLock)
			{
				var shutterState = _AllShutters.FirstOrDefault(d => d.Index == shutterIndex);
				if (shutterState == null)
				{
					throw new ArgumentOutOfRangeException("No such shutter " + shutterIndex);
				}

				shutterState.SharedControlIDs.RemoveAll((d) => match(d));
				if (!shutterState.SharedControlIDs.Any())
				{
					OpenCloseSpecificShutter(new IndexedShutterState { Index = shutterIndex, IsShutterOpen = false }, writeState: true);
				}
			}
		}

		public bool IsShutterClosedUntilNotice
		{
			get => _AllShutters.Single(d => d.Index == 0).IsClosedUntilNotice;
		}

		/// <summary>
		/// Closes with writeState false, so the desired state survives and the shutter can return
		/// to it when all ids are cleared; clearPastValueToFalse resets that state so it stays
		/// closed instead.
		/// </summary>
		public void CloseShutterUntilNotice(string id, CloseShutterReason reason, int initiatingMotor = -1, bool clearPastValueToFalse = false)
		{
			if (string.IsNullOrEmpty(id))
			{
				throw new ArgumentException("id is null or empty.", nameof(id));
			}

			lock (NoticeLock)
			{
				foreach (var index in GetShuttersToCloseUntilNotice(reason, initiatingMotor))
				{
					var shutter = _AllShutters.Single(d => d.Index == index);
					// Index 0 can appear twice in the list, so it may be closed twice and get the
					// id twice; the RemoveAll in EndCloseShutterUntilNotice removes both copies.
					OpenCloseSpecificShutter(new IndexedShutterState { Index = shutter.Index, IsShutterOpen = false }, writeState: false, clearState: clearPastValueToFalse);

					shutter.IsClosedUntilNotice = true;
					shutter.UntilNoticeCloseIDs.Add(id);
				}
			}
		}

		/// <summary>
		/// Receive the list of shutters to close when receiving a SHUTTER NOTICE.
		/// </summary>
		/// <param name="reason"></param>
		/// <param name="initiatingMotor"></param>
		/// <returns></returns>
		private List<int> GetShuttersToCloseUntilNotice(CloseShutterReason reason, int initiatingMotor = -1)
		{
			// Index 0 is always added first, and unconfigured shutters are always added. For
			// MotorForbiddenRange with filter {1,2}, motor 3 skips the shutter, while motor 1,
			// motor -1 or an empty filter closes it. An unlisted reason throws before any shutter
			// is touched, so nothing closes.
			List<int> result = new List<int>();

			// main always gets closed upon SHUTTER NOTICE.
			result.Add(0);

			// for all the shutters
			foreach (var shutter in this.AllShuters)
			{
				// get the actual configuration object
				var shutterConfig = Configuration.Shutters.FirstOrDefault(d => d.Index == shutter.Index);

				// if not configured, close all.
				if (shutterConfig == null)
				{
					result.Add(shutter.Index);
					continue;
				}

				// if GCFG-defined to respond, close
				switch (reason)
				{
					case CloseShutterReason.SetWavelength:
						if (shutterConfig.CloseOnWavelengthSetting)
						{
							result.Add(shutter.Index);
						}
						break;

					case CloseShutterReason.MotorForbiddenRange:
						if (shutterConfig.CloseOnForbiddenRanges)
						{
							if ((initiatingMotor == -1 | shutterConfig.CloseOnForbiddenRangesFilter.Count == 0 || shutterConfig.CloseOnForbiddenRangesFilter.Contains(initiatingMotor)))
							{
								result.Add(shutter.Index);
							}
						}
						break;

					case CloseShutterReason.MotorHoming:
						result.Add(shutter.Index);
						break;


					case CloseShutterReason.PumpConfigurationMismatch:
						if (shutterConfig.CloseOnPumpMismatch)
						{
							result.Add(shutter.Index);
						}
						break;

					case CloseShutterReason.External:
						result.Add(shutter.Index);
						break;

					case CloseShutterReason.AmbientSensorOutOfRange:
						result.Add(shutter.Index);
						break;

					default:
						throw new NotImplementedException(reason.ToString());
				}

			}

			return result;
		}

		public void EndCloseShutterUntilNotice(string id)
		{
			if (string.IsNullOrEmpty(id))
			{
				throw new ArgumentException("id is null or empty.", nameof(id));
			}

			EndCloseShutterUntilNotice(d => d == id);
		}

		/// <summary>
		/// A null predicate leaves everything unchanged. For each shutter the hold is recalculated
		/// from its remaining ids, so other holders keep it closed.
		/// </summary>
		public void EndCloseShutterUntilNotice(Predicate<string> match)
		{
			if (match == null)
			{
				return; // nothing to clear for  i dunnno
			}

			lock (NoticeLock)
			{
				foreach (var shutter in _AllShutters)
				{
					// Taken before RemoveAll so the log can name the cleared condition; it is null
					// for shutters that had no matching id.
					string matchOne = shutter.UntilNoticeCloseIDs.FirstOrDefault(d => match(d));
					shutter.UntilNoticeCloseIDs.RemoveAll(d => match(d));
					shutter.IsClosedUntilNotice = shutter.UntilNoticeCloseIDs.Count > 0;

					// The reopen check does not depend on whether an id was removed here, so any
					// shutter that is not held and whose desired state is open is commanded open
					// again.
					if (!shutter.IsClosedUntilNotice && shutter.StateExceptUntilNotice)
					{
						OpenCloseSpecificShutter(new IndexedShutterState { Index = shutter.Index, IsShutterOpen = true });
						Log.Warning($"Temporary shutter interlock condition {matchOne} was cleared and shutter index {shutter.Index} returned to open state.");
					}
				}
			}
		}

		public ShutterInterlockController(IShutterInterlockControllerInputs injected, ShutterControlConfiguration configuration)
		{
			this.Injected = injected;
			this.Configuration = configuration;
			// Subscriptions are kept so Dispose can end them after the shutters are closed.
			StuffToDispose.Add(this.Service.ShutterStateChanged.Subscribe(ShutterStateChanged));
			StuffToDispose.Add(this.Service.ShuttersStateChanged.Subscribe(ShuttersStateChanged));
			StuffToDispose.Add(this.Service.InterlockStateChanged.Subscribe(InterlockStateChanged));
			StuffToDispose.Add(this.Injected.ShutterButtonService.ButtonPressed.Subscribe(ShutterButtonPressed));

			// Re-applies the stored holding power and position-sensor settings for every
			// configured index.
			foreach (var shutterConfig in this.Configuration.Shutters)
			{
				// apply back the configurations (ok if index doesnt exist)
				Injected.ShutterHardware.SetHoldingPower(shutterConfig.Index, (int)shutterConfig.HoldingPower);
				Injected.ShutterHardware.SetHasPositionSensor(shutterConfig.Index, shutterConfig.HasPositionSensor);
			}

			var mainShutter = this.Configuration.Shutters.FirstOrDefault(d => d.Index == 0);
			if (mainShutter != null)
			{
				// Only the name is copied for the main shutter; its IsHidden stays false.
				_AllShutters.Single(d => d.Index == 0).Name = mainShutter.Name;
			}
		}

		/// <summary>
		/// Leaves Injected, Configuration and the subscriptions unset.
		/// </summary>
		public ShutterInterlockController()
		{
		}

		private void ShutterButtonPressed(bool dummy)
		{
			// Toggles from the displayed value, which reads false during a laser sequence, so a
			// press during a sequence requests an open.
			IsShutterOpen = !IsShutterOpen;
		}

		private void ShutterStateChanged(bool isOpen)
		{
			// Turns the single main-shutter event into the list form so both events share one
			// path.
			ShuttersStateChanged(new List<IndexedShutterState> { new IndexedShutterState { Index = 0, IsShutterOpen = isOpen } });
		}

		/// <summary>
		/// Index 0 updates the main mirror before the per-record update. Unknown indexes are named
		/// from configuration, or as "Shutter N" in invariant culture, and the incoming object
		/// itself is stored.
		/// </summary>
		private void ShuttersStateChanged(List<IndexedShutterState> shutters)
		{
			foreach (var shutter in shutters)
			{
				if (shutter.Index == 0)
				{
					if (this._IsShutterOpen != shutter.IsShutterOpen)
					{
						ShutterState(shutter.IsShutterOpen);
					}
					this._IsShutterOpen = shutter.IsShutterOpen;
				}

				var target = _AllShutters.FirstOrDefault(d => d.Index == shutter.Index);
				if (target != null)
				{
					if (target.IsShutterOpen != shutter.IsShutterOpen)
					{
						this.IndexedShutterState(shutter.IsShutterOpen, shutter.Index);
					}

					target.IsShutterOpen = shutter.IsShutterOpen;

					// An open report for a shutter held closed until notice is acted on only more
					// than one second after the last close command: a report 0.5 s after closing
					// is ignored, and one 1.5 s after is re-closed. That re-close goes through the
					// public overload, so the desired state becomes closed and the shutter will
					// not reopen when the hold ends.
					var sinceLastCloseSecs = (DateTime.UtcNow - target.LastCloseTimeUTC).TotalSeconds;
					if (shutter.IsShutterOpen && target.IsClosedUntilNotice && sinceLastCloseSecs > 1)
					{
						OpenCloseSpecificShutter(new IndexedShutterState { Index = target.Index, IsShutterOpen = false });
					}
				}
				else
				{
					var shutterConfig = Configuration.Shutters.FirstOrDefault(d => d.Index == shutter.Index);
					shutter.Name = string.IsNullOrWhiteSpace(shutterConfig?.Name) ? "Shutter " + shutter.Index.ToString(System.Globalization.CultureInfo.InvariantCulture) : shutterConfig.Name;
					if (shutterConfig != null && shutterConfig.Index != 0)
					{
						shutter.IsHidden = shutterConfig.IsHidden;
					}
					_AllShutters.Add(shutter);
				}

			}
		}

		private void InterlockStateChanged(bool isOpen)
		{
			// With counting on, ten real changes reach 100 percent; repeated reports of the same
			// state are not counted.
			if (this.IsCountingInterlockSwitches    // dont count interlock changes when undesired
				&& IsInterlockOpen != isOpen        // ...state actually changes
				)
			{
				InterlockCounterCount++;
			}

			if (IsInterlockOpen != isOpen)
			{
				InterlockState(isOpen);
			}

			IsInterlockOpen = isOpen;

			// When the interlock opens, every desired state is cleared, so ending an until-notice
			// hold later will not reopen any shutter.
			if (isOpen)
			{
				foreach (var shutter in _AllShutters)
				{
					shutter.StateExceptUntilNotice = false; // prev.state does not matter when it opens agian
				}
			}
		}

		/// <summary>
		/// Hook methods with empty bodies, called on state changes; calling them does nothing here.
		/// </summary>
		[Obsolete("telemetry only")]
		public void InterlockState(bool open) { }
		[Obsolete("telemetry only")]
		public void ShutterState(bool open) { }
		[Obsolete("telemetry only")]
		public void IndexedShutterState(bool open, int index) { }

		#region closing shutters
		public void OpenCloseSpecificShutter(IndexedShutterMinimalState target)
		{
			OpenCloseSpecificShutter(target, writeState: true);
		}

		/// <summary>
		/// Opens are refused while any motor is homing, before the index is checked, so an open of
		/// an unknown index during homing returns silently; closes always go through. clearState is
		/// applied after writeState and so overrides it.
		/// </summary>
		private void OpenCloseSpecificShutter(IndexedShutterMinimalState target, bool writeState, bool clearState = false)
		{
			if (target.IsShutterOpen && Injected.AreAnyMotorsHoming())
			{
				return; // cannot open while homing - close only
			}

			IndexedShutterState stateShutter = _AllShutters.FirstOrDefault(d => d.Index == target.Index);

			if (stateShutter == null)
			{
				throw new ArgumentException("No such shutter " + target.Index);
			}

			if (target.IsShutterOpen && stateShutter.IsClosedUntilNotice)
			{
				return;
			}

			if (writeState)
			{
				stateShutter.StateExceptUntilNotice = target.IsShutterOpen;
			}

			if (clearState)
			{
				stateShutter.StateExceptUntilNotice = false;
			}

			if (target.IsShutterOpen)
			{
				stateShutter.LastOpenTimeUTC = DateTime.UtcNow;
			}

			if (!target.IsShutterOpen)
			{
				stateShutter.LastCloseTimeUTC = DateTime.UtcNow;
			}

			// Index 0 starts an asynchronous sequence that may not have finished when this
			// returns; other indexes go straight to the hardware.
			if (target.Index == 0)
			{
				OpenCloseOutput(target.IsShutterOpen);
			}
			else
			{
				this.Service.OpenCloseShutter(target.Index, target.IsShutterOpen);
			}
		}

		private CancellationTokenSource _ShutterChangeCancel = new CancellationTokenSource();
		private CancellationTokenSource ShutterChangeCancel { get => _ShutterChangeCancel; set { if (object.Equals(_ShutterChangeCancel, value)) return; _ShutterChangeCancel = value; OnPropertyChanged(); } }

		private object OpenCloseShutterLock { get; } = new object();

		private async void OpenCloseOutput(bool makeOpen)
		{
			// Cancelling the running sequence makes the most recent command win.
			ShutterChangeCancel?.Cancel();
			var cancel = new CancellationTokenSource();
			ShutterChangeCancel = cancel;
			try
			{
				await this._OpenCloseOutput(makeOpen, cancel.Token);
			}
			catch (TaskCanceledException)
			{
				// its ok - multiple of these happening simulatneoulsy is just bad luck
			}
			catch (OperationCanceledException)
			{
				// its ok - multiple of these happening simulatneoulsy is just bad luck
			}
			catch (Exception e)
			{
				// This method is async void: an exception left here would end the program.
				Log.Warning(e, "Opening or closing the main shutter with the laser output failed.");
			}
			finally
			{
				// A sequence cancelled by a newer one leaves the newer one's waiting flag alone.
				if (ShutterChangeCancel == cancel)
					_IsWaitingForLaserToOpen = false;
			}
		}

		private bool _isWaitingForLaserToOpen = false;
		private bool _IsWaitingForLaserToOpen
		{
			get => _isWaitingForLaserToOpen;
			set
			{
				if (_isWaitingForLaserToOpen == value)
				{
					return;
				}

				_isWaitingForLaserToOpen = value;
				OnPropertyChanged(nameof(IsShutterOpen));
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// The laser path is taken when laser control is used or synced, the laser is connected,
		/// and the output is enabled, sync is on, or a sequence is already waiting. Example:
		/// UseLaserOutputControl true, sync off, output disabled and nothing waiting switches the
		/// shutters directly.
		/// </summary>
		private async Task _OpenCloseOutput(bool makeOpen, CancellationToken cancel)
		{
			if (makeOpen && Injected.AreAnyMotorsHoming())
			{
				return; // cannot open while homing - close only
			}
			if (_AllShutters.Single(d => d.Index == 0).IsClosedUntilNotice && makeOpen) // cant open shutter until notice has been removed.
			{
				return;
			}

			if ((UseLaserOutputControl || SyncLaserOutputControl) && Injected.LaserControl.IsConnected)
			{
				if (Injected.LaserControl.IsOutputEnabled || SyncLaserOutputControl || _IsWaitingForLaserToOpen)
				{
					_IsWaitingForLaserToOpen = true;
					if (SyncLaserOutputControl)
					{
						await OpenCloseShutterSyncedWithLaser(makeOpen, cancel);
					}
					else
					{
						await OpenCloseShutterWithoutFlagInBeam(makeOpen, cancel);
					}
					_IsWaitingForLaserToOpen = false;
				}
				else
				{
					_IsWaitingForLaserToOpen = false;
					OpenCloseMainAndLinkedShutters(makeOpen);
				}
			}
			else
			{
				_IsWaitingForLaserToOpen = false;
				OpenCloseMainAndLinkedShutters(makeOpen);
			}
		}

		/// <summary>
		/// Applies the same state to the main shutter and every shutter that configuration links to
		/// it; their records change when the hardware reports back.
		/// </summary>
		private void OpenCloseMainAndLinkedShutters(bool makeOpen)
		{
			this.Service.OpenCloseShutter(makeOpen);

			// Open linked shutters
			this.Configuration.Shutters.Where(sh => sh.LinkWithMainShutter).ToList().ForEach(sh =>
			{
				this.Service.OpenCloseShutter(sh.Index, makeOpen);
			});
		}

		/// <summary>
		/// About 1.3 s is allowed to disable the output and 4.5 s to reach the final state.
		/// </summary>
		private TimeSpan WaitForCorrectLaserOutputStateTimeout => TimeSpan.FromSeconds(1.3);
		private TimeSpan LongWaitForCorrectLaserOutputStateTimeout => TimeSpan.FromSeconds(4.5);

		/// <summary>
		/// Disables the laser output first and then moves the shutters. On an open it waits 300 ms,
		/// then drives the output to match the shutter: enabled after opening, disabled after
		/// closing. The sequence carries on whether or not each wait reaches its state.
		/// </summary>
		private async Task OpenCloseShutterSyncedWithLaser(bool makeOpen, CancellationToken cancel)
		{
			cancel.ThrowIfCancellationRequested();
			await WaitForLaserOutputState(outputStateToWaitFor: false, WaitForCorrectLaserOutputStateTimeout, trySet: true, cancel);
			cancel.ThrowIfCancellationRequested();
			OpenCloseMainAndLinkedShutters(makeOpen);

			if (makeOpen)
			{
				await Task.Delay(300, cancel);
			}

			cancel.ThrowIfCancellationRequested();
			await WaitForLaserOutputState(outputStateToWaitFor: makeOpen, LongWaitForCorrectLaserOutputStateTimeout, trySet: true, cancel);
		}

		/// <summary>
		/// The output is disabled only for the shutter movement and always re-enabled afterwards,
		/// closing included.
		/// </summary>
		private async Task OpenCloseShutterWithoutFlagInBeam(bool makeOpen, CancellationToken cancel)
		{
			cancel.ThrowIfCancellationRequested();
			await WaitForLaserOutputState(outputStateToWaitFor: false, WaitForCorrectLaserOutputStateTimeout, trySet: true, cancel);
			cancel.ThrowIfCancellationRequested();
			OpenCloseMainAndLinkedShutters(makeOpen);

			await Task.Delay(300, cancel);

			cancel.ThrowIfCancellationRequested();
			await WaitForLaserOutputState(outputStateToWaitFor: true, LongWaitForCorrectLaserOutputStateTimeout, trySet: true, cancel);
		}

		/// <summary>
		/// Each round re-sends the enable or disable when trySet is true, waits 150 ms, polls the
		/// status and compares. A 1.3 s timeout allows about eight rounds. It returns false on
		/// disconnect, timeout, or cancellation seen at the loop check, and throws if cancellation
		/// hits a delay.
		/// </summary>
		private async Task<bool> WaitForLaserOutputState(bool outputStateToWaitFor, TimeSpan timeout, bool trySet, CancellationToken cancel)
		{
			var start = DateTime.UtcNow;
			while (DateTime.UtcNow - start < timeout && !cancel.IsCancellationRequested)
			{
				if (!LaserOutputContol.IsConnected)
				{
					return false;
				}

				if (trySet)
				{
					if (outputStateToWaitFor)
					{
						LaserOutputContol.EnableOutput();
					}
					else
					{
						LaserOutputContol.DisableOutput();
					}
				}

				await Task.Delay(150, cancel);
				await LaserOutputContol.ForcePoolStatus();
				if (LaserOutputContol.IsOutputEnabled == outputStateToWaitFor)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Goes through the public overload, so every desired state becomes closed; the main
		/// shutter closes asynchronously.
		/// </summary>
		public void CloseAllShutters()
		{
			foreach (var shutter in AllShuters)
			{
				OpenCloseSpecificShutter(new IndexedShutterState { Index = shutter.Index, IsShutterOpen = false });
			}
		}


		/// <summary>
		/// Blocks the calling thread, polling every 50 ms up to the timeout. The V0 board is asked
		/// whether all shutters are closed, mixed hardware is given a fixed 3 s, and any other
		/// service returns at once.
		/// </summary>
		private void WaitTillAllShuttersClosed(TimeSpan timeout)
		{
			var start = DateTime.UtcNow;
			while (DateTime.UtcNow - start < timeout)
			{

				if (this.Injected.ShutterHardware is Hardware.EthMotorBoardV0.EthV0ShutterInterlockService v0svc)
				{
					if (v0svc.AreAllShuttersStrictlyClosed())
					{
						break;
					}
				}
				else if (this.Injected.ShutterHardware is Hardware.MixedHardwareShuttersService mixed)
				{
					if (DateTime.UtcNow - start > TimeSpan.FromSeconds(3)) // mixed hardware shutter controller does not have ability to know whether all shutters are closed or not.
					{
						break;
					}
				}
				else
				{
					break;
				}

				System.Threading.Thread.Sleep(50);
			}
		}
		#endregion closing shutters

		#region disposing


		#region IDisposable Support
		private bool disposedValue = false;

		/// <summary>
		/// The subscriptions stay active while the shutters close and the wait runs, and are
		/// disposed only after it ends; disposedValue makes repeated calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					CloseAllShutters();
					WaitTillAllShuttersClosed(TimeSpan.FromSeconds(5));

					foreach (var a in StuffToDispose)
					{
						a.Dispose();
					}

					StuffToDispose.Clear();
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			// Neměňte tento kód. Vyčištění dat zadejte do metody Dispose(bool disposing) výše.
			Dispose(true);
		}
		#endregion
		#endregion disposing
	}
}
