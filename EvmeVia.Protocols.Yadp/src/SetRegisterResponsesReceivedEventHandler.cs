namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// Handles receipt of a SetRegisterResponse packets
    /// </summary>
    /// <param name="sender">Object, that calls this method</param>
    /// <param name="e">Event Arguments</param>
    public delegate void SetRegisterResponsesReceivedEventHandler(object sender, 
                                        SetRegisterResponsesReceivedEventArgs e);
}
