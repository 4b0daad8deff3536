/*
 * Builds movers from the injected configuration and hands each one its saved progress, matched by
 * motor index. The Movers list is the shared state: it is swapped or read only under MoversLock,
 * so status and snapshot calls see either the old set or the new one. Changing the configuration
 * first snapshots progress and then rebuilds the movers from that snapshot.
 */
using Mint.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Utils;

namespace Mint.Tools.MoveMotorSometimes
{
    /// <summary>
    /// Runs one SingleMotorMover per configured motor and serves them over REST. A new
    /// configuration is saved and the movers are rebuilt from it. The movers' progress is saved
    /// once a minute and on Dispose, so it survives restarts.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal class MoveMotorSometimesService : IMoveMotorSometimesService, IDisposable
    {
        private readonly IMoveMotorSometimesServiceInjection Injected;
        private readonly object MoversLock = new object();
        private List<SingleMotorMover> Movers = new List<SingleMotorMover>();
        private readonly UpdateStateHelper PersistLooper;

        public MoveMotorSometimesService(IMoveMotorSometimesServiceInjection injected, MoveMotorsPersistData persistData)
        {
            Injected = injected;
            CreateMovers(persistData);
            PersistLooper = new UpdateStateHelper(TimeSpan.FromMinutes(1), SavePersistData) { IgnoreExceptions = true };
        }

        private void CreateMovers(MoveMotorsPersistData persistData)
        {
            // Movers are built outside the lock, so the lock is held only for the swap. Saved data
            // is matched by MotorIndex, and the first match wins. A motor with no saved entry
            // starts fresh with only its index.
            var movers = Injected.GetConfiguration().Motors.Select(config => new SingleMotorMover(
                () => config,
                Injected.MaybeGetMotor,
                Injected.GetIsOutputEnabled,
                persistData.Motors.FirstOrDefault(d => d.MotorIndex == config.Index) ?? new SingleMotorMoverPersistData { MotorIndex = config.Index })).ToList();
            lock (MoversLock)
            {
                // The old movers are disposed before the list is replaced.
                Movers.ForEach(m => m.Dispose());
                Movers = movers;
            }
        }

        private MoveMotorsPersistData GetPersistData()
        {
            lock (MoversLock)
            {
                return new MoveMotorsPersistData { Motors = Movers.Select(m => m.GetPersistData()).ToList() };
            }
        }

        private void SavePersistData()
        {
            Injected.SavePersistData(GetPersistData());
        }

        public MotorMoversStatus GetStatus()
        {
            lock (MoversLock)
            {
                return new MotorMoversStatus { Motors = Movers.Select(m => m.GetStatus()).ToList() };
            }
        }

        public MoveMotorsConfiguration GetConfiguration()
        {
            return Injected.GetConfiguration();
        }

        public void SetConfiguration(MoveMotorsConfiguration value)
        {
            // Progress is read before the rebuild. For example, a motor with index 2 in both the
            // old and new configuration keeps its progress. An index that is no longer configured
            // drops out at the next save.
            var persistData = GetPersistData();
            Injected.SaveConfiguration(value);
            CreateMovers(persistData);
        }

        public void Dispose()
        {
            // Stopping the loop first keeps it from saving alongside the final save. Saving before
            // the movers are disposed keeps their last progress.
            PersistLooper.Dispose();
            SavePersistData();
            lock (MoversLock)
            {
                Movers.ForEach(m => m.Dispose());
                Movers.Clear();
            }
        }
    }
}
