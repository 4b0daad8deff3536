using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;

namespace Utils.Telemetry
{
    /// <summary>
    /// Base of an application's telemetry setup: the keys, the folder for telemetry data and the
    /// properties that every item gets. Whether anything is sent stays with
    /// TelemetryConfiguration.Active (DisableTelemetry).
    /// </summary>
    public abstract class TelemetryInitializer : ITelemetryInitializer
    {
        public abstract string ReleaseKey { get; }

        public abstract string DevKey { get; }

        public abstract string TelemetryFolder { get; }

        /// <summary>
        /// Above this size the oldest files of TelemetryFolder are deleted.
        /// </summary>
        public virtual long MaxTelemetryFolderBytes => 100L * 1024 * 1024;

        public abstract void CustomTelemetryInitializion(ITelemetry telemetry);

        public void Initialize(ITelemetry telemetry)
        {
            CustomTelemetryInitializion(telemetry);
        }

        /// <summary>
        /// Points the active configuration at the release key, adds this initializer and gives it
        /// an in-memory channel, which the caller disposes.
        /// </summary>
        public ITelemetryChannel SetupTelemetryForRelease()
        {
            var configuration = TelemetryConfiguration.Active;
            configuration.InstrumentationKey = ReleaseKey;
            configuration.TelemetryInitializers.Add(this);
            var channel = new InMemoryChannel();
            configuration.TelemetryChannel = channel;
            return channel;
        }

        /// <summary>
        /// In the background, deletes the oldest files of TelemetryFolder until it is below
        /// MaxTelemetryFolderBytes.
        /// </summary>
        public Task DeleteOldTelemetryDataIfOverSize(CancellationToken ct)
        {
            return Task.Run(() =>
            {
                if (!Directory.Exists(TelemetryFolder))
                {
                    return;
                }
                var files = new DirectoryInfo(TelemetryFolder).GetFiles("*", SearchOption.AllDirectories).OrderBy(f => f.LastWriteTimeUtc).ToList();
                var size = files.Sum(f => f.Length);
                foreach (var file in files.TakeWhile(f => size > MaxTelemetryFolderBytes && !ct.IsCancellationRequested))
                {
                    size -= file.Length;
                    file.Delete();
                }
            }, ct);
        }
    }
}
