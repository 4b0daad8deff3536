/*
 * Exposes saved motor positions as a single-instance WCF service: because of
 * InstanceContextMode.Single one object answers every call, so the Master collections it edits are
 * shared by all clients. Motors are read and moved only through the four delegates given to the
 * constructor. With them the service saves the current motor state, stores or replaces entries by
 * GUID, and later replays an entry. A separate pair of methods copies the motor filter settings in
 * and out of Master.
 */
using Mint.Abstractions;
using PostSharp.Patterns.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    [Log]
    public class SavedMotorPositionsService : ISavedMotorPositionsService, IPublicAPISavedMotorPositionsService
    {
        private Func<Dictionary<int, int>> GetMotorPositions;
        private Action<int, int> MoveMotorToPosition;
        private Func<Dictionary<int, double>> GetMotorPositionsUnits;
        private Action<int, double> MoveMotorToPositionUnits;
        private SavedMotorPositionsClass Master { get; set; }

        public SavedMotorPositionsService(SavedMotorPositionsClass master, Func<Dictionary<int, int>> getMotorPositions,
                                          Action<int, int> moveMotorToPosition,
                                          Func<Dictionary<int, double>> getMotorPositionsUnits,
                                          Action<int, double> moveMotorToPositionUnits)
        {
            this.Master = master;
            this.GetMotorPositions = getMotorPositions;
            this.MoveMotorToPosition = moveMotorToPosition;
            this.GetMotorPositionsUnits = getMotorPositionsUnits;
            this.MoveMotorToPositionUnits = moveMotorToPositionUnits;
        }

        /// <summary>
        /// Leaves Master and all four delegates null, so the operations below need the other
        /// constructor to have supplied them.
        /// </summary>
        public SavedMotorPositionsService()
        {
        }

        public void AddNewSavedPosition(SavedMotorPosition position)
        {
            // This will allow us to modify existing ones as well as add new ones.
            var toRemove = Master.Positions.Where(x => x.GUID == position.GUID).FirstOrDefault();
            Master.Positions.Remove(toRemove);

            // A blank GUID is never stored, though any entry that carried the same blank GUID has
            // just been removed.
            if (!string.IsNullOrWhiteSpace(position.GUID))
            {
                Master.Positions.Add(position);
            }
        }

        public void DeleteSavedPosition(string GUID)
        {
            // Only the first entry with this GUID is found and removed.
            var toRemove = Master.Positions.Where(x => x.GUID == GUID).FirstOrDefault();
            Master.Positions.Remove(toRemove);
        }

        public List<SavedMotorPosition> GetAllSavedPostions()
        {
            // Returns a new list, so callers can reorder or trim it without touching Master; the
            // position objects themselves are shared.
            return Master.Positions.ToList();
        }

        public string AddCurrentPositionAsSaved(SmallSavedMotorPosition position)
        {
            if(string.IsNullOrWhiteSpace(position.Name))
            {
                throw RestFault.Create("No position name given.", HttpStatusCode.BadRequest);
            }

            if(string.IsNullOrWhiteSpace(position.Folder))
            {
                // A missing folder falls back to "Default" on the caller's object as well as on
                // the new entry.
                position.Folder = "Default";
            }

            var newPos = new SavedMotorPosition();
            newPos.Name = position.Name;
            newPos.Folder = position.Folder;

            // Both the raw and the unit readings are captured, so the entry can be replayed either
            // way depending on its UsePositionsInUnits setting.
            foreach (var item in GetMotorPositions())
            {
                newPos.MotorPositions.Add(item.Key, item.Value);
            }

            foreach (var item in GetMotorPositionsUnits())
            {
                newPos.MotorPositionsUnits.Add(item.Key, item.Value);
            }

            Master.Positions.Add(newPos);

            return newPos.GUID;
        }

        public void MoveMotorsToPosition(string GUID)
        {
            var toSetTo = Master.Positions.Where(x => x.GUID == GUID).FirstOrDefault();
            // An unknown GUID moves nothing and reports nothing.
            if (toSetTo != null)
            {
                // UsePositionsInUnits picks one stored set; motors then move one delegate call at
                // a time in that set's order.
                if (toSetTo.UsePositionsInUnits)
                {
                    foreach (var item in toSetTo.MotorPositionsUnits)
                    {
                        MoveMotorToPositionUnits(item.Key, item.Value);
                    }
                }
                else
                {
                    foreach (var item in toSetTo.MotorPositions)
                    {
                        MoveMotorToPosition(item.Key, item.Value);
                    }
                }
            }
        }

        public MoveMotorFilterInfo GetMotorsToMoveOrNotFilter()
        {
            var res = new MoveMotorFilterInfo();
            res.IsFilterEnabled = this.Master.UseMotorFilter;

            foreach (var item in this.Master.MotorsToMoveFilter)
            {
                res.MoveMotorOrNotFilters.Add(item);
            }

            return res;
        }

        public void SetMotorsToMoveOrNotFilter(MoveMotorFilterInfo filter)
        {
            // Clearing first makes the given list replace, not extend, the stored filters.
            Master.MotorsToMoveFilter.Clear();
            filter.MoveMotorOrNotFilters.ForEach(f => Master.MotorsToMoveFilter.Add(f));

            Master.UseMotorFilter = filter.IsFilterEnabled;
        }
    }
}
