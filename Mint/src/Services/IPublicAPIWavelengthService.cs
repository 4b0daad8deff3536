/*
 * Public HTTP interface for choosing and setting the output wavelength. A client can first ask
 * GetPossibleOutputsForWavelength or GetExpandedInteractions what can be reached, then call
 * SetWavelength or SetWavelengthUsingAnyInteraction. It then polls GetOutput while
 * IsWavelengthSettingInProgress is true. When GetOutput reports IsWaitingForUserAction, the client
 * must call FinishWavelengthSettingAfterUserActions to complete the setting. The operation
 * descriptions use Markdown tables to document request and response fields.
 */
using Mint.OpticalSystem;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Mint.Abstractions;
using System.ComponentModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceContract]
    public interface IPublicAPIWavelengthService
    {
        [OperationContract]
        [WebGet(UriTemplate = "/OpticalSystemData")]
        [Description("Gets information about current and last set wavelength and some additional info.")]
        OpticalSystemData GetOpticalSystemData();

        /// <summary>
        /// While a setting is in progress this returns the target, so a value equal to the request
        /// does not mean the motors have arrived; GetOutput shows that.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/Output/Wavelength")]
        [Description("Gets current output wavelength. If wavelength setting is in progress returns target wavelength.")]
        double GetOutputWavelength();

        /// <summary>
        /// Follows the same rule as the wavelength getter: the target interaction is returned while
        /// a setting is in progress.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/Output/Interaction")]
        [Description("Gets current output interaction string. If wavelength setting is in progress returns target wavelengths interaction.")]
        string GetOutputInteraction();

        /// <summary>
        /// Returns the full OutputData documented in the table below, including the flags a client
        /// polls during and after a wavelength change.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/Output")]
        [Description(@"Gets current output information (wavelength, interaction, calculated motor positions and so on). 

\#### Returned properties

| Name    |   Explanation    | 
|:----------:|:-------------:|
|  Interaction| Currently used interaction. NON if wavelength is not set.|
|  Wavelength| Currently set wavelength. -1 if wavelength is not set.|
|  IsWavelengthStrict| True if all motors positions match calibration exactly.|
|  IsWavelengthSettingInProgress| True if wavelength is being set now. This includes both motor movement and user actions (if any).|
|  WavelengthSettingCompletionPart| If IsWavelengthSettingInProgress==true indicates completion of motor movement. Range is 0-1.0.|
|  IsWaitingForUserAction| True if motors have been moved to their target positions and user has to perform manual operations. Call /FinishWavelengthSettingAfterUserActions after these operations are completed by user.|
|  IsUserActionCompleted| True if required user operations have been completed and confirmed bu user (using /FinishWavelengthSettingAfterUserActions).|
|  Messages| Messages with instructions/images to user.|
")]
        OutputData GetOutput();

        /// <summary>
        /// Lists expandable interactions in their simple form together with calibration ranges,
        /// which helps a client choose a simple Interaction string for SetWavelength.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/ExpandedInteractions")]
        [Description("Gets all interactions with their calibration ranges in current optical configuration expanded to simple representation.")]
        List<BasicInteractionInfo> GetExpandedInteractions();

        /// <summary>
        /// Needed only when SetWavelength reported WillRequireUserActions; the options body decides
        /// whether the shutter is reopened.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/FinishWavelengthSettingAfterUserActions", Method = "PUT")]
        [Description(@"Client application should call this method after wavelength has been set and user's manual operations are completed. 
            This method needs to be called only if setting wavelength required actions by user.
\#### Parameters


| Parameter   |      Explanation      | 
|:----------:|:-------------:|
|  RestoreShutter| If set to true and shutter was open before setting wavelength it will be opened again.|
")]
        bool FinishWavelengthSettingAfterUserActions(FinishSettingWavelengthOptions options);

        /// <summary>
        /// The body carries the interaction, the wavelength and the options. IsSuccess should be
        /// checked before polling GetOutput, since a false result comes with an ErrorMessage
        /// instead.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SetWavelength", Method = "PUT")]
        [Description(@"
Sets new wavelength. 
\#### Parameters


| Parameter    |   Explanation    | 
|:----------:|:-------------:|
|  **Interaction**| Simple interaction string (SH-SIG) or expandable (#-SIG). Use * to match use all interactions.|
|  **Wavelength**| Wavelength to set in nanometers.|
|  IgnoreSeparation|If set to true separation configuration won't be used (includes both motors and messages).|
|  DontTouchShutterOnInteractionChange| Leaves shutter opened while setting wavelength, unless there are new messages to user.|
|  SetForBackground| If set to true position of one motor is modified as configured in calibration to measure background radiation power.|
|  Priorities|(Can be ignored if Interaction is in in simple representation.) Priorities will be used to select interaction if there are more than one way to set wavelength using supplied Interaction.|

\#### Returned properties


| Name    |   Explanation    | 
|:----------:|:-------------:|
|  **IsSuccess**| True if requested wavelength can be set.|
|  ErrorMessage|If IsSuccess is false, contains reason why wavelength can not be set.|
|  Messages|All messages for user. New messages (compared with previous output) have property IsNew set to true.|
|  WillRequireUserActions| True if user will have to perform manual operations after motors are in positons for requested wavelength.|

")]
        WavelengthCalculationResult SetWavelength(WavelengthDataSingleInteraction wavelengthData);

        /// <summary>
        /// Takes the wavelength as a bare double in the request body, with no interaction string or
        /// options.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SetWavelengthUsingAnyInteraction", Method = "PUT")]
        [Description("Sets new wavelength. Any of the possible interactions that support this wavelength will be used. If you need extra options use method SetWavelength.")]
        WavelengthCalculationResult SetWavelengthUsingAnyInteraction(double wavelength);

        /// <summary>
        /// Uses POST with the wavelength as a bare double body and returns one
        /// WavelengthCalculationResult for each possible way to set it.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/PossibleOutputsForWavelength", Method = "POST")]
        [Description("Gets all possible ways to set specific wavelength.")]
        List<WavelengthCalculationResult> GetPossibleOutputsForWavelength(double wavelength);
    }
}
