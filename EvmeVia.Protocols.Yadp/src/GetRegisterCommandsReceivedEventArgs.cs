namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// provides an arguments to the event which called GetRegisterCommandReceived
    /// </summary>
    public sealed class GetRegisterCommandsReceivedEventArgs
    {
        public IGetRegisterCommand[] GetRegisterCommands { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public GetRegisterCommandsReceivedEventArgs(ref IGetRegisterCommand[] commands)
        {
            // Holds the caller's array reference. Its elements remain writable even though the
            // property setter is private.
            GetRegisterCommands = commands;
        }

    }
}
