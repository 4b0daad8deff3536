namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// Delegate for actually sending the data. uses raw data as input.
    /// <para>use: 
    /// <code>void ActualFunction(byte[] dataToSend){/*actual sending code here*/}; 
    /// provider.SetSendingFunction(ActualFunction);</code></para>
    /// </summary>
    /// <param name="dataToSend">data to be sent</param>
    public delegate void ActualDataSenderDelegate(byte[] dataToSend);

    /// <summary>
    /// Delegate used to provide a function to calculate checksum
    /// </summary>
    /// <param name="data">array of data</param>
    /// <param name="offset">starting index in array</param>
    /// <param name="count">number of elements to count</param>
    /// <param name="seed">seeding the calculator</param>
    public delegate ushort Crc16CalculatorDelegate(byte[] data, int offset, int count, ushort seed = 0xFFFF);      
}
