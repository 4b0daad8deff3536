// Stands in for PI's GCS2 driver wrapper (PI_GCS2_DLL, not served here) for the PI NEXACT motor
// controller, in the namespace its caller uses. It keeps a tiny model of a controller per
// connection: every enumerated controller connects, each axis moves to its target at once, and
// referencing (FRF, ATZ) puts an axis at 0. Calls return 1 on success and 0 on failure, as the
// driver does.
using System.Collections.Generic;
using System.Text;

namespace Mint.Hardware.PI
{
    public static class GCS2
    {
        private static readonly object Lock = new object();
        private static readonly Dictionary<int, Dictionary<string, double>> Controllers = new Dictionary<int, Dictionary<string, double>>();
        private static int NextId;
        private static int LastError;

        /// <summary>
        /// Writes the description of the one controller matching the filter; returns the count.
        /// </summary>
        public static int EnumerateUSB(StringBuilder buffer, int bufferSize, string filter)
        {
            buffer.Clear().Append("PI stand-in controller " + filter);
            return 1;
        }

        public static int ConnectUSB(string description)
        {
            lock (Lock)
            {
                Controllers[NextId] = new Dictionary<string, double>();
                return NextId++;
            }
        }

        public static void CloseConnection(int id)
        {
            lock (Lock)
                Controllers.Remove(id);
        }

        public static int CMO(int id, string axes, int[] values) => WithAxis(id, axes, axis => { });

        public static int SVO(int id, string axes, int[] values) => WithAxis(id, axes, axis => { });

        public static int FRF(int id, string axes) => WithAxis(id, axes, axis => Controllers[id][axis] = 0);

        public static int ATZ(int id, string axes, double[] lowVoltage, int[] useDefault) => FRF(id, axes);

        public static int IsMoving(int id, string axes, int[] values) => WithAxis(id, axes, axis => values[0] = 0);

        public static int qPOS(int id, string axes, double[] values) => WithAxis(id, axes, axis => values[0] = Position(id, axis));

        public static int qMOV(int id, string axes, double[] values) => WithAxis(id, axes, axis => values[0] = Position(id, axis));

        public static int MOV(int id, string axes, double[] values) => WithAxis(id, axes, axis => Controllers[id][axis] = values[0]);

        public static int IsControllerReady(int id, ref int ready)
        {
            ready = 1;
            return WithAxis(id, null, axis => { });
        }

        public static int STP(int id) => WithAxis(id, null, axis => { });

        public static int GetError(int id)
        {
            lock (Lock)
            {
                var error = LastError;
                LastError = 0;
                return error;
            }
        }

        public static int TranslateError(int errorNumber, StringBuilder buffer, int bufferSize)
        {
            buffer.Clear().Append(errorNumber == 0 ? "No error" : "Controller is not connected");
            return 1;
        }

        private static double Position(int id, string axis) => Controllers[id].TryGetValue(axis, out var position) ? position : 0;

        private static int WithAxis(int id, string axis, System.Action<string> action)
        {
            lock (Lock)
            {
                if (!Controllers.ContainsKey(id))
                {
                    LastError = -9;
                    return 0;
                }
                action(axis);
                return 1;
            }
        }
    }
}
