namespace Mint.ServiceClients
{

	[System.CodeDom.Compiler.GeneratedCodeAttribute("linqpad temp script", "1.0.0.0")]
	public class MotorsServiceRestSharpClient : RestSharpHelper, Mint.Services.IMotorsService
	{
		public MotorsServiceRestSharpClient(string url)
			: base(url)
		{

		}

		public MotorsServiceRestSharpClient()
		{
		}

		public Mint.Services.MotorsData GetAllProperties()
		{
			var request = new RestSharp.RestRequest("/", RestSharp.Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.MotorsData>(request, null);
		}

		public Mint.Services.MotorsDataLean GetPropertiesThatChangeOften()
		{
			var request = new RestSharp.RestRequest("/PropertiesThatChangeOften", RestSharp.Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.MotorsDataLean>(request, null);
		}

		public Mint.Services.MotorData GetMotor(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"?id={motorIndex}", RestSharp.Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.MotorData>(request, null);
		}

		public Mint.Services.Topas3MotorBoardsStatus GetTopas3BoardsStatus()
		{
			var request = new RestSharp.RestRequest("/BoardsStatus", RestSharp.Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.Topas3MotorBoardsStatus>(request, null);
		}

		public bool GetMotorIsMoving(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/IsMoving" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_bool(request, null);
		}

		public Mint.Services.NamedMotorPositionData GetMotorNamedPositions(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/NamedPositions" + $"?id={motorIndex}", RestSharp.Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.NamedMotorPositionData>(request, null);
		}

		public int GetMotorStepDivision(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/StepDivision" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_int(request, null);
		}

		public int GetTargetPosition(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/TargetPosition" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_int(request, null);
		}

		public double GetMotorTargetPositionInUnits(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/TargetPositionInUnits" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_double(request, null);
		}

		public double GetMotorTargetPositionInSuperUnits(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/TargetPositionInSuperUnits" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_double(request, null);
		}

		public string GetMotorTitle(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/Title" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_string(request, null);
		}

		public int GetActualPosition(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/ActualPosition" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_int(request, null);
		}

		public double GetActualPositionInUnits(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/ActualPositionInUnits" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_double(request, null);
		}

		public bool GetMotorIsLeftSwitchPressed(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/IsLeftSwitchPressed" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_bool(request, null);
		}

		public bool GetMotorIsRightSwitchPressed(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/IsRightSwitchPressed" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_bool(request, null);
		}

		public int GetMotorAcceleration(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/Acceleration" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_int(request, null);
		}

		public int GetMotorCurrent(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/Current" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_int(request, null);
		}

		public int GetMotorMaximalVelocity(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/MaximalVelocity" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_int(request, null);
		}

		public int GetMotorMaximalPosition(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/MaximalPosition" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_int(request, null);
		}

		public double GetMotorMaximalPositionInUnits(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/MaximalPositionInUnits" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_double(request, null);
		}

		public double GetMotorMinimalPositionInUnits(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/MinimalPositionInUnits" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_double(request, null);
		}

		public int GetMotorMinimalVelocity(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/MinimalVelocity" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_int(request, null);
		}

		public string GetMotorUnitName(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/UnitName" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_string(request, null);
		}

		public double GetMotorAffix(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/Affix" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_double(request, null);
		}

		public double GetMotorFactor(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/Factor" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_double(request, null);
		}

		public bool GetMotorIsHoming(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/IsHoming" + $"?id={motorIndex}", RestSharp.Method.GET);
			return MakeRequestWithReturn_bool(request, null);
		}

		public Mint.Services.MotorHomingProcedureResult GetMotorLastHomingResult(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/LastHomingProcedureResult" + $"?id={motorIndex}", RestSharp.Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.MotorHomingProcedureResult>(request, null);
		}

		public void SetMotorIsFrozen(int motorIndex, bool value)
		{
			var request = new RestSharp.RestRequest($"/IsFrozen" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorSuperUnitsParameters(int motorIndex, Mint.Abstractions.MotorSuperUnits value)
		{
			var request = new RestSharp.RestRequest($"/SuperUnitsCalculator" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void AddNamedMotorPosition(int motorIndex, Mint.Abstractions.NamedMotorPosition position)
		{
			var request = new RestSharp.RestRequest($"/NamedPositions" + $"?id={motorIndex}", RestSharp.Method.POST);
			MakeVoidRequest(request, position);
		}

		public void OverwriteNamedMotorPositions(int motorIndex, Mint.Services.NamedMotorPositionData positions)
		{
			var request = new RestSharp.RestRequest($"/NamedPositions" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, positions);
		}

		public void DeleteNamedMotorPosition(int motorIndex, string positionName)
		{
			var request = new RestSharp.RestRequest($"/NamedPositions" + $"?id={motorIndex}", RestSharp.Method.DELETE);
			MakeVoidRequest(request, positionName);
		}

		public void OverwriteForbiddenMotorPositionRanges(int motorIndex, Mint.Services.ForbiddenMotorPositionRangeData positions)
		{
			var request = new RestSharp.RestRequest($"/ForbiddenRanges" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, positions);
		}

		public void SetMotorStepDivision(int motorIndex, int value)
		{
			var request = new RestSharp.RestRequest($"/StepDivision" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorReverseDirection(int motorIndex, bool value)
		{
			var request = new RestSharp.RestRequest($"/ReverseDirection" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorTitle(int motorIndex, string value)
		{
			var request = new RestSharp.RestRequest($"/Title" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorRequiredAccessLevel(int motorIndex, int value)
		{
			var request = new RestSharp.RestRequest($"/RequiredAccessLevel" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorLongTitle(int motorIndex, string value)
		{
			var request = new RestSharp.RestRequest($"/LongTitle" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetForbiddenRangesGeneratorMargin(int motorIndex, double value)
		{
			var request = new RestSharp.RestRequest($"/ForbiddenRangesGeneratorMargin" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetTargetPosition(int motorIndex, int value)
		{
			var request = new RestSharp.RestRequest($"/TargetPosition" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetTargetPositionRelative(int motorIndex, int value)
		{
			var request = new RestSharp.RestRequest($"/TargetPositionRelative" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetTargetPositionInUnits(int motorIndex, double value)
		{
			var request = new RestSharp.RestRequest($"/TargetPositionInUnits" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetTargetPositionInSuperUnits(int motorIndex, double value)
		{
			var request = new RestSharp.RestRequest($"/TargetPositionInSuperUnits" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorAcceleration(int motorIndex, int value)
		{
			var request = new RestSharp.RestRequest($"/Acceleration" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorCurrent(int motorIndex, int value)
		{
			var request = new RestSharp.RestRequest($"/Current" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorMaximalVelocity(int motorIndex, int value)
		{
			var request = new RestSharp.RestRequest($"/MaximalVelocity" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorMinimalVelocity(int motorIndex, int value)
		{
			var request = new RestSharp.RestRequest($"/MinimalVelocity" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorUnitName(int motorIndex, string value)
		{
			var request = new RestSharp.RestRequest($"/UnitName" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorBacklashCompensationSize(int motorIndex, int value)
		{
			var request = new RestSharp.RestRequest($"/BacklashCompensationSize" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorAffix(int motorIndex, double value)
		{
			var request = new RestSharp.RestRequest($"/Affix" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorFactor(int motorIndex, double value)
		{
			var request = new RestSharp.RestRequest($"/Factor" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorZeroOffset(int motorIndex, int value)
		{
			var request = new RestSharp.RestRequest($"/ZeroOffset" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorMaximalPosition(int motorIndex, int value)
		{
			var request = new RestSharp.RestRequest($"/MaximalPosition" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void StartMotorHoming(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/Home" + $"?id={motorIndex}", RestSharp.Method.POST);
			MakeVoidRequest(request, null);
		}

		public void StartAllMotorHoming()
		{
			var request = new RestSharp.RestRequest($"/HomeAll", RestSharp.Method.POST);
			MakeVoidRequest(request, null);
		}

		public void StopMotorHoming(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/StopHoming" + $"?id={motorIndex}", RestSharp.Method.POST);
			MakeVoidRequest(request, null);
		}

		public void StopMotor(int motorIndex)
		{
			var request = new RestSharp.RestRequest($"/Stop" + $"?id={motorIndex}", RestSharp.Method.POST);
			MakeVoidRequest(request, null);
		}

		public void StopAllMotors()
		{
			var request = new RestSharp.RestRequest($"/StopAll", RestSharp.Method.POST);
			MakeVoidRequest(request, null);
		}

		public void SetMotorUseTwoSidedBacklashCompensation(int motorIndex, bool value)
		{
			var request = new RestSharp.RestRequest($"/UseTwoSidedBacklashCompensation" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetMotorResetUponLaunch(int motorIndex, bool value)
		{
			var request = new RestSharp.RestRequest($"/ResetMotorOnLaunch" + $"?id={motorIndex}", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("linqpad temp script", "1.0.0.0")]
	public class OpticalConfigurationSystemServiceRestSharpClient : ConfigurationSystemServiceRestSharpClient, Mint.Services.IOpticalConfigurationSystemService
	{
		public OpticalConfigurationSystemServiceRestSharpClient(string url)
			: base(url)
		{

		}

		public OpticalConfigurationSystemServiceRestSharpClient()
		{
		}
	}

	public class DotNetSerializer : RestSharp.Deserializers.IDeserializer, RestSharp.Serializers.ISerializer
	{
		public string ContentType { get; set; } = "application/json";
		public string RootElement { get; set; }
		public string Namespace { get; set; }
		public string DateFormat { get; set; }
		public T Deserialize<T>(RestSharp.IRestResponse response)
		{
			return (T)DeSerializeInner(response.Content, typeof(T));
		}

		public string Serialize(object obj)
		{
			return SerializeInner(obj);
		}

		public string SerializeInner(object instance)
		{

			using (var ms = new System.IO.MemoryStream())
			{
				using (var writer = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonWriter(ms, System.Text.Encoding.UTF8, true, true, "  "))
				{
					var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(instance.GetType(), KnownTypes(instance.GetType()));
					serializer.WriteObject(writer, instance);
					writer.Flush();
					return System.Text.Encoding.UTF8.GetString(ms.ToArray());
				}
			}
		}
		public object DeSerializeInner(string json, System.Type type)
		{
			using (var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
			{
				ms.Position = 0;
				var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(type, KnownTypes(type));
				return serializer.ReadObject(ms);
			}
		}

		/// <summary>
		/// The data contracts of the type's assembly that load: the assembly's WPF types don't under Mono.
		/// </summary>
		private static System.Collections.Generic.IEnumerable<System.Type> KnownTypes(System.Type type)
		{
			System.Type[] types;
			try
			{
				types = type.Assembly.GetTypes();
			}
			catch (System.Reflection.ReflectionTypeLoadException e)
			{
				types = e.Types;
			}
			return System.Linq.Enumerable.Where(types, t => t != null && !t.ContainsGenericParameters && t.IsDefined(typeof(System.Runtime.Serialization.DataContractAttribute), false));
		}
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("linqpad temp script", "1.0.0.0")]
	public class SavedMotorPositionsServiceRestSharpClient : RestSharpHelper, Mint.Services.ISavedMotorPositionsService
	{
		public SavedMotorPositionsServiceRestSharpClient(string url)
			: base(url)
		{

		}

		public SavedMotorPositionsServiceRestSharpClient()
		{
		}

		/// <summary>
		/// Get all saved postions
		/// </summary>
		public System.Collections.Generic.List<Mint.Abstractions.SavedMotorPosition> GetAllSavedPostions()
		{
			var request = new RestSharp.RestRequest("/Positions", RestSharp.Method.GET);
			return this.MakeRequestWithReturn<System.Collections.Generic.List<Mint.Abstractions.SavedMotorPosition>>(request, null);
		}

		public void AddNewSavedPosition(Mint.Abstractions.SavedMotorPosition position)
		{
			var request = new RestSharp.RestRequest($"/Positions", RestSharp.Method.POST);
			MakeVoidRequest(request, position);
		}

		/// <summary>
		/// Save current motors positions, moving the motor can be filtered using method SetMotorsToMoveOrNotFilter.
		/// </summary>
		public string AddCurrentPositionAsSaved(Mint.Abstractions.SmallSavedMotorPosition position)
		{
			var request = new RestSharp.RestRequest("/SaveCurrent", RestSharp.Method.POST);
			return MakeRequestWithReturn_string(request, position);
		}

		/// <summary>
		/// Move motors to given posstion
		/// </summary>
		public void MoveMotorsToPosition(string GUID)
		{
			var request = new RestSharp.RestRequest($"/MoveMotorsToPosition", RestSharp.Method.PUT);
			MakeVoidRequest(request, GUID);
		}

		/// <summary>
		/// Delete saved position
		/// </summary>
		public void DeleteSavedPosition(string GUID)
		{
			var request = new RestSharp.RestRequest($"/Positions", RestSharp.Method.DELETE);
			MakeVoidRequest(request, GUID);
		}

		/// <summary>
		/// Get a filter that is used when saving and restoring positions
		/// </summary>
		public Mint.Abstractions.MoveMotorFilterInfo GetMotorsToMoveOrNotFilter()
		{
			var request = new RestSharp.RestRequest("/PositionFilter", RestSharp.Method.GET);
			return this.MakeRequestWithReturn<Mint.Abstractions.MoveMotorFilterInfo>(request, null);
		}

		/// <summary>
		/// Set a filter that is used when saving and restoring positions
		/// </summary>
		public void SetMotorsToMoveOrNotFilter(Mint.Abstractions.MoveMotorFilterInfo filter)
		{
			var request = new RestSharp.RestRequest("/PositionFilter", RestSharp.Method.POST);
			MakeVoidRequest(request, filter);
		}
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("linqpad temp script", "1.0.0.0")]
	public class SeparationConfigurationSystemServiceRestSharpClient : ConfigurationSystemServiceRestSharpClient, Mint.Services.ISeparationConfigurationSystemService
	{
		public SeparationConfigurationSystemServiceRestSharpClient(string url)
			: base(url)
		{

		}

		public SeparationConfigurationSystemServiceRestSharpClient()
		{
		}

		/// <summary>
		/// Get image data
		/// </summary>
		public System.IO.Stream GetImage(string name)
		{
			var request = new RestSharp.RestRequest($"/Images/" + name, RestSharp.Method.GET);
			return MakeRequestWithReturn_stream(request, null);
		}

		/// <summary>
		/// Get list of available images
		/// </summary>
		public System.Collections.Generic.List<string> GetImages()
		{
			var request = new RestSharp.RestRequest($"/Images", RestSharp.Method.GET);
			return this.MakeRequestWithReturn<System.Collections.Generic.List<string>>(request, null);
		}

		/// <summary>
		/// Upload new image
		/// </summary>
		public string UploadImage(System.IO.Stream stream)
		{
			var request = new RestSharp.RestRequest($"/Image", RestSharp.Method.PUT);
			return MakeRequestWithReturn_string(request, stream);
		}

		/// <summary>
		/// Rename existing image
		/// </summary>
		public void RenameImage(Mint.Services.OldNameNewName names)
		{
			var request = new RestSharp.RestRequest($"/RenameImage", RestSharp.Method.POST);
			MakeVoidRequest(request, names);
		}

		/// <summary>
		/// Delete existing image
		/// </summary>
		public void DeleteImage(string name)
		{
			var request = new RestSharp.RestRequest($"/Image/" + name, RestSharp.Method.DELETE);
			MakeVoidRequest(request, null);
		}

		public string GetImagesSHA()
		{
			var request = new RestSharp.RestRequest($"/ImagesConfigurationGUID", RestSharp.Method.GET);
			return MakeRequestWithReturn_string(request, null);
		}
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("linqpad temp script", "1.0.0.0")]
	public class ShutterInterlockServiceRestSharpClient : RestSharpHelper, Mint.Services.IShutterInterlockService
	{
		public ShutterInterlockServiceRestSharpClient(string url)
			: base(url)
		{

		}

		public ShutterInterlockServiceRestSharpClient()
		{
		}

		public bool GetIsShutterOpen()
		{
			var request = new RestSharp.RestRequest($"/IsShutterOpen", RestSharp.Method.GET);
			return MakeRequestWithReturn_bool(request, null);
		}

		public Mint.Abstractions.ShutterInterlockState GetState()
		{
			var request = new RestSharp.RestRequest($"/State", RestSharp.Method.GET);
			return this.MakeRequestWithReturn<Mint.Abstractions.ShutterInterlockState>(request, null);
		}

		public bool GetIsInterlockopen()
		{
			var request = new RestSharp.RestRequest($"/IsInterlockOpen", RestSharp.Method.GET);
			return MakeRequestWithReturn_bool(request, null);
		}

		public void SetOpenCloseShutter(bool open)
		{
			var request = new RestSharp.RestRequest($"/OpenCloseShutter", RestSharp.Method.PUT);
			MakeVoidRequest(request, open);
		}

		public void SetShutterOpen()
		{
			var request = new RestSharp.RestRequest($"/OpenShutter", RestSharp.Method.PUT);
			MakeVoidRequest(request, null);
		}

		public void SetShutterClose()
		{
			var request = new RestSharp.RestRequest($"/CloseShutter", RestSharp.Method.PUT);
			MakeVoidRequest(request, null);
		}

		public void SetOpenCloseIndexedShutter(Mint.Abstractions.IndexedShutterMinimalState target)
		{
			var request = new RestSharp.RestRequest($"/OpenCloseShutter", RestSharp.Method.PUT);
			MakeVoidRequest(request, target);
		}

		public void CloseLaserOutputBeforeChangingShutter(bool value)
		{
			var request = new RestSharp.RestRequest($"/CloseLaserOutputBeforeChangingShutter", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public Mint.Abstractions.ShutterWithLaserOutputState GetOutputControlWithLaserState()
		{
			var request = new RestSharp.RestRequest($"/OutputControlWithLaserState", RestSharp.Method.GET);
			return this.MakeRequestWithReturn<Mint.Abstractions.ShutterWithLaserOutputState>(request, null);
		}

		public void StartCloseShutterUntilNotice(string value)
		{
			var request = new RestSharp.RestRequest($"/StartCloseShutterUntilNotice", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void EndCloseShutterUntilNotice(string value)
		{
			var request = new RestSharp.RestRequest($"/EndCloseShutterUntilNotice", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void SetSharedShutterKey(Mint.Abstractions.SharedShutterControlData value)
		{
			var request = new RestSharp.RestRequest($"/SetSharedShutterKey", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}

		public void ClearSharedShutterKey(Mint.Abstractions.SharedShutterControlData value)
		{
			var request = new RestSharp.RestRequest($"/ClearSharedShutterKey", RestSharp.Method.PUT);
			MakeVoidRequest(request, value);
		}
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("linqpad temp script", "1.0.0.0")]
	public partial class SmoothWavelengthSetterServiceRestSharpClient : RestSharpHelper, Mint.Services.ISmoothWavelengthSetterService
	{
		public SmoothWavelengthSetterServiceRestSharpClient(string url)
			: base(url)
		{

		}

		public SmoothWavelengthSetterServiceRestSharpClient()
		{
		}
	}

}
