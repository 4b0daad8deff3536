/*
 * Declares the WCF REST contract for the optical output. It reads the current wavelength and
 * interaction, sets a new output, checks beforehand whether an output can be set, and converts
 * between signal and idler wavelengths. An output can be set with an interaction pattern, where *
 * matches all interactions, or with a list of simple interactions used in priority order.
 * /Output/Messages returns manual operation instructions, and /FinishOutputSettingAfterUserActions
 * takes options for finishing a setting after such user actions. Members marked Obsolete keep
 * their OperationContract and routes; the attribute only makes C# callers get a compiler warning.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Mint.Abstractions;
using Mint.OpticalSystem;
using System.ComponentModel;


namespace Mint.Services
{
    [ServiceContract]
    public interface IWavelengthService
    {
        /// <summary>
        /// /Info returns the broad OpticalSystemData, /Output returns OutputData, and the
        /// wavelength and interaction routes each return one field.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/Info")]
        [Description("Gets Information about current and last set wavelength and some additional info.")]
        OpticalSystemData GetOpticalSystemData();


        /// <summary>
        /// While a setting is in progress these reads report the target, so they alone cannot show
        /// whether the setting has finished.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/Output/Wavelength")]
        [Description("Gets current output wavelength. If wavelength setting is in progress returns target wavelength.")]

        double GetOutputWavelength();

        [OperationContract]
        [WebGet(UriTemplate = "/Output/Interaction")]
        [Description("Gets current output interaction string. If wavelength setting is in progress returns target wavelengths interaction.")]

        string GetOutputInteraction();

        [OperationContract]
        [WebGet(UriTemplate = "/Output/Messages")]
        [Description("Gets list of seperation system messages. These are manual operation instructions.")]
        List<MessageData> GetMessages();

        [OperationContract]
        [WebGet(UriTemplate = "/Output")]
        [Description("Gets current output information.")]
        OutputData GetOutput();

        [OperationContract]
        [WebGet(UriTemplate = "/ExpandedInteractions")]
        [Description("Gets all interactions in current optical configuration expanded to simple representation.")]
        List<BasicInteractionInfo> GetExpandedInteractions();

        /// <summary>
        /// No Description is given. The options come from the PUT body, and the only outcome
        /// returned is a bool.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/FinishOutputSettingAfterUserActions", Method = "PUT")]
        bool FinishWavelengthSettingAfterUserActions(FinishSettingWavelengthOptions options);


        /// <summary>
        /// The interaction string is a pattern matched against the available interactions, for
        /// example * to match them all. IsSuccess on the returned result shows whether the output
        /// could be set.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Output", Method = "PUT")]
        [Description("Sets new output. Interaction string will be used to find matching interactions. Use * to match use all interactions.")]

        WavelengthCalculationResult SetOutput(WavelengthDataSingleInteraction wavelengthData);

        /// <summary>
        /// The interactions here must be plain names, not filter patterns like those accepted at
        /// /Output. When several could produce the wavelength, their priority order decides which
        /// is used.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/OutputMultipleInteractions", Method = "PUT")]
        [Description("Sets new output. Interactions shoul be simple (i.e. not interactions filters like in /Output). If more than one interaction can be used to set wavelength priority order will used.")]
        WavelengthCalculationResult SetOutputMultipleInteractions(WavelengthDataMultipleInteractions wavelengthData);

        /// <summary>
        /// The four obsolete set variants mirror /Output and /OutputMultipleInteractions. They
        /// either put one motor in a background-measurement position, ignore the separation
        /// configuration, or do both.
        /// </summary>
        [OperationContract]
        [Obsolete]
        [WebInvoke(UriTemplate = "/OutputForBackgroundMeasurement", Method = "PUT")]
        [Description("Sets new output with one motor in special position to measure background power. Interaction string will be used to find matching interactions. Use * to match use all interactions.")]

        WavelengthCalculationResult SetOutputForBackgroundMeasurement(WavelengthDataSingleInteraction wavelengthData);

        [OperationContract]
        [Obsolete]
        [WebInvoke(UriTemplate = "/OutputIgnoreSeparation", Method = "PUT")]
        [Description("Sets new output. Interaction string will be used to find matching interactions. Use * to match use all interactions. Separation conofiguration will be ignored.")]

        WavelengthCalculationResult SetOutputNoSeparation(WavelengthDataSingleInteraction wavelengthData);

        [OperationContract]
        [Obsolete]
        [WebInvoke(UriTemplate = "/OutputForBackgroundMeasurementIgnoreSeparation", Method = "PUT")]
        [Description("Sets new output with one motor in special position to measure background power. Interaction string will be used to find matching interactions. Use * to match use all interactions. Separation conofiguration will be ignored.")]

        WavelengthCalculationResult SetOutputForBackgroundMeasurementNoSeparation(WavelengthDataSingleInteraction wavelengthData);

        [OperationContract]
        [Obsolete]
        [WebInvoke(UriTemplate = "/OutputMultipleInteractionsIgnoreSeparation", Method = "PUT")]
        [Description("Sets new output. Interactions shoul be simple (i.e. not interactions filters like in /Output). If more than one interaction can be used to set wavelength priority order will used. Separation conofiguration will be ignored.")]

        WavelengthCalculationResult SetOutputMultipleInteractionsNoSeparation(WavelengthDataMultipleInteractions wavelengthData);

        /// <summary>
        /// Reports through IsSuccess whether the output can be set with the given interaction.
        /// /CheckIfCanSetOutputs accepts a list of requests and returns a list of results.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/CheckIfCanSetOutput", Method = "PUT")]
        [Description("Checks if wavelength can be set with provided interaction. Interaction string will be used to find matching interactions. Use * to match use all interactions. Returns wavelength calculation result. If .IsSuccess is true wavelength can be set.")]
        WavelengthCalculationResult CheckIfCanSetOutput(WavelengthDataSingleInteraction wavelengthData);

        [OperationContract]
        [WebInvoke(UriTemplate = "/CheckIfCanSetOutputs", Method = "PUT")]
        [Description("Checks if wavelengths can be set with provided interaction. Interaction string will be used to find matching interactions. Use * to match use all interactions. Returns wavelength calculation result. If .IsSuccess is true wavelength can be set.")]
        List<WavelengthCalculationResult> CheckIfCanSetOutputs(List<WavelengthDataSingleInteraction> wavelengthData);

        /// <summary>
        /// No Description is given. The wavelength arrives as a bare double in the POST body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/PossibleOutputs")]
        List<WavelengthCalculationResult> GetPossibleOutputsForWavelength(double wavelength);

        /// <summary>
        /// An entry with no matching wavelength comes back as null, hence the list of nullable
        /// doubles. The ExplicitInteraction forms instead take an IdlerToSigConversion body in both
        /// directions.
        /// </summary>
        [OperationContract]
        [Obsolete]
        [WebInvoke(UriTemplate = "/ConvertSignalToIdler", Method = "PUT")]
        [Description("Finds matching wavelengths in idler interaction. Returns null if no match is found.")]
        List<double?> ConvertSigToIdler(List<double> wavelengths);

        [OperationContract]
        [Obsolete]
        [WebInvoke(UriTemplate = "/ConvertIdlerToSignal", Method = "POST")]
        [Description("Finds matching wavelengths in signal interaction. Returns null if no match is found.")]
        List<double?> ConvertIdlerToSig(List<double> wavelengths);

        [OperationContract]
        [WebInvoke(UriTemplate = "/ConvertSignalToIdlerExplicitInteraction", Method = "PUT")]
        [Description("Finds matching wavelengths in idler interaction. Returns null if no match is found.")]
        List<double?> ConvertSigToIdlerExplicitInteraction(IdlerToSigConversion wavelengths);

        [OperationContract]
        [WebInvoke(UriTemplate = "/ConvertIdlerToSignalExplicitInteraction", Method = "POST")]
        [Description("Finds matching wavelengths in signal interaction. Returns null if no match is found.")]
        List<double?> ConvertIdlerToSigExplicitInteraction(IdlerToSigConversion wavelengths);
    }
}
