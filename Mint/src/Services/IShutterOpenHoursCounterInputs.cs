/*
 * Bundles what an open-hours counter is given: delegates to save and load ShutterOpenHours, the
 * shutter hardware service, a stream of optical system data, and a getter for the current output.
 */
using Mint.Abstractions;
using Mint.Abstractions.Services.DataClasses;
using Mint.Hardware;
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using Unosquare.Labs.EmbedIO;
using Unosquare.Labs.EmbedIO.Constants;

namespace Mint.Services
{
    public interface IShutterOpenHoursCounterInputs
    {
        Action<ShutterOpenHours> SaveToDisk { get; }
        Func<ShutterOpenHours> LoadFromDisk { get; }
        IShutterInterlockHardwareService ShutterHardware { get; }
        IObservable<OpticalSystemData> OutputPropertyChangedSub { get; }
        Func<OutputData> GetCurrentOpticalData { get; }
    }
}
