namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// provides an arguments to the event which called BroadcastRegisterReceived
    /// </summary>
    public sealed class BroadcastRegistersReceivedEventArgs
    {
        public IBroadcastRegister[] BroadcastRegisters { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public BroadcastRegistersReceivedEventArgs(ref IBroadcastRegister[] broadcastRegisters)
        {
            // Stores the caller's array reference without copying it, so changes to its elements
            // after the event is raised are seen by every handler. The ref modifier does not
            // change this.
            BroadcastRegisters = broadcastRegisters;
        }

    }
}
