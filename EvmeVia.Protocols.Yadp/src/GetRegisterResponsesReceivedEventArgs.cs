namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// provides an arguments to the event which called GetRegisterResponseReceived
    /// </summary>
    public sealed class GetRegisterResponsesReceivedEventArgs
    {
        public IGetRegisterResponse[] GetRegisterResponses { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public GetRegisterResponsesReceivedEventArgs(ref IGetRegisterResponse[] responses)
        {
            // The array is shared, not copied, so handlers can see each other's element changes.
            GetRegisterResponses = responses;
        }
    }
}
