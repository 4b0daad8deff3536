/*
 * Declares the WCF REST contract for saved motor positions. Clients list, add, replay and delete
 * entries, and each entry is addressed by a GUID string. A separate MoveMotorFilterInfo is read
 * and written through /PositionFilter and is stored apart from the positions themselves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices.ComTypes;
using System.ServiceModel.Web;
using Mint.Abstractions;

namespace Mint.Services
{
    [System.ServiceModel.ServiceContract]
    public interface ISavedMotorPositionsService
    {
        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/Positions")]
        [System.ComponentModel.Description("Gets all saved motor positions.")]

        List<SavedMotorPosition> GetAllSavedPostions();

        /// <summary>
        /// A full SavedMotorPosition is posted in the body. /SaveCurrent instead takes only a
        /// SmallSavedMotorPosition and returns the new entry's GUID, which later move or delete
        /// calls need.
        /// </summary>
        [System.ServiceModel.OperationContract]

        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/Positions", Method = "POST")]
        [System.ComponentModel.Description("Add new postion to saved positions list.")]
        void AddNewSavedPosition(SavedMotorPosition position);


        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/SaveCurrent", Method = "POST")]
        [System.ComponentModel.Description("Add new postion to saved positions list. Returns GUID of it.")]
        string AddCurrentPositionAsSaved(SmallSavedMotorPosition position);


        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/PositionFilter")]
        [System.ComponentModel.Description("Gets saved motor position filter")]
        MoveMotorFilterInfo GetMotorsToMoveOrNotFilter();

        [System.ServiceModel.OperationContract]

        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/PositionFilter", Method = "POST")]
        [System.ComponentModel.Description("Save position filter information")]

        void SetMotorsToMoveOrNotFilter(MoveMotorFilterInfo filter);


        /// <summary>
        /// The GUID is not in the UriTemplate, so WCF reads it from the request body. The DELETE on
        /// /Positions works the same way; it shares its path with the list and add operations and
        /// differs from them only by verb.
        /// </summary>
        [System.ServiceModel.OperationContract]

        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/MoveMotorsToPosition", Method = "PUT")]
        [System.ComponentModel.Description("Move motors to positions as saved.")]
        void MoveMotorsToPosition(string GUID);


        [System.ServiceModel.OperationContract]
        [System.ServiceModel.Web.WebInvoke(UriTemplate = "/Positions", Method = "DELETE")]
        [System.ComponentModel.Description("Delete existing saved position")]
        void DeleteSavedPosition(string GUID);
    }
}
