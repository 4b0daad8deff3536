namespace EvmeVia.Abstractions
{
    /// <summary>
    /// Receives event messages from hardware drivers and software helpers.
    /// </summary>
    public interface ILogger
    {
        void LogEvent(string message);
    }
}
