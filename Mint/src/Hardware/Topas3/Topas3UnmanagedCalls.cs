/*
 * Declares P/Invoke entry points into the native Topas API library and exposes each one through an
 * internal wrapper. Each wrapper holds a per-board lock while the native call runs, so calls for
 * one board index never overlap while different boards proceed independently. Every native
 * function returns a UInt32 status where 0 means success, as the ErrorMessages table and the
 * callers' checks treat it; other results come back through ref parameters. ErrorCodeToMessage
 * turns a status into a readable name. Code 100 is a local pseudo-code that
 * Topas3BoardV0ShutterInterlockService reports when a managed exception interrupts a native call.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using Serilog;

namespace Mint.Hardware.Topas3
{
    /// <summary>
    /// Unmanaged .NET calls to TopasAPI.dll dynamic library.
    /// </summary>
    static class Topas3UnmanagedCalls
    {
        /// <summary>
        /// All imports use the stdcall convention and the same fixed path to the library. The DLL
        /// is loaded on the first call into any of these functions, so a missing library surfaces
        /// as a DllNotFoundException at that call rather than at startup.
        /// </summary>
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_GetBoardStatus(byte index, ref byte board_status);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_SetPulseDiv(byte index, byte motor, byte pulse_div);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_SetRampDiv(byte index, byte motor, byte ramp_div);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_SetStepDiv(byte index, byte motor, byte step_div);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_SetMotorCurrent(byte index, byte motor, double current);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_SetLeftSwitchIgnoreFlag(byte index, byte motor, byte flag);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_SetMotorXLatched(byte index, byte motor);
        /// <summary>
        /// The Get functions write their result into the ref argument and return a status, so
        /// callers should check the status before using the value.
        /// </summary>
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_GetPulseDiv(byte index, byte motor, ref byte pulse_div);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_GetRampDiv(byte index, byte motor, ref byte ramp_div);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_GetStepDiv(byte index, byte motor, ref byte step_div);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_GetMotorCurrent(byte index, byte motor, ref double current);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_GetLeftSwitchIgnoreFlag(byte index, byte motor, ref byte flag);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_GetMotorLatchedPositionStatus(byte index, byte motor, ref byte latched);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_GetMotorLatchedPosition(byte index, byte motor, ref UInt32 position);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_OpenDevice(byte index, string conf_path);
        /// <summary>
        /// close is marshaled as a single byte (UnmanagedType.I1), so true arrives as 1 and false
        /// as 0; without the attribute, a .NET bool would be marshaled as a 4-byte Win32 BOOL. The
        /// flag means close, so a caller that wants to open the shutter passes false.
        /// </summary>
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_OpenShutter(byte index, [MarshalAs(UnmanagedType.I1)] bool close);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_GetMotorPosition(byte index, byte motor, ref UInt32 position);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_StartMotorMotion(byte index, byte motor, UInt32 new_position);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_UpdateMotorsPositions(byte index);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_StopMotor(byte index, byte motor);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_GetReferenceSwitchStatus(byte index, byte motor, ref byte left, ref byte right);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_CloseDevice(byte index);
        /// <summary>
        /// These two entry points carry the TopasUSB_ prefix, unlike the Topas_ functions around
        /// them. They pass v_min, v_max and a_max as 16-bit unsigned values.
        /// </summary>
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 TopasUSB_SetSpeedParams(byte index, byte motor, UInt16 v_min, UInt16 v_max, UInt16 a_max);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 TopasUSB_GetSpeedParams(byte index, byte motor, ref UInt16 v_min, ref UInt16 v_max, ref UInt16 a_max);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_SetMotorPosition(byte index, byte motor, UInt32 position);
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_SetMotorPositionsRange(byte index, byte motor, UInt32 min_position, UInt32 max_position);

        /// <summary>
        /// Fills two 64-bit words for one section of a board; exposed below under the name
        /// GetMotorSectionStateRaw.
        /// </summary>
        [DllImport(@"\lib\TopasAPI.dll", CallingConvention = CallingConvention.StdCall)]
        static extern UInt32 Topas_GetDriverGlobalDatagram(byte index, byte sectionIndex, ref UInt64 lowWord, ref UInt64 highWord);

        /// <summary>
        /// Looks the code up in ErrorMessages. For a missing code, for example 42, it logs a
        /// warning and returns the entry for 1, "TOPASAPI_ERROR_UNKNOWN", so the caller always gets
        /// a string.
        /// </summary>
        public static string ErrorCodeToMessage(UInt32 errorCode)
        {
            if (!ErrorMessages.TryGetValue(errorCode, out var message))
            {
                Log.Warning("Unknown error code for topas3 errror message: " + errorCode);
                return ErrorMessages[1];
            }
            return message;
        }

        /// <summary>
        /// Names of the native status codes 0 through 35, plus the local pseudo-code 100; any code
        /// not listed here falls back to the entry for 1 in ErrorCodeToMessage.
        /// </summary>
        static Dictionary<uint, string> ErrorMessages { get; } = new Dictionary<uint, string>() {
            { 0 , "OK" },
{   1 , "TOPASAPI_ERROR_UNKNOWN" },
{   2 , "TOPASAPI_ERROR_NO_DEVICES_FOUND" },
{   3 , "TOPASAPI_ERROR_INVALID_DEVICE_INSTANCE" },
{   4 , "TOPASAPI_ERROR_INVALID_DEVICE_INDEX" },
{   5 , "TOPASAPI_ERROR_BUFFER_TO_SMALL" },
{   6 , "TOPASAPI_ERROR_GET_SERIAL" },
{   7 , "TOPASAPI_ERROR_DEVICE_ALREADY_OPENED" },
{   8 , "TOPASAPI_ERROR_DEVICE_OPEN_FAILED" },
{   9 , "TOPASAPI_ERROR_USB_OPEN_FAILED" },
{   10 , "TOPASAPI_ERROR_USB_READ_ERROR" },
{   11 , "TOPASAPI_ERROR_MOTOR_CONFIGURATION_FAILED_TO_LOAD" },
{   12 , "TOPASAPI_ERROR_CONFIGURATION_AND_FLASH_MISMATCH" },
{   13 , "TOPASAPI_ERROR_TRANSMIT_OF_PARAMETERS_FAILED" },
{   14 , "TOPASAPI_ERROR_SERIAL_NUMBER_NOT_FOUND" },
{   15 , "TOPASAPI_ERROR_INVALID_CARD_TYPE" },
{   16 , "TOPASAPI_ERROR_DEVICE_NOT_OPENED" },
{   17 , "TOPASAPI_ERROR_USB_COMMAND_FAILED" },
{   18 , "TOPASAPI_ERROR_WL_CAN_NOT_BE_SET" },
{   19 , "TOPASAPI_ERROR_INVALID_MOTOR_NUMBER" },
{   20 , "TOPASAPI_ERROR_LPT_CARD_NOT_SUPPORTED" },
{   21 , "TOPASAPI_ERROR_INVALID_WL_CODE" },
{   22 , "TOPASAPI_ERROR_INVALID_UNIT_CODE" },
{   23 , "TOPASAPI_ERROR_CURVE_CONFIGURATION_FAILED_TO_LOAD" },
{   24 , "TOPASAPI_ERROR_CURVE_READ_ERROR" },
{   25 , "TOPASAPI_ERROR_CURVE_READ_ERROR" },
{   26 , "TOPASAPI_ERROR_WRONG_CURVE_TYPE" },
{   27 , "TOPASAPI_ERROR_INVALID_MOTOR_COUNT" },
{   28 , "TOPASAPI_ERROR_INVALID_MOTOR_COUNT" },
{   29 , "TOPASAPI_ERROR_OPA_TYPE_MISMATCH" },
{   30 , "TOPASAPI_ERROR_INVALID_WAVELENGTHS" },
{   31 , "TOPASAPI_ERROR_OPA_INVALID_GRATING_MOTOR" },
{   32 , "TOPASAPI_ERROR_CURVE_TYPE_MISMATCH" },
{   33 , "TOPASAPI_ERROR_CONF_FILE_NOT_FOUND" },
{   34 , "TOPASAPI_ERROR_WL_CAN_NOT_BE_SET_WITH_COMBINATION" },
{   35 , "TOPASAPI_ERROR_BOARD_STATUS_READ_FAIL" },

            // Pseudocodes NOT from Topas APIS
            { 100 , "TOPAS_API_UNMANAGED_EXCEPTION" },
        };

        /// <summary>
        /// Lies outside the native range and is listed in ErrorMessages, so ErrorCodeToMessage
        /// translates it without logging the unknown-code warning.
        /// </summary>
        public static UInt32 UnManagedExceptionPseudoCode { get => 100; }

        /// <summary>
        /// Each wrapper holds the lock object at UnManagedLock[index] for the whole native call,
        /// including the ref write-back. The list holds six locks, so indexes 0 to 5 are valid; an
        /// index of 6 or more throws ArgumentOutOfRangeException from the list indexer before the
        /// native library is reached.
        /// </summary>
        internal static UInt32 GetBoardStatus(byte index, ref byte board_status)
        {
            lock (UnManagedLock[index])
                return Topas_GetBoardStatus(index, ref board_status);
        }
        internal static UInt32 SetPulseDiv(byte index, byte motor, byte pulse_div)
        {
            lock (UnManagedLock[index])
                return Topas_SetPulseDiv(index, motor, pulse_div);
        }
        internal static UInt32 SetRampDiv(byte index, byte motor, byte ramp_div)
        {
            lock (UnManagedLock[index])
                return Topas_SetRampDiv(index, motor, ramp_div);
        }
        internal static UInt32 SetStepDiv(byte index, byte motor, byte step_div)
        {
            lock (UnManagedLock[index])
                return Topas_SetStepDiv(index, motor, step_div);
        }
        internal static UInt32 SetMotorCurrent(byte index, byte motor, double current)
        {
            lock (UnManagedLock[index])
                return Topas_SetMotorCurrent(index, motor, current);
        }
        internal static UInt32 SetLeftSwitchIgnoreFlag(byte index, byte motor, byte flag)
        {
            lock (UnManagedLock[index])
                return Topas_SetLeftSwitchIgnoreFlag(index, motor, flag);
        }
        internal static UInt32 SetMotorXLatched(byte index, byte motor)
        {
            lock (UnManagedLock[index])
                return Topas_SetMotorXLatched(index, motor);
        }
        internal static UInt32 GetPulseDiv(byte index, byte motor, ref byte pulse_div)
        {
            lock (UnManagedLock[index])
                return Topas_GetPulseDiv(index, motor, ref pulse_div);
        }
        internal static UInt32 GetRampDiv(byte index, byte motor, ref byte ramp_div)
        {
            lock (UnManagedLock[index])
                return Topas_GetRampDiv(index, motor, ref ramp_div);
        }
        internal static UInt32 GetStepDiv(byte index, byte motor, ref byte step_div)
        {
            lock (UnManagedLock[index])
                return Topas_GetStepDiv(index, motor, ref step_div);
        }
        internal static UInt32 GetMotorCurrent(byte index, byte motor, ref double current)
        {
            lock (UnManagedLock[index])
                return Topas_GetMotorCurrent(index, motor, ref current);
        }
        internal static UInt32 GetLeftSwitchIgnoreFlag(byte index, byte motor, ref byte flag)
        {
            lock (UnManagedLock[index])
                return Topas_GetLeftSwitchIgnoreFlag(index, motor, ref flag);
        }
        internal static UInt32 GetMotorLatchedPositionStatus(byte index, byte motor, ref byte latched)
        {
            lock (UnManagedLock[index])
                return Topas_GetMotorLatchedPositionStatus(index, motor, ref latched);
        }
        internal static UInt32 GetMotorLatchedPosition(byte index, byte motor, ref UInt32 position)
        {
            lock (UnManagedLock[index])
                return Topas_GetMotorLatchedPosition(index, motor, ref position);
        }
        /// <summary>
        /// No CharSet is given, so conf_path is marshaled with the DllImport default of ANSI.
        /// </summary>
        internal static UInt32 OpenDevice(byte index, string conf_path)
        {
            lock (UnManagedLock[index])
                return Topas_OpenDevice(index, conf_path);
        }
        /// <summary>
        /// Keeps the native close meaning: true closes the shutter, which is why the V0 shutter
        /// service passes !open.
        /// </summary>
        internal static UInt32 OpenShutter(byte index, bool close)
        {
            lock (UnManagedLock[index])
                return Topas_OpenShutter(index, close);
        }
        internal static UInt32 GetMotorPosition(byte index, byte motor, ref UInt32 position)
        {
            lock (UnManagedLock[index])
                return Topas_GetMotorPosition(index, motor, ref position);
        }
        internal static UInt32 StartMotorMotion(byte index, byte motor, UInt32 position)
        {
            lock (UnManagedLock[index])
                return Topas_StartMotorMotion(index, motor, position);
        }
        internal static UInt32 UpdateMotorsPositions(byte index)
        {
            lock (UnManagedLock[index])
                return Topas_UpdateMotorsPositions(index);
        }
        internal static UInt32 StopMotor(byte index, byte motor)
        {
            lock (UnManagedLock[index])
                return Topas_StopMotor(index, motor);
        }
        internal static UInt32 GetReferenceSwitchStatus(byte index, byte motor, ref byte left, ref byte right)
        {
            lock (UnManagedLock[index])
                return Topas_GetReferenceSwitchStatus(index, motor, ref left, ref right);
        }
        /// <summary>
        /// CloseDevice takes the same board lock, so it waits for any in-flight call on that board
        /// to return before the device is closed.
        /// </summary>
        internal static UInt32 CloseDevice(byte index)
        {
            lock (UnManagedLock[index])
                return Topas_CloseDevice(index);
        }
        internal static UInt32 SetSpeedParams(byte index, byte motor, UInt16 v_min, UInt16 v_max, UInt16 a_max)
        {
            lock (UnManagedLock[index])
                return TopasUSB_SetSpeedParams(index, motor, v_min, v_max, a_max);
        }
        internal static UInt32 GetSpeedParams(byte index, byte motor, ref UInt16 v_min, ref UInt16 v_max, ref UInt16 a_max)
        {
            lock (UnManagedLock[index])
                return TopasUSB_GetSpeedParams(index, motor, ref v_min, ref v_max, ref a_max);
        }
        internal static UInt32 SetMotorPosition(byte index, byte motor, UInt32 position)
        {
            lock (UnManagedLock[index])
                return Topas_SetMotorPosition(index, motor, position);
        }
        internal static UInt32 SetMotorPositionsRange(byte index, byte motor, UInt32 min_position, UInt32 max_position)
        {
            lock (UnManagedLock[index])
                return Topas_SetMotorPositionsRange(index, motor, min_position, max_position);
        }
        /// <summary>
        /// The name differs from the native entry point Topas_GetDriverGlobalDatagram that it
        /// wraps. lowWord and highWord receive the two raw 64-bit values for sectionIndex on board
        /// index.
        /// </summary>
        internal static UInt32 GetMotorSectionStateRaw(byte index, byte sectionIndex, ref UInt64 lowWord, ref UInt64 highWord)
        {
            lock (UnManagedLock[index])
                return Topas_GetDriverGlobalDatagram(index, sectionIndex, ref lowWord, ref highWord);
        }


        /// <summary>
        /// COM port interaction must be one at a time for each board - otherwise some whacky stuff could happen.
        /// This property is index by (byte) board index.
        /// </summary>
        internal static List<object> UnManagedLock { get; } = new List<object>()
        {
            new object(), new object(), new object(), new object(), new object(), new object()
        };

    }
}
