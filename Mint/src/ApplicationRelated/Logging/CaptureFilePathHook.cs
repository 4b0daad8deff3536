using Serilog.Sinks.File;
using System.IO;
using System.Text;

namespace Mint.ApplicationRelated.Logging
{
    /// <summary>
    /// Remembers the path of the log file the file sink opened last (it rolls daily).
    /// </summary>
    public class CaptureFilePathHook : FileLifecycleHooks
    {
        public string Path { get; private set; }

        public override Stream OnFileOpened(string path, Stream underlyingStream, Encoding encoding)
        {
            Path = path;
            return base.OnFileOpened(path, underlyingStream, encoding);
        }
    }
}
