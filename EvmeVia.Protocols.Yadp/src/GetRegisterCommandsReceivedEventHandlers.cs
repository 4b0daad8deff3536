namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// Handles receipt of a GetRegisterCommand packets
    /// </summary>
    /// <param name="sender">Object, that calls this method</param>
    /// <param name="e">Event Arguments</param>
    public delegate void GetRegisterCommandsReceivedEventHandler(object sender, 
                                        GetRegisterCommandsReceivedEventArgs e);
}
