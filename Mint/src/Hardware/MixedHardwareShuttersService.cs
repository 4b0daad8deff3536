/*
 * Presents two shutter/interlock services as one. Global shutter indices below
 * SecondaryServiceBoardOffset × 10 go to the primary service; the rest are rebased to zero and go
 * to the secondary. The constructor subscribes to both services' streams and republishes their
 * events through the base class subjects, shifting secondary shutter indices into the global
 * range. Connect and Dispose fan out to both services.
 */
using Mint.Abstractions;
using Mint.Hardware.EthMotorBoardV0;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;

namespace Mint.Hardware
{
	public class MixedHardwareShuttersService : ShutterInterlockHardwareHelperBase
	{
		private IShutterInterlockHardwareService Primary { get; }
		private IShutterInterlockHardwareService Secondary { get; }

		public bool IsPrimaryServiceEth => Primary is EthV0ShutterInterlockService;

		private int SecondaryServiceBoardOffset { get; set; } = 1;
		/// <summary>
		/// Both services are required. secondaryServiceBoardOffset is the number of 10-shutter
		/// boards that come before the secondary's first shutter.
		/// </summary>
		public MixedHardwareShuttersService(IShutterInterlockHardwareService primary, IShutterInterlockHardwareService secondary, int secondaryServiceBoardOffset)
		{
			if (primary == null || secondary == null)
			{
				throw new ArgumentNullException();
			}
			SecondaryServiceBoardOffset = secondaryServiceBoardOffset;
			Primary = primary;
			Secondary = secondary;
			// Every subscription is added to StuffToDispose so that Dispose can detach it.
			StuffToDispose.Add(Primary.InterlockStateChanged.Subscribe(PrimaryInterlockChanged));
			StuffToDispose.Add(Secondary.InterlockStateChanged.Subscribe(SecondaryInterlockChanged));
			StuffToDispose.Add(Primary.ShutterStateChanged.Subscribe(PrimaryShutterChanged));
			StuffToDispose.Add(Primary.ShutterStateChanged.Subscribe(SecondaryShutterChanged));

			StuffToDispose.Add(Primary.ShuttersStateChanged.Subscribe(d => HandleShuttersStateChanged(true, d)));
			StuffToDispose.Add(Secondary.ShuttersStateChanged.Subscribe(d => HandleShuttersStateChanged(false, d)));

			StuffToDispose.Add(Primary.HardwareErrorOccured.Subscribe(d => HandleHardwareError(true, d)));
			StuffToDispose.Add(Secondary.HardwareErrorOccured.Subscribe(d => HandleHardwareError(false, d)));

		}

		public override void OpenCloseShutter(int shutterIndex, bool open)
		{
			var serviceAndShutter = MapGlobalShutterIndexToHardwareSpecific(shutterIndex);
			// Item1 true selects Primary, and Item2 is the shutter index local to that service;
			// the two methods below route the same way.
			var serviceToUse = serviceAndShutter.Item1 ? Primary : Secondary;
			serviceToUse.OpenCloseShutter(serviceAndShutter.Item2, open);
		}

		public override void SetHoldingPower(int shutterIndex, int holdingPowerPercent)
		{
			var serviceAndShutter = MapGlobalShutterIndexToHardwareSpecific(shutterIndex);
			var serviceToUse = serviceAndShutter.Item1 ? Primary : Secondary;
			serviceToUse.SetHoldingPower(serviceAndShutter.Item2, holdingPowerPercent);
		}
		
		public override void SetHasPositionSensor(int shutterIndex, bool hasPositionSensor)
		{
			var serviceAndShutter = MapGlobalShutterIndexToHardwareSpecific(shutterIndex);
			var serviceToUse = serviceAndShutter.Item1 ? Primary : Secondary;
			serviceToUse.SetHasPositionSensor(serviceAndShutter.Item2, hasPositionSensor);
		}

		/// <summary>
		/// With offset 1 the split is at 10: global 7 maps to (true, 7) and global 13 to (false,
		/// 3). With offset 2, global 25 maps to (false, 5). Indices below the split, including
		/// negative ones, stay on the primary unchanged.
		/// </summary>
		private Tuple<bool, int> MapGlobalShutterIndexToHardwareSpecific(int globalIndex)
		{
			if (globalIndex < (SecondaryServiceBoardOffset * NumberOfShuttersPerBoard))
			{
				return Tuple.Create(true, globalIndex);
			}
			return Tuple.Create(false, globalIndex - (SecondaryServiceBoardOffset * NumberOfShuttersPerBoard));
		}

		/// <summary>
		/// Static and fixed at 10; both the index mapping and the state shift below use it.
		/// </summary>
		public static int NumberOfShuttersPerBoard => 10;

		private void HandleShuttersStateChanged(bool isPrimary, List<IndexedShutterState> data)
		{
			// Primary indices are already global. Secondary entries are shifted in place by the
			// same amount the mapping subtracts, so with offset 1 secondary 3 becomes 13.
			if (!isPrimary)
			{
				var offset = SecondaryServiceBoardOffset * NumberOfShuttersPerBoard;
				foreach (var d in data)
				{
					d.Index += offset;
				}
			}
			ShuttersStateChangedSub.OnNext(data);
		}

		private void HandleHardwareError(bool isPrimary, HardwareErrorOccuredArgs d)
		{
			HardwareErrorOccuredSub.OnNext(d);
		}

		private void PrimaryInterlockChanged(bool obj)
		{
			InterlockStateChangeSub.OnNext(obj);
		}

		private void PrimaryShutterChanged(bool obj)
		{
			ShutterStateChangedSub.OnNext(obj);
		}

		private void SecondaryInterlockChanged(bool obj)
		{
		}

		private void SecondaryShutterChanged(bool obj)
		{
		}

		public override void Connect()
		{
			Primary.Connect();
			Secondary.Connect();
		}

		protected override void Dispose(bool disposeManagedResourcesAlso)
		{
			// This uses the base class flag, which base.Dispose sets at the end, so a second call
			// returns here.
			if (disposedValue)
			{
				return;
			}
			// The child services are disposed first, then the subscriptions; the list is emptied
			// so the base class finds nothing left to release.
			Primary.Dispose();
			Secondary.Dispose();
			StuffToDispose.ForEach(d => { if (d != null) { d.Dispose(); } });
			StuffToDispose.Clear();
			base.Dispose(disposeManagedResourcesAlso);
		}
	}
}
