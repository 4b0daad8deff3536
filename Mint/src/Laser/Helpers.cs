/*
 * Finds which laser controllers answer at a given address or at their default addresses, builds
 * the controller object for a controller type, and saves the chosen laser configuration.
 * GetLasersByIP and GetDefaultLasers each build one candidate per controller type (Carbide,
 * Pharos2, PharosUserApp). They pass the candidates to CheckConfigurationResponses, which probes
 * them in parallel through ParseLaserTypeToBasicLaserControl and CheckIfLaserResponds. It returns
 * the candidates that answered within about three seconds. CanOpenShutterResult pairs a yes, maybe
 * or no answer with a reason text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BasicLaserInterface;
using EvmeVia.Hardware.Carbide.RestAPI;
using EvmeVia.Hardware.Pharos.RestAPI;
using System.Threading.Tasks;
using Utils;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Backends.ApplicationInsights;
using System.Net;
using Mint.Configuration;

namespace Mint.Laser
{
    public enum CanOpenShutterEnum
    {
        No,
        Maybe,
        Yes
    }
    /// <summary>
    /// Immutable pair of an answer and a reason text; both are set only through the constructor, so
    /// the property initializers are always replaced.
    /// </summary>
    class CanOpenShutterResult
    {
        public CanOpenShutterEnum Can { get; } = CanOpenShutterEnum.No;

        public string CantReason { get; } = "";

        public CanOpenShutterResult(CanOpenShutterEnum can, string reasonWhyCant)
        {
            this.Can = can;
            this.CantReason = reasonWhyCant;
        }

        /// <summary>
        /// Equal only when both the answer and the reason match, with ordinal string equality; bag
        /// must be non-null because its members are read directly.
        /// </summary>
        public bool IsSameAs(CanOpenShutterResult bag)
        {
            return this.Can == bag.Can && this.CantReason == bag.CantReason;
        }

        /// <summary>
        /// Shorthand for a Yes result whose reason is the empty string.
        /// </summary>
        public static CanOpenShutterResult CreateCanOpen()
        {
            return new CanOpenShutterResult(CanOpenShutterEnum.Yes, string.Empty);
        }
    }

    public static class LaserControlHelper
    {
        /// <summary>
        /// Per-request time-out given to every controller created for probing; it is separate from
        /// the three-second window for the whole probe.
        /// </summary>
        private static TimeSpan RestTimeOut { get; } = TimeSpan.FromSeconds(2);

        /// <summary>
        /// A string that IPAddress.TryParse rejects yields an empty list without any probing; a
        /// valid address is tried against all three controller types, so the result holds zero to
        /// three entries for that one address.
        /// </summary>
        public static List<LaserControlConfiguration> GetLasersByIP(string customIP)
        {
            if (!IPAddress.TryParse(customIP, out IPAddress parsedIP))
            {
                return new List<LaserControlConfiguration>();
            }
            else
            {
                return CheckConfigurationResponses(new List<LaserControlConfiguration>()
                {
                    new LaserControlConfiguration()
                    {
                        Type = LaserControllerType.Carbide,
                        Address = customIP
                    },
                    new LaserControlConfiguration()
                    {
                        Type = LaserControllerType.Pharos2,
                        Address = customIP
                    },
                    new LaserControlConfiguration()
                    {
                        Type = LaserControllerType.PharosUserApp,
                        Address = customIP
                    }
                });
            }
        }

        /// <summary>
        /// Probes each of the three controller types at that type's own default address.
        /// </summary>
        public static List<LaserControlConfiguration> GetDefaultLasers()
        {
            return CheckConfigurationResponses(new List<LaserControlConfiguration>()
            {
                new LaserControlConfiguration()
                {
                    Type = LaserControllerType.Carbide,
                    Address = CarbideControl.DefaultCarbideIPAddress.ToString()
                },
                new LaserControlConfiguration()
                {
                    Type = LaserControllerType.Pharos2,
                    Address = Pharos2Control.DefaultIPAddress.ToString()
                },
                new LaserControlConfiguration()
                {
                    Type = LaserControllerType.PharosUserApp,
                    Address = PharosUserAppControl.DefaultIPAddress.ToString()
                }
            });
        }

        /// <summary>
        /// Starts one probe per candidate on a background task, then spins on the calling thread
        /// until every probe has incremented finishedTaskCount or three seconds have passed since
        /// entry, and returns what was collected. Example: with three candidates where two answer
        /// at once and one hangs, the call returns after about three seconds with two entries. ret
        /// is shared with the probe lambdas, so each add happens under lock(ret).
        /// </summary>
        private static List<LaserControlConfiguration> CheckConfigurationResponses(List<LaserControlConfiguration> possibleConfigurations)
        {
            var timeForPotentialLasers = TimeSpan.FromSeconds(3);
            var startTomeForPotentialLasers = DateTime.UtcNow;

            var ret = new List<LaserControlConfiguration>();

            int finishedTaskCount = 0;
            Task.Factory.StartNew(() =>
            {
                Parallel.ForEach(possibleConfigurations, async (LaserControlConfiguration configuration) =>
                {
                    if (await CheckIfLaserResponds(ParseLaserTypeToBasicLaserControl(configuration.Type, configuration.Address, RestTimeOut)))
                    {
                        lock (ret)
                        {
                            ret.Add(configuration);
                        }
                    }

                    // Counted whether or not the laser answered, so the wait below can end early
                    // once every probe has finished.
                    Interlocked.Increment(ref finishedTaskCount);
                });
            });

            // Spins without sleeping and exits when all probes are done or when the three-second
            // window, measured from startTomeForPotentialLasers, is over.
            do { } while (finishedTaskCount < possibleConfigurations.Count
                          && DateTime.UtcNow - startTomeForPotentialLasers < timeForPotentialLasers);

            return ret;
        }

        /// <summary>
        /// Maps a controller type to its REST client; each compatibility type shares the client of
        /// its base type. Dummy and Fake return a DemoCarbide that ignores IpAddress and timeOut,
        /// and any other value throws NotImplementedException.
        /// </summary>
        public static IBasicLaserControl ParseLaserTypeToBasicLaserControl(LaserControllerType laserType, string IpAddress, TimeSpan timeOut)
        {
            switch (laserType)
            {
                case LaserControllerType.CarbideTitanV1_Comp:
                case LaserControllerType.Carbide:
                    return new CarbideControl(IpAddress, timeOut);
                case LaserControllerType.Pharos2:
                    return new Pharos2Control(IpAddress, timeOut);
                case LaserControllerType.PharosUserApp:
                case LaserControllerType.PharosUserAppV2_9_Comp:
                    return new PharosUserAppControl(IpAddress, timeOut);
                case LaserControllerType.Dummy:
                case LaserControllerType.Fake:
                    return new EvmeVia.Hardware.Carbide.RestAPI.DemoCarbide();
                default:
                    throw new NotImplementedException();
            }

        }

        /// <summary>
        /// Writes config to the laser-control configuration file under the settings folder; the
        /// persister is given only this one type-to-file mapping.
        /// </summary>
        public static void SetActiveLaserConfiguration(LaserControlConfiguration config)
        {
            var persister = new ConfigurationPersister(new Dictionary<Type, string>()
            {
                { typeof(LaserControlConfiguration), ConfigurationFileNames.LaserControl }
            },
            pathsRoot: ApplicationFolders.SettingsFolder);

            persister.SaveToFile(config);
        }

        /// <summary>
        /// A laser counts as responding when GetBasicData returns without throwing; the returned
        /// data is not inspected, and every exception maps to false.
        /// </summary>
        private static async Task<bool> CheckIfLaserResponds(IBasicLaserControl laserControl)
        {
            try
            {
                laserControl.GetBasicData();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
