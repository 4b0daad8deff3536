namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// Handles receipt of a SetRegisterCommand packets
    /// </summary>
    /// <param name="sender">Object, that calls this method</param>
    /// <param name="e">Event Arguments</param>
    public delegate void SetRegisterCommandsReceivedEventHandler(object sender, 
                                    SetRegisterCommandsReceivedEventArgs e);
}
