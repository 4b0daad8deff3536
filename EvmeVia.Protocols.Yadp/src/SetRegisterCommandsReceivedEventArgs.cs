namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// provides an arguments to the event which called SetRegisterCommandReceived
    /// </summary>
    public sealed class SetRegisterCommandsReceivedEventArgs
    {
        public ISetRegisterCommand[] SetRegisterCommands { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public SetRegisterCommandsReceivedEventArgs(ref ISetRegisterCommand[] commands)
        {
            // Keeps the caller's array itself, so element changes are shared between the caller
            // and all handlers.
            SetRegisterCommands = commands;
        }

    }
}
