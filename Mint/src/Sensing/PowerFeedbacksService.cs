/*
 * Hosts one power feedback controller per configured entry and exposes them as a service addressed
 * by each entry's configured index. The constructor builds the feedbacks from the injected
 * configuration and the shared power meter stream, and funnels their general messages into one
 * subject. If logging is enabled, a periodic looper takes a GetState snapshot and writes its
 * values as timestamped measurements. The setpoint, lock and enable operations first check the
 * index, then look the feedback up again and act on it. Dispose stops the looper and disposes the
 * feedbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.ServiceModel;
using System.ServiceModel.Web;
using Mint.Configuration;
using Mint.Services;
using Utils;


namespace Mint.Sensing
{
	/// <summary>
	/// A single instance serves every call, and calls are not marshalled onto a synchronization
	/// context.
	/// </summary>
	[ServiceBehavior( InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true )]
	public class PowerFeedbacksService : IDisposable, IPowerFeedbackInjection, IPowerFeedbacksService
	{
		bool disposedValue;
		List<PowerFeedback> Feedbacks { get; } = new List<PowerFeedback>();
		IPowerFeedbacksServiceInjection Injected { get; }
		IObservable<PowerMeterData> PowerObservable { get; }
		PowerFeedbacksLogsConfig LogsConfig { get; }
		UpdateStateHelper LogsLooper { get; }
		SyviMex.SylosLogHandler SylosLogger { get; }

		/// <summary>
		/// With this constructor no feedbacks exist, so GetState returns an empty list and every
		/// index check fails.
		/// </summary>
		public PowerFeedbacksService()
		{
		}

		public PowerFeedbacksService(IPowerFeedbacksServiceInjection injected, PowerFeedbacksLogsConfig logsConfig, string serialNumberOrAlias, IObservable<PowerMeterData> powerObservable)
		{
			Injected = injected;
			PowerObservable = powerObservable;
			LogsConfig = logsConfig;

			// Each feedback receives this service as its IPowerFeedbackInjection, which supplies
			// its configuration, motor and out-of-band multiplier.
			foreach ( var i in injected.Configuration.PowerFeedbacks.ToList() )
			{
				var feedback = new PowerFeedback(this, i.Index, powerObservable );

				// The subject below is a field initializer, so it already exists when the
				// constructor body subscribes to it.
				feedback.GeneralMessageOccured.Subscribe( d => GeneralMessageOccuredSub.OnNext( d ) );
				Feedbacks.Add( feedback );
			}

			// When logging is disabled, SylosLogger and LogsLooper stay null; Dispose tolerates
			// the null looper.
			if ( LogsConfig.IsEnabled.Value )
			{
				SylosLogger = new SyviMex.SylosLogHandler( LogsConfig.RootDirectory, serialNumberOrAlias );
				// The period comes from Log1DEveryMs; for example, 500 gives a logging pass every
				// half second.
				LogsLooper = new UpdateStateHelper( TimeSpan.FromMilliseconds( LogsConfig.Log1DEveryMs ), LogCallback ) { IgnoreExceptions = true };
			}
		}

		protected readonly Subject<GeneralPurposeMessage> GeneralMessageOccuredSub = new Subject<GeneralPurposeMessage>();

		public IObservable<GeneralPurposeMessage> GeneralMessageOccured => GeneralMessageOccuredSub.AsObservable();

		/// <summary>
		/// Every value in one pass shares a single timestamp and is named "&lt;feedback name&gt;
		/// &lt;field&gt;", for example "Power Feedback 2 PID_CurrentError".
		/// </summary>
		void LogCallback()
		{
			var state = GetState();
			var now = DateTime.Now;

			foreach ( var i in state.Feedbacks )
			{
				foreach ( var j in i.DebugInfo )
				{
					// Doubles pass through, bools become 1 or 0 and ints are widened; any other
					// value type is not logged.
					double? v = j.Value switch
					{
						double d => d,
						bool b => b ? 1 : 0,
						int d => d,
						_ => null,
					};

					if ( v.HasValue )
					{
						SylosLogger.LogMeasurementMaybeNewDataType( $"{i.Name} {j.Name}", now, v.Value );
					}
				}

				SylosLogger.LogMeasurementMaybeNewDataType( $"{i.Name} IsActive", now, i.IsActive ? 1 : 0 );
				SylosLogger.LogMeasurementMaybeNewDataType( $"{i.Name} Measured", now, i.Measured );
				SylosLogger.LogMeasurementMaybeNewDataType( $"{i.Name} Setpoint", now, i.Setpoint );
				SylosLogger.LogMeasurementMaybeNewDataType( $"{i.Name} Position", now, i.Position );
			}
		}

		double IPowerFeedbackInjection.MeasuredPowerOutOfBandMultiplier => Injected.MeasuredPowerOutOfBandMultiplier;

		/// <summary>
		/// Returns null when no configured entry has this index.
		/// </summary>
		PowerFeedbackConfiguration IPowerFeedbackInjection.Configuration( int index ) => Injected.Configuration.PowerFeedbacks.FirstOrDefault( d => d.Index == index );

		CommonMotorClientBase IPowerFeedbackInjection.MaybeGetMotor( int index ) => Injected.MaybeGetMotor( index );
		
		/// <summary>
		/// This only validates the index; callers fetch the item separately afterwards. For indexes
		/// 0 and 2, the 404 message ends "Available: 0, 2".
		/// </summary>
		void Throw404IfFeedbackNotFound( int index )
		{
			var item = Feedbacks.FirstOrDefault( d => d.Index == index );

			if ( item == null )
			{
				throw RestFault.Create( $"Invalid power feedback index. Available: {string.Join( ", ", Feedbacks.Select( d => d.Index ).ToArray() )}"
					, HttpStatusCode.NotFound );
			}
		}

		void IPowerFeedbacksService.Setpoint( int index, double value )
		{
			Throw404IfFeedbackNotFound( index );
			GetItem( index ).SetExplicitSetpoint( value );
		}

		/// <summary>
		/// Returns null for an unknown index, so callers run Throw404IfFeedbackNotFound first.
		/// </summary>
		PowerFeedback GetItem( int index ) => Feedbacks.FirstOrDefault( d => d.Index == index );

		public PowerFeedbacksData GetState()
		{
			var res = new PowerFeedbacksData();

			foreach ( var i in Feedbacks )
			{
				var u = GetFullPowerFeedbackState( i );

				res.Feedbacks.Add( u );
			}

			return res;
		}

		/// <summary>
		/// IsActive is true only when the runtime flag and the configured flag are both set.
		/// SinceMotorLastMoved is stored as seconds, a double, so LogCallback records it.
		/// </summary>
		private static PowerFeedbackData GetFullPowerFeedbackState( PowerFeedback item ) =>
			new PowerFeedbackData()
			{
				RequiredAccessLevel = item.Configuration.RequiredAccessLevel,
				Index = item.Index,
				PowerMeterIndex = item.Configuration.PowerMeterIndex,
				MotorIndex = item.Configuration.MotorIndex,
				IsActive = item.IsFeedbackEnabled && item.Configuration.IsEnabled,
				Name = $"Power Feedback {item.Index}",
				HasValidSetpoint = item.HasValidSetpoint,
				Setpoint = item.Setpoint,
				Measured = item.LastMeasuredPower,
				Position = item.Position,
				DebugInfo =
				{
					new NamedObject(nameof( item.IsAveragingBufferSane ),item.IsAveragingBufferSane ),
					new NamedObject(nameof( item.IsGoodEnough ),item.IsGoodEnough ),
					new NamedObject(nameof( item.IsOutputMatch ), item.IsOutputMatch ),
					new NamedObject(nameof( item.IsMotorReady ), item.IsMotorReady ),
					new NamedObject(nameof( item.IsPowerSane ), item.IsPowerSane ),
					new NamedObject(nameof( item.IsAveragingBufferSane), item.IsAveragingBufferSane ),
					new NamedObject(nameof( item.SinceMotorLastMoved), item.SinceMotorLastMoved.TotalSeconds ),
					new NamedObject(nameof( item.LastCorrection ),item.LastCorrection ),
					new NamedObject("PID_CurrentCorrection", item.PID.CurrentCorrection ),
					new NamedObject("PID_CurrentError", item.PID.CurrentError ),
					new NamedObject("PID_ProportionalCorrection", item.PID.ProportionalCorrection ),
					new NamedObject("PID_IntegralCorrection", item.PID.IntegralCorrection ),
					new NamedObject("PID_DerivativeCorrection", item.PID.DerivativeCorrection ),
					new NamedObject("PID_PGain", item.PID.Settings.PGain ),
}
			};

		void IPowerFeedbacksService.CurrentAsSetpoint( int index )
		{
			Throw404IfFeedbackNotFound( index );
			GetItem( index ).SetCurrentPowerAsSetpoint();
		}

		void IPowerFeedbacksService.LockToCurrent( int index )
		{
			Throw404IfFeedbackNotFound( index );
			GetItem( index ).LockToCurrent();
		}

		void IPowerFeedbacksService.IsFeedbackEnabled( int index, bool isEnabled )
		{
			Throw404IfFeedbackNotFound( index );
			GetItem( index ).IsFeedbackEnabled = isEnabled;
		}

		void IPowerFeedbacksService.StartMeasuringPIDParams( int index ) => throw new NotImplementedException();

		void IPowerFeedbacksService.StopMeasuringPIDParams( int index ) => throw new NotImplementedException();

		/// <summary>
		/// The disposedValue guard makes later calls do nothing. The disposing flag is not read, so
		/// the same cleanup runs from Dispose and from the finalizer.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if ( !disposedValue )
			{
				LogsLooper?.Dispose();
				Feedbacks.ForEach( d => d?.Dispose() );
				
				disposedValue = true;
			}
		}

		~PowerFeedbacksService()
		{
			// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
			Dispose( disposing: false );
		}

		public void Dispose()
		{
			// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
			Dispose( disposing: true );
			// After an explicit Dispose the finalizer is no longer needed, so it is suppressed.
			GC.SuppressFinalize( this );
		}
	}
}
