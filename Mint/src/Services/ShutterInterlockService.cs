/*
 * Exposes shutter and interlock control as a single-instance WCF service whose operations forward
 * to the shared ShutterInterlockController from MintServer.Default. Queries return controller
 * flags or build snapshot objects, and setters write shutter or laser-output properties. External
 * shared-key and close-until-notice requests tag the caller's key with a UTC timestamp and hand it
 * to the controller. A background task then releases that key after five seconds unless it has
 * been replaced, while explicit release calls match any timestamped copy of the bare key.
 * Telemetry for the generic open/close call is renamed to the specific open or close member.
 */
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;
using Mint.Abstractions;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading.Tasks;

namespace Mint.Services
{

    /// <summary>
    /// One instance serves every call, and calls are not marshalled onto a synchronization context,
    /// so several requests can reach the controller at the same time.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    public class ShutterInterlockService : IShutterInterlockService, IPublicAPIShutterInterlockService
    {
        /// <summary>
        /// Looked up on every access, so each use reads whatever controller MintServer.Default
        /// holds at that moment.
        /// </summary>
        private ShutterInterlockController Master => MintServer.Default.ShutterInterlock;

        /// <summary>
        /// The flag written here is the one GetOutputControlWithLaserState reports as
        /// IsControlByLaserEnabled.
        /// </summary>
        public void CloseLaserOutputBeforeChangingShutter(bool value)
        {
            try
            {
                Master.UseLaserOutputControl = value;
            }
            catch (Exception exception)
            {
                throw;
            }
        }

        //Returns interlock status of overall optical enclosure (i.e. is anyone opening doors)
        public bool GetIsInterlockopen()
        {
            try
            {
                return Master.IsInterlockOpen;
            }
            catch (Exception optionException)
            {
                throw;
            }
        }

        //Returns whether the shutter is open
        public bool GetIsShutterOpen()
        {
            try
            {
                return Master.IsShutterOpen;
            }
            catch (Exception optionException)
            {
                throw;
            }
        }

        /// <summary>
        /// An unknown index is rejected with 404 before the controller is touched. Otherwise the
        /// key is stored in timestamped form and released automatically about five seconds later.
        /// </summary>
        public void SetSharedShutterKey(SharedShutterControlData target)
        {
            try
            {
                if (!Master.AllShuters.Any(d => d.Index == target.Index))
                {
                    throw RestFault.Create(HttpStatusCode.NotFound);
                }
                // Invariant-culture DateTime.ToString gives a timestamp with whole-second
                // resolution, which IsSameExternalKeyAtLeastXSecondsOld later parses back. The
                // timestamp suffix makes repeated requests with the same key distinguishable.
                var timedKey = target.Key + "_Timed_"
                                          + DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
                Master.SetSharedShutterKey(target.Index, timedKey);

                // Fire-and-forget release: after the delay the predicate accepts the exact key
                // stored here, or any copy of the same bare key at least 4 s old. A key set 2 s
                // earlier by a newer request is therefore left for that request's own task to
                // clear.
                Task.Factory.StartNew(async () =>
                {
                    await Task.Delay(5000);

                    var now = DateTime.UtcNow;
                    Master.ClearSharedShutterKey(target.Index,
                        keyToCheck => IsSameExternalKeyAtLeastXSecondsOld(keyToCheck, now, target.Key, 4, timedKey));
                });
            }
            catch (Exception exception)
            {
                throw;
            }
        }

        /// <summary>
        /// With a threshold of -100 the age check passes for any parseable timestamp, so every
        /// timestamped copy of this bare key matches, whichever request stored it.
        /// </summary>
        public void ClearSharedShutterKey(SharedShutterControlData target)
        {
            try
            {
                if (!Master.AllShuters.Any(d => d.Index == target.Index))
                {
                    throw RestFault.Create(HttpStatusCode.NotFound);
                }
                var now = DateTime.UtcNow;
                Master.ClearSharedShutterKey(target.Index,
                    keyToCheck => IsSameExternalKeyAtLeastXSecondsOld(keyToCheck, now, target.Key, -100, ""));
            }
            catch (Exception exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Works like SetSharedShutterKey but for the global close-until-notice state, with the
        /// same five-second automatic end.
        /// </summary>
        public void StartCloseShutterUntilNotice(string key)
        {
            try
            {
                var timedKey = key + "_Timed_"
                                   + DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
                Master.CloseShutterUntilNotice(timedKey, CloseShutterReason.External, -1, false);

                Task.Factory.StartNew(async () =>
                {
                    await Task.Delay(5000);

                    var now = DateTime.UtcNow;
                    Master.EndCloseShutterUntilNotice(keyToCheck =>
                        IsSameExternalKeyAtLeastXSecondsOld(keyToCheck, now, key, 4, timedKey));
                });
            }
            catch (Exception exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Ends the closure for any timestamped copy of the key, whatever its age.
        /// </summary>
        public void EndCloseShutterUntilNotice(string key)
        {
            try
            {
                var now = DateTime.UtcNow;
                Master.EndCloseShutterUntilNotice(keyToCheck =>
                    IsSameExternalKeyAtLeastXSecondsOld(keyToCheck, now, key, -100, ""));
            }
            catch (Exception exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Accepts keyToCheck if it equals exactMatch, or if it splits on "_Timed_" into exactly
        /// the bare key and a parseable timestamp at least atLeastSoOld seconds before utcNow. For
        /// example, a key stamped at 12:00:00 and checked at 12:00:05 is 5 s old, which passes a 4
        /// s threshold.
        /// </summary>
        private static bool IsSameExternalKeyAtLeastXSecondsOld(string keyToCheck, DateTime utcNow, string bareKey,
            double atLeastSoOld, string exactMatch)
        {
            try
            {
                // This shortcut lets a delayed task release its own key regardless of how old the
                // key looks.
                if (exactMatch == keyToCheck)
                {
                    return true;
                }
                var timekeyParts = keyToCheck.Split(new[] { "_Timed_" }, StringSplitOptions.RemoveEmptyEntries)
                    .ToList();
                // A bare key that is empty or itself contains the marker does not yield two parts,
                // so it never matches here.
                if (timekeyParts.Count != 2)
                    return false;
                if (timekeyParts[0] != bareKey)
                    return false;
                DateTime parsedTimeKey;
                // An unparseable suffix leaves success false, and the method returns false.
                var success = DateTime.TryParse(timekeyParts.Last(), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out parsedTimeKey);
                if (success)
                {
                    var timespan = utcNow - parsedTimeKey;
                    // Both times are compared as plain ticks. Because the stored stamp was
                    // truncated to whole seconds, the measured age can be up to one second longer
                    // than the real one.
                    if (timespan.TotalSeconds >= atLeastSoOld)
                        return true;
                }
                return false;
            }
            catch (Exception exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Each flag is read from the controller separately when the object is built.
        /// </summary>
        public ShutterWithLaserOutputState GetOutputControlWithLaserState()
        {
            try
            {
                return new ShutterWithLaserOutputState
                {
                    IsControlByLaserEnabled = Master.UseLaserOutputControl,
                    IsConnectionToLaserOk = Master.IsLaserConnectionOk,
                    IsLaseControlConfiguredOk = Master.IsLaserControlConfiguredToConnect,
                    IsLaserOutputSynced = Master.SyncLaserOutputControl,
                };
            }
            catch (Exception optionException)
            {
                throw;
            }
        }

        public ShutterInterlockState GetState()
        {
            try
            {
                var state = new ShutterInterlockState
                {
                    IsInterlockOpen = Master.IsInterlockOpen,
                    IsShutterOpen = Master.IsShutterOpen,
                    IsShutterTemporarilyClosedDueSafetyReasons = Master.IsShutterClosedUntilNotice,
                    IsShutterOpenIgnoringTemporarily = Master.ShutterStateExceptUntilNotice
                };
                // Appends the controller's shutter list to the snapshot's Shutters collection.
                state.Shutters.AddRange(Master.AllShuters);
                return state;
            }
            catch (Exception optionException)
            {
                throw;
            }
        }

        [InterceptTelemetry]
        void ModifyTelemetry(EventTelemetry data)
        {
            // Calls through SetOpenCloseShutter are recorded as SetShutterOpen when Val is "True",
            // and as SetShutterClose otherwise. Val is then blanked, because the new name already
            // carries the value.
            if (data.Properties["Member"] == "SetOpenCloseShutter")
            {
                data.Properties["Member"] = data.Properties["Val"] == bool.TrueString
                    ? "SetShutterOpen"
                    : "SetShutterClose";
                data.Properties["Val"] = "";
            }
        }

        public void SetShutterClose()
        {
            try
            {
                Master.IsShutterOpen = false;
            }
            catch (Exception exception)
            {
                throw;
            }
        }

        public void SetShutterOpen()
        {
            try
            {
                Master.IsShutterOpen = true;
            }
            catch (Exception exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Has the same effect as SetShutterOpen or SetShutterClose; only its telemetry is
        /// rewritten by ModifyTelemetry.
        /// </summary>
        public void SetOpenCloseShutter(bool open)
        {
            try
            {
                Master.IsShutterOpen = open;
            }
            catch (Exception exception)
            {
                throw;
            }
        }

        public void SetOpenCloseIndexedShutter(IndexedShutterMinimalState target)
        {
            try
            {
                // The index is checked against the controller's list so that an unknown shutter
                // returns 404 instead of reaching OpenCloseSpecificShutter.
                if (!Master.AllShuters.Any(d => d.Index == target.Index))
                {
                    throw RestFault.Create(HttpStatusCode.NotFound);
                }
                Master.OpenCloseSpecificShutter(target);
            }
            catch (Exception exception)
            {
                throw;
            }
        }
    }
}
