using System;
using System.Collections.Generic;
using System.Linq;
using EvmeVia.Abstractions;

namespace EvmeVia.Hardware
{
    /// <summary>
    /// Stepper motor board on a CAN bus (Harpia), driven through 32-bit registers: board registers at index
    /// null, motor registers at the motor's socket index. Raw register values follow the dSPIN-type driver on
    /// the board (speeds and accelerations in driver units, KVAL 0..255).
    /// </summary>
    public class BetterMotorBoard
    {
        /// <summary>
        /// Register addresses of the board's CAN register map.
        /// </summary>
        protected enum Register
        {
            SerialNumber = 0x01,
            Status = 0x10,
            AbsolutePosition = 0x11,
            Speed = 0x12,
            Acceleration = 0x13,
            Deceleration = 0x14,
            MaximumSpeed = 0x15,
            MinimumSpeed = 0x16,
            StepMode = 0x17,
            KvalHold = 0x18,
            KvalRun = 0x19,
            KvalAcc = 0x1A,
            KvalDec = 0x1B,
            IntSpeed = 0x1C,
            StartSlope = 0x1D,
            FinalSlopeAcc = 0x1E,
            FinalSlopeDec = 0x1F,
            LimitSwitchStatus = 0x20,
            LimitSwitchEnable = 0x21,
            LimitSwitchSwap = 0x22,
            GoTo = 0x30,
            GoToReverse = 0x31,
            SoftStop = 0x32
        }

        private const int LowSpeedOptimizationBit = 0x1000;

        private ICyvotraCan Can { get; }
        private ILogger Logger { get; }
        private int BaseId { get; set; }

        public bool Connected { get; private set; }
        public uint SerialNumber { get; private set; }

        public BetterMotorBoard(ICyvotraCan can)
        {
            Can = can;
        }

        public BetterMotorBoard(ICyvotraCan can, ILogger logger)
            : this(can)
        {
            Logger = logger;
        }

        protected BetterMotorBoard()
        {
        }

        /// <summary>
        /// Reads the serial number of the board at CAN base id <paramref name="baseId"/>; Connected tells
        /// whether it answered.
        /// </summary>
        public void Initialize(int baseId)
        {
            BaseId = baseId;
            var reply = Can.GetRegister(BaseId, (int)Register.SerialNumber);
            Connected = reply.Item1;
            if (Connected)
            {
                SerialNumber = BitConverter.ToUInt32(reply.Item2, 0);
            }
            Logger?.LogEvent("Motor board at CAN id " + baseId + (Connected ? " answered, serial " + SerialNumber : " did not answer"));
        }

        protected uint Get(Register register, int socket)
        {
            var reply = Can.GetRegister(BaseId, (int)register, socket);
            if (!reply.Item1)
            {
                throw new InvalidOperationException($"Reading register {register} of motor {socket} failed");
            }
            return BitConverter.ToUInt32(reply.Item2, 0);
        }

        protected void Set(Register register, int socket, uint value)
        {
            if (!Can.SetRegister(BaseId, (int)register, socket, value))
            {
                throw new InvalidOperationException($"Writing register {register} of motor {socket} failed");
            }
        }

        public List<MotorState> GetStepperStatus(int socket)
        {
            uint raw = Get(Register.Status, socket);
            return Enum.GetValues(typeof(MotorState)).Cast<MotorState>().Where(d => (raw & (1u << (int)d)) != 0).ToList();
        }

        public int GetCurrentPosition(int socket) => (int)Get(Register.AbsolutePosition, socket);

        /// <summary>
        /// Redefines the current position without moving.
        /// </summary>
        public void SetCurrentPosition(int socket, int position) => Set(Register.AbsolutePosition, socket, (uint)position);

        public uint GetCurrentSpeed(int socket) => Get(Register.Speed, socket);

        public uint GetAcceleration(int socket) => Get(Register.Acceleration, socket);

        public void SetAcceleration(int socket, int value) => Set(Register.Acceleration, socket, (uint)value);

        public void SetDeceleration(int socket, int value) => Set(Register.Deceleration, socket, (uint)value);

        public void SetMaximumSpeed(int socket, int value) => Set(Register.MaximumSpeed, socket, (uint)value);

        /// <summary>
        /// The register's bit 12 is the low-speed optimization flag, which the speed value may carry itself.
        /// </summary>
        public void SetMinimumSpeed(int socket, int value, bool lowSpeedOptimization)
        {
            Set(Register.MinimumSpeed, socket, (uint)(value | (lowSpeedOptimization ? LowSpeedOptimizationBit : 0)));
        }

        public uint GetMinimumSpeed(int socket, out bool lowSpeedOptimization)
        {
            uint raw = Get(Register.MinimumSpeed, socket);
            lowSpeedOptimization = (raw & LowSpeedOptimizationBit) != 0;
            return raw & (LowSpeedOptimizationBit - 1);
        }

        /// <summary>
        /// Microsteps per full step: 1, 2, 4, ... 128.
        /// </summary>
        public void SetStepMode(int socket, uint microsteps) => Set(Register.StepMode, socket, microsteps);

        public void SetVoltageCoefficients(int socket, uint kvalHold, uint kvalRun, uint kvalAcc, uint kvalDec)
        {
            Set(Register.KvalHold, socket, kvalHold);
            Set(Register.KvalRun, socket, kvalRun);
            Set(Register.KvalAcc, socket, kvalAcc);
            Set(Register.KvalDec, socket, kvalDec);
        }

        public void SetBemfCompensationParameters(int socket, uint intSpeed, uint startSlope, uint finalSlopeAcc, uint finalSlopeDec)
        {
            Set(Register.IntSpeed, socket, intSpeed);
            Set(Register.StartSlope, socket, startSlope);
            Set(Register.FinalSlopeAcc, socket, finalSlopeAcc);
            Set(Register.FinalSlopeDec, socket, finalSlopeDec);
        }

        /// <summary>
        /// Bit 1 is the left switch and bit 0 the right one, in board direction.
        /// </summary>
        public int GetLimitswitchStatus(int socket) => (int)Get(Register.LimitSwitchStatus, socket);

        /// <summary>
        /// Bit 0 enables the left switch and bit 1 the right one.
        /// </summary>
        public int GetLimitswitchEnable(int socket) => (int)Get(Register.LimitSwitchEnable, socket);

        public void SetLimitswitchEnable(int socket, int mask) => Set(Register.LimitSwitchEnable, socket, (uint)mask);

        public void SetLimitswitchSwapping(int socket, bool swap) => Set(Register.LimitSwitchSwap, socket, swap ? 1u : 0u);

        public void GoTo(int socket, int position) => Set(Register.GoTo, socket, (uint)position);

        /// <summary>
        /// Moves to <paramref name="position"/>, in the reverse direction when <paramref name="reverse"/> is set.
        /// </summary>
        public void GoTo(int socket, int position, bool reverse) => Set(reverse ? Register.GoToReverse : Register.GoTo, socket, (uint)position);

        public void SoftStop(int socket) => Set(Register.SoftStop, socket, 1);
    }
}
