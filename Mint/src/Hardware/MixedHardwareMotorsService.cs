/*
 * Groups the configured motors by hardware type and builds one motor service per type, each with a
 * filtered copy of the configuration and starting positions. It records which service owns each
 * motor index, so per-motor calls are forwarded through that map, while Connect and
 * StopAllMotorsExceptFailure go through the service list in order. Each child service's change
 * streams are relayed into the base class's subjects, so subscribers see one merged stream. The
 * shutter interlock is built only after the services exist, because it is taken from the Eth or
 * Topas3 service. CAN adapters and providers opened here are tracked and disposed after the
 * services.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CanProviders;
using CanProviders.Komodo;
using EvmeVia.Abstractions;
using Mint.Configuration;
using Mint.Hardware.Demo;
using Mint.Hardware.EthMotorBoardV0;
using Mint.Hardware.HarpiaV0;
using Mint.Hardware.PI;
using Mint.Hardware.PiezoV0;
using Mint.Hardware.Topas3;
using MoreLinq;

namespace Mint.Hardware;

internal class MixedHardwareMotorsService : MotorBoardMotorsServiceBase, IDisposable
{
    /// <summary>
    /// Set at the end of Dispose so that a second Dispose call returns early and does not dispose
    /// the services twice.
    /// </summary>
    private bool alreadyDisposed;
    /// <summary>
    /// One entry per distinct hardware type, in order of first appearance in the configuration,
    /// except that the piezo service is moved to the end.
    /// </summary>
    public List<IMotorHardwareService> Services { get; } = new();
    /// <summary>
    /// Maps a motor index to the service built for its hardware type; Add throws during
    /// construction if the configuration repeats a motor index.
    /// </summary>
    private Dictionary<int, IMotorHardwareService> MotorToServiceDict { get; } = new();
    /// <summary>
    /// Holds the CAN adapters and providers created by this class rather than by the child
    /// services, so Dispose can release them after the services.
    /// </summary>
    private List<IDisposable> StuffToDispose { get; } = new();
    public IShutterInterlockHardwareService ShutterInterlock { get; }
    public IShutterControlButton ShutterButton { get; }

    public MixedHardwareMotorsService(HardwareConfiguration hardwareConfiguration,
        Dictionary<int, int> motorPositions,string deviceSNForMotorBoardAddressResolution) : base(hardwareConfiguration, motorPositions)
    {
        // DistinctBy keeps the first occurrence, so motor types [Eth_V0, Demo, Eth_V0] give the
        // groups Eth_V0 and then Demo.
        foreach (var item in hardwareConfiguration.Motors.DistinctBy(d => d.HardwareType).Select(d => d.HardwareType)
                     .ToList())
        {
            var motors = hardwareConfiguration.Motors.Where(d => d.HardwareType == item).ToList();

            // Positions whose keys are not motors of this group are dropped, as are positions for
            // indices missing from the configuration.
            var motorPos = motorPositions.Where(d => motors.Select(x => x.Index).Contains(d.Key));

            // Copied into a fresh dictionary so each child service gets its own positions
            // dictionary.
            var newPos = new Dictionary<int, int>();
            foreach (var keyValuePair in motorPos)
            {
                newPos.Add(keyValuePair.Key, keyValuePair.Value);
            }

            // Only boards referenced by at least one motor of this type are included; a board
            // carrying motors of two types appears in both sub-configurations.
            var motorBoards = hardwareConfiguration.MotorBoards
                .Where(d => motors.Select(x => x.MotorBoardIndex).Contains(d.Index)).ToList();

            // Only HardwareType and ForceNoDUSB are set on the sub-configuration; other top-level
            // settings keep their defaults.
            var newConfig = new HardwareConfiguration()
            {
                HardwareType = item,
                ForceNoDUSB = hardwareConfiguration.ForceNoDUSB
            };
            newConfig.Motors.AddRange(motors);
            newConfig.MotorBoards.AddRange(motorBoards);
            IMotorHardwareService? newService = null;

            CanProviders.Komodo.KomodoUsb2Can canProvider;
            
            switch (item)
            {
                // A group of Invalid-typed motors aborts construction of the whole service.
                case MotorsHardwareType.Invalid:
                    throw new InvalidEnumArgumentException($"{nameof(HardwareConfiguration.HardwareType)} enum string is invalid.");
                case MotorsHardwareType.Demo:
                    newService = new DemoMotorBoardService(newConfig,newPos);
                    break;
                case MotorsHardwareType.Topas3_V0:
                    newService = new Topas3BoardV1MotorService(newConfig,newPos);
                    break;
                case MotorsHardwareType.PI_V0:
                    newService = new PIBoardV0MotorsService(newConfig,newPos);
                    break;
                case MotorsHardwareType.Eth_V0:
                    newService = new EthMotorBoardServiceV0(newConfig,newPos,deviceSNForMotorBoardAddressResolution, 50);
                    break;
                case MotorsHardwareType.Piezo_V0:
                    // The piezo service gets a factory callback instead of a provider. For B or C
                    // addresses the callback searches Services for an Eth service when it is
                    // invoked, so an Eth group must already be in Services by then.
                    newService = new PiezoMotorBoardServiceV0(newConfig, newPos, CreateCanProviderForPiezo, 50);
                    break;
                case MotorsHardwareType.Harpia_V0:
                    // The Komodo adapter is connected before the board is built and is owned by
                    // this class, not by HarpiaV0MotorBoard.
                    canProvider = new CanProviders.Komodo.KomodoUsb2Can();
                    canProvider.Connect(0);
                    StuffToDispose.Add(canProvider);
                    newService = new HarpiaV0MotorBoard(newConfig, newPos, canProvider);
                    break;
                default:
                    throw new NotImplementedException(item.ToString() + " is not implemented!");
            }

            Services.Add(newService);
            // Relays every child event unchanged into the matching base subject, so the merged
            // streams carry events from all hardware types.
            newService.ActualPositionChanged.Subscribe(d => ActualPositionChangedSub.OnNext(d));
            newService.DeviceIsConnectedChanged.Subscribe(d => DeviceIsConnectedChangedSub.OnNext(d));
            newService.MotorAvailableChanged.Subscribe(d => MotorAvailableChangedSub.OnNext(d));
            newService.MotorIsHomingChanged.Subscribe(d => MotorIsHomingChangedSub.OnNext(d));
            newService.EndSwitchStatusChanged.Subscribe(d => EndSwitchStatusChangedSub.OnNext(d));
            newService.TargetPositionChanged.Subscribe(d => TargetPositionChangedSub.OnNext(d));
            newService.HardwareErrorOccured.Subscribe(d => HardwareErrorOccuredSub.OnNext(d));

            // Every motor of this type is routed to the service just built.
            foreach (var motor in motors)
            {
                MotorToServiceDict.Add(motor.Index, newService);
            }
        }

        // Built after the loop because the shutter services are taken from the Eth and Topas3
        // entries of Services.
        ShutterInterlock = CreateShutterService(hardwareConfiguration);
        ShutterButton = new DummyShutterControlButton();


        //piezo service goes last so that all others come first
        var piezoService = this.Services.FirstOrDefault(d => d is PiezoMotorBoardServiceV0);
        if (piezoService != null)
        {
            // Remove then Add keeps the relative order of the other services. At most one piezo
            // service exists, because there is one service per type.
            this.Services.Remove(piezoService);
            this.Services.Add(piezoService);
        }
    }

    /// <summary>
    /// Leaves Services empty and ShutterInterlock and ShutterButton null.
    /// </summary>
    public MixedHardwareMotorsService() : base(null, null)
    {
    }

    /// <summary>
    /// Each board is labelled with the type of its first motor, or Demo if it has none; only Eth_V0
    /// and Topas3_V0 boards are kept, sorted by board index. With boards 0 Topas3_V0, 1 Eth_V0, 2
    /// Eth_V0, both types are present, Topas3_V0 is primary and one primary shutter is counted.
    /// </summary>
    private IShutterInterlockHardwareService CreateShutterService(HardwareConfiguration hardwareConfiguration)
    {
        var primaryShutterService = MotorsHardwareType.Demo;
        bool hasMultipleShutters = false;
        var boardsSupportingShutters = hardwareConfiguration.MotorBoards
            .Select(d => (
                hardwareConfiguration.Motors.FirstOrDefault(motor => motor.MotorBoardIndex == d.Index)?
                    .HardwareType ?? MotorsHardwareType.Demo, d.Index))
            .Where(d => d.Item1 == MotorsHardwareType.Eth_V0 || d.Item1 == MotorsHardwareType.Topas3_V0)
            .ToList()
            .OrderBy(d => d.Index)
            .ToList();

        if (boardsSupportingShutters.Any())
        {
            // True only when both Eth_V0 and Topas3_V0 boards are present, since those are the
            // only two types kept.
            hasMultipleShutters = boardsSupportingShutters.DistinctBy(d => d.Item1).Count() > 1;
            primaryShutterService = boardsSupportingShutters.First().Item1;
        }

        if (hasMultipleShutters)
        {
            var ethV0 = CreateEthService();
            var topas3V1 = CreateTopas3Service();

            var primary = primaryShutterService == MotorsHardwareType.Topas3_V0 ? topas3V1 : ethV0;
            var secondary = primaryShutterService == MotorsHardwareType.Topas3_V0 ? ethV0 : topas3V1;

            // TakeWhile counts only the leading run of primary boards. For boards 0 Eth_V0, 1
            // Topas3_V0, 2 Eth_V0, the count is 1, not 2.
            int numberOfPrimaryShutters = boardsSupportingShutters.TakeWhile(d => d.Item1 == primaryShutterService).Count();
            return new MixedHardwareShuttersService(
                primary, secondary, numberOfPrimaryShutters);
        }

        switch (primaryShutterService)
        {
            // With no Eth or Topas3 boards, the primary stays Demo and a demo shutter is returned.
            case MotorsHardwareType.Demo:
                return new DemoShutterHardware();
            case MotorsHardwareType.Topas3_V0:
                return CreateTopas3Service();
            case MotorsHardwareType.Eth_V0:
                return CreateEthService();
            default:
                throw new NotImplementedException();
        }
    }

    private IShutterInterlockHardwareService CreateTopas3Service()
    {
        // Single throws if no Topas3 service exists. This method is reached only when a Topas3_V0
        // board was found, which means a Topas3 group was built.
        var topas3V1 =
            (Topas3BoardV1MotorService)this.Services.Single(d => d is Topas3BoardV1MotorService);
        var topas3V1ShutterService = new Topas3BoardV1ShutterInterlockService(topas3V1.GetBoard);
        return topas3V1ShutterService;
    }

    private IShutterInterlockHardwareService CreateEthService()
    {
        var ethV0 = (EthMotorBoardServiceV0)this.Services.First(d => d is EthMotorBoardServiceV0);
        // GetBoards is passed as a method group, so the shutter service fetches the board list
        // when it calls the delegate.
        var ethV0Shutter = new EthV0ShutterInterlockService(ethV0.GetBoards);
        return ethV0Shutter;
    }

    private ICyvotraCanProvider CreateCanProviderForPiezo(string boardAddress)
    {
        // Each K-prefixed address opens its own Komodo adapter and wraps it. Both objects are
        // tracked so Dispose releases them.
        if (boardAddress.StartsWith("K"))
        {
            var c = new KomodoUsb2Can();
            c.Connect(0);
            var p = new UniversalCanProvider(c);
            
            StuffToDispose.Add(c);
            StuffToDispose.Add(p);
            return p;
        }

        if (boardAddress.StartsWith("B") || boardAddress.StartsWith("C"))
        {
            // The text after the prefix is the board index, so "B3" selects GetBoards()[3].
            // Non-numeric text throws FormatException, and an index past the list throws.
            var i = int.Parse(boardAddress.Substring(1), CultureInfo.InvariantCulture);

            EthMotorBoardServiceV0? ethService =
                this.Services.FirstOrDefault(d => d is EthMotorBoardServiceV0) as EthMotorBoardServiceV0;

            if (ethService == null)
            {
                throw new ArgumentException(
                    $"Piezo address {boardAddress} points to Eth motor board, but no such service found");
            }

            var canProvider = new CyvotraCanProviderViaEthMotorBoard(ethService.GetBoards()[i]);
            var c = new UniversalCanProvider((canProvider));
            StuffToDispose.Add((canProvider));
            StuffToDispose.Add(c);
            return c;
        }

        // Any other address prefix is rejected, with the address as the message.
        throw new ArgumentException(boardAddress);
    }

    /// <summary>
    /// Stops at the first service that fails. Later services are left unconnected, and earlier ones
    /// stay connected.
    /// </summary>
    public override bool Connect()
    {
        foreach (var service in Services)
        {
            if (!service.Connect())
                return false;
        }

        return true;
    }

    public override int ConvertAccelerationToBoardUnits(int motorIndex, double acceleration, dynamic? additional)
    {
        // Like every per-motor method below, this throws KeyNotFoundException for a motor index
        // that was not in the configuration.
        return MotorToServiceDict[motorIndex].ConvertAccelerationToBoardUnits(motorIndex, acceleration, additional);
    }

    public override double ConvertAccelerationToPhysicalUnits(int motorIndex, int acceleration, dynamic? additional)
    {
        return MotorToServiceDict[motorIndex].ConvertAccelerationToPhysicalUnits(motorIndex, acceleration, additional);
    }

    public override int ConvertSpeedToBoardUnits(int motorIndex, double speed, dynamic? additional)
    {
        return MotorToServiceDict[motorIndex].ConvertSpeedToBoardUnits(motorIndex, speed, additional);
    }

    public override double ConvertSpeedToPhysicalUnits(int motorIndex, int speed, dynamic? additional)
    {
        return MotorToServiceDict[motorIndex].ConvertSpeedToPhysicalUnits(motorIndex, speed, additional);
    }

    public override int GetMotorAcceleration(int motorIndex)
    {
        return MotorToServiceDict[motorIndex].GetMotorAcceleration(motorIndex); 
    }

    public override int GetMotorActualPosition(int motorIndex)
    {
        return MotorToServiceDict[motorIndex].GetMotorActualPosition(motorIndex);
    }

    public override int GetMotorCurrent(int motorIndex)
    {
        return MotorToServiceDict[motorIndex].GetMotorCurrent(motorIndex);
    }

    public override bool GetMotorIsHoming(int motorIndex)
    {
        return MotorToServiceDict[motorIndex].GetMotorIsHoming(motorIndex);
    }

    public override bool GetMotorIsLeftSwitchPressed(int motorIndex)
    {
        return MotorToServiceDict[motorIndex].GetMotorIsLeftSwitchPressed(motorIndex);
    }

    public override bool GetMotorIsRightSwitchPressed(int motorIndex)
    {
        return MotorToServiceDict[motorIndex].GetMotorIsRightSwitchPressed(motorIndex);
    }

    public override int GetMotorMaximalVelocity(int motorIndex)
    {
        return MotorToServiceDict[motorIndex].GetMotorMaximalVelocity(motorIndex);
    }

    public override int GetMotorMinimalVelocity(int motorIndex)
    {
        return MotorToServiceDict[motorIndex].GetMotorMinimalVelocity(motorIndex);
    }

    public override int GetMotorStepDivision(int motorIndex)
    {
        return MotorToServiceDict[motorIndex].GetMotorStepDivision(motorIndex);
    }

    public override int GetMotorTargetPosition(int motorIndex)
    {
        return MotorToServiceDict[motorIndex].GetMotorTargetPosition(motorIndex);
    }

    public override void SetMotorAcceleration(int motorIndex, int value)
    {
         MotorToServiceDict[motorIndex].SetMotorAcceleration(motorIndex, value); ;
    }

    public override void SetMotorCurrent(int motorIndex, int value)
    {
         MotorToServiceDict[motorIndex].SetMotorCurrent(motorIndex, value); ;
    }

    public override void SetMotorMaximalPosition(int motorIndex, int value)
    {
         MotorToServiceDict[motorIndex].SetMotorMaximalPosition(motorIndex, value); ;
    }

    public override void SetMotorMaximalVelocity(int motorIndex, int value)
    {
         MotorToServiceDict[motorIndex].SetMotorMaximalVelocity(motorIndex, value); ;
    }

    public override void SetMotorMinimalVelocity(int motorIndex, int value)
    {
         MotorToServiceDict[motorIndex].SetMotorMinimalVelocity(motorIndex, value); ;
    }

    public override void SetMotorTargetPosition(int motorIndex, int position)
    {
         MotorToServiceDict[motorIndex].SetMotorTargetPosition(motorIndex, position); ;
    }
    public override void SetMotorReverseDirection(int motorIndex, bool reverse)
    {
         MotorToServiceDict[motorIndex].SetMotorReverseDirection(motorIndex, reverse); ;
    }
    public override void StartHomingProcedure(int motorIndex, int ZeroOffsetMicroSteps, int MaxPositionInSteps, int maxMsForFullRangeTravel)
    {
        MotorToServiceDict[motorIndex].StartHomingProcedure(motorIndex, ZeroOffsetMicroSteps, MaxPositionInSteps,maxMsForFullRangeTravel); ;
    }

    /// <summary>
    /// Runs on every service, piezo last. An exception from one service skips the services after
    /// it.
    /// </summary>
    public override void StopAllMotorsExceptFailure()
    {

        foreach (var service in Services)
        {
            service.StopAllMotorsExceptFailure();
        }
    }

    public override void StopMotor(int motorIndex)
    {
         MotorToServiceDict[motorIndex].StopMotor(motorIndex); ;
    }

    public override void StopMotorHoming(int motorIndex)
    {
         MotorToServiceDict[motorIndex].StopMotorHoming(motorIndex); ;
    }

    /// <summary>
    /// Services are disposed before the CAN objects in StuffToDispose, so the providers are still
    /// open while the services shut down.
    /// </summary>
    protected override void Dispose(bool disposeManagedResourcesAlso)
    {
        if (alreadyDisposed)
            return;

        if (disposeManagedResourcesAlso)
        {
            for (int i = 0; i < Services.Count; i++)
            {
                Services[i].Dispose();
            }

            // Clearing after disposal leaves nothing to dispose again if this path were reached
            // once more.
            StuffToDispose.ForEach(d => d?.Dispose());
            StuffToDispose.Clear();
        }

        // Set whether or not managed resources were released, and the base class is still called
        // each first time.
        alreadyDisposed = true;
        base.Dispose(disposeManagedResourcesAlso);
    }
}
