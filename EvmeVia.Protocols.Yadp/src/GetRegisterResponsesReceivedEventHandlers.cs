namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// Handles receipt of a GetRegisterResponse packets
    /// </summary>
    /// <param name="sender">Object, that calls this method</param>
    /// <param name="e">Event Arguments</param>
    public delegate void GetRegisterResponsesReceivedEventHandler(object sender,
                                        GetRegisterResponsesReceivedEventArgs e);
}
