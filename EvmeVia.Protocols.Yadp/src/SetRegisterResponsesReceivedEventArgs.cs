namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// provides an arguments to the event which called SetRegisterResponseReceived
    /// </summary>
    public sealed class SetRegisterResponsesReceivedEventArgs
    {
        public ISetRegisterResponse[] SetRegisterResponses { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public SetRegisterResponsesReceivedEventArgs(ref ISetRegisterResponse[] responses)
        {
            // Keeps the same array reference, not a copy, so every handler sees edits any other
            // handler makes to its elements.
            SetRegisterResponses = responses;
        }
    }
}
