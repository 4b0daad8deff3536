using RestSharp.Deserializers;
using RestSharp;
using RestSharp.Serializers;

using System;
using System.Collections.Generic;
using System.IO;

namespace Mint.ServiceClients
{
	[System.CodeDom.Compiler.GeneratedCode("linqpad temp script", "1.0.0.0")]
	public class ConfigurationSourceControlServiceRestSharpClient : RestSharpHelper, Mint.Services.IConfigurationSourceControlService
	{
		public ConfigurationSourceControlServiceRestSharpClient(System.String url) : base(url)
		{
		}

		public ConfigurationSourceControlServiceRestSharpClient()
		{
		}

		public System.String CreateConfigurationRestorePoint(System.String commitMessage)
		{
			var req = new RestRequest("/CreateConfigurationRestorePoint", Method.PUT);
			return this.MakeRequestWithReturn_string(req, commitMessage);
		}

		public void RestoreConfigurationToCommit(Mint.Services.ConfigurationRestoreSettings commitMessage)
		{
			var req = new RestRequest("/RestoreConfigurationToCommit", Method.PUT);
			this.MakeVoidRequest(req, commitMessage);
		}

		public System.IO.Stream GetFullServerConfigurationAsZip(System.String commitSha)
		{
			var req = new RestRequest("/GetFullServerConfigurationAsZip", Method.POST);
			return this.MakeRequestWithReturn_stream(req, commitSha);
		}

		public System.IO.Stream GetFullServerConfigurationAsZip2(System.String commitSha)
		{
			var req = new RestRequest($"/GetFullServerConfigurationAsZip/{commitSha}", Method.GET);
			return this.MakeRequestWithReturn_stream(req, null);
		}

		public System.IO.Stream GetSingleFile(Mint.Services.ConfSourceControlFileID id)
		{
			var req = new RestRequest("/GetSingeFile", Method.POST);
			return this.MakeRequestWithReturn_stream(req, id);
		}

		public Mint.Services.ConfSourceControlHistory GetAllCommitsHistory()
		{
			var req = new RestRequest("/GetAllCommitsHistory", Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.ConfSourceControlHistory>(req, null);
		}

		public Mint.Services.ConfSourceControlCommitFullInfo GetFullCommitInfo(System.String commitSha)
		{
			var req = new RestRequest($"/GetFullCommitInfo/{commitSha}", Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.ConfSourceControlCommitFullInfo>(req, null);
		}

		public Mint.Services.ConfSourceControlCommitFullInfo CompareTwoCommits(System.String BaseCommitSha, System.String BCommitSha)
		{
			var req = new RestRequest($"/CompareTwoCommits/A={BaseCommitSha}&B={BCommitSha}", Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.ConfSourceControlCommitFullInfo>(req, null);
		}

		public Mint.Services.ConfSourceControlCommitFullInfo CompareCommitToCurrentState(System.String commitSha)
		{
			var req = new RestRequest($"/CompareCommitToCurrentState/{commitSha}", Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.ConfSourceControlCommitFullInfo>(req, null);
		}
	}
}

namespace Mint.ServiceClients
{
	[System.CodeDom.Compiler.GeneratedCode("linqpad temp script", "1.0.0.0")]
	public class ConfigurationSystemServiceRestSharpClient : RestSharpHelper, Mint.Services.IConfigurationSystemService
	{
		public ConfigurationSystemServiceRestSharpClient(System.String url) : base(url)
		{
		}

		public ConfigurationSystemServiceRestSharpClient()
		{
		}

		public System.String OverwriteActiveConfiguration(System.IO.Stream stream)
		{
			var req = new RestRequest("/OverwriteActiveConfiguration", Method.PUT);
			return this.MakeRequestWithReturn_string(req, stream);
		}

		public void SetActiveConfiguration(System.String guid)
		{
			var req = new RestRequest("/SetActiveConfiguration", Method.POST);
			this.MakeVoidRequest(req, guid);
		}

		public System.Boolean DeleteConfiguration(System.String guid)
		{
			var req = new RestRequest("/Configuration", Method.DELETE);
			return this.MakeRequestWithReturn_bool(req, guid);
		}

		public void AddNewConfiguration(System.IO.Stream stream)
		{
			var req = new RestRequest("/AddNewConfiguration", Method.POST);
			this.MakeVoidRequest(req, stream);
		}

		public System.String CloneConfiguration(System.String guidOfCOnfigurationToClone)
		{
			var req = new RestRequest("/CloneConfiguration", Method.POST);
			return this.MakeRequestWithReturn_string(req, guidOfCOnfigurationToClone);
		}

		public System.IO.Stream GetActiveConfiguration()
		{
			var req = new RestRequest("/GetActiveConfiguration", Method.POST);
			return this.MakeRequestWithReturn_stream(req, null);
		}

		public System.String GetActiveConfigurationGUID()
		{
			var req = new RestRequest("/ActiveConfigurationGUID", Method.GET);
			return this.MakeRequestWithReturn_string(req, null);
		}

		public System.IO.Stream AvailableConfigurations()
		{
			var req = new RestRequest("/AvailableConfigurations", Method.POST);
			return this.MakeRequestWithReturn_stream(req, null);
		}

		public System.Collections.Generic.List<Mint.Services.SimpleConfigurationInfo> AvailableConfigurationsSimple()
		{
			var req = new RestRequest("/AvailableConfigurations", Method.GET);
			return this.MakeRequestWithReturn<System.Collections.Generic.List<Mint.Services.SimpleConfigurationInfo>>(req, null);
		}

		public System.String ActiveConfigurationHash()
		{
			var req = new RestRequest("/ActiveConfigurationHash", Method.GET);
			return this.MakeRequestWithReturn_string(req, null);
		}
	}
}

namespace Mint.ServiceClients
{
	[System.CodeDom.Compiler.GeneratedCode("linqpad temp script", "1.0.0.0")]
	public class FakeHardwareServiceRestSharpClient : RestSharpHelper, Mint.Services.IFakeHardwareService
	{
		public FakeHardwareServiceRestSharpClient(System.String url) : base(url)
		{
		}

		public FakeHardwareServiceRestSharpClient()
		{
		}

		public void SetFakeInterlockOpenClose(System.Boolean open)
		{
			var req = new RestRequest("/OpenCloseInterlock", Method.PUT);
			this.MakeVoidRequest(req, open);
		}
	}
}

namespace Mint.ServiceClients
{
	[System.CodeDom.Compiler.GeneratedCode("linqpad temp script", "1.0.0.0")]
	public class GeneralInformationServiceRestSharpClient : RestSharpHelper, Mint.Services.IGeneralInformationService
	{
		public GeneralInformationServiceRestSharpClient(System.String url) : base(url)
		{
		}

		public GeneralInformationServiceRestSharpClient()
		{
		}

		public Mint.Services.GeneralInformationData GetGeneralInformation()
		{
			var req = new RestRequest("/GeneralInformation", Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.GeneralInformationData>(req, null);
		}

		[System.ObsoleteAttribute]
		public System.IO.Stream GetFullServerConfigurationAsZip()
		{
			var req = new RestRequest("/WholeConfigurationAsZip", Method.GET);
			return this.MakeRequestWithReturn_stream(req, null);
		}

		public System.IO.Stream EndGetFullServerConfigurationAsZip(System.String preparationIdentifier)
		{
			var req = new RestRequest($"/EndGetFullServerConfigurationAsZip/{preparationIdentifier}", Method.GET);
			return this.MakeRequestWithReturn_stream(req, null);
		}

		public System.String StartGetFullServerConfigurationAsZip()
		{
			var req = new RestRequest("/StartGetFullServerConfigurationAsZip", Method.POST);
			return this.MakeRequestWithReturn_string(req, null);
		}

		public System.Boolean IsReadyFullServerConfigurationAsZip(System.String preparationIdentifer)
		{
			var req = new RestRequest($"/IsReadyGetFullServerConfigurationAsZip/{preparationIdentifer}", Method.GET);
			return this.MakeRequestWithReturn_bool(req, null);
		}

		public System.String GetSerialNumber()
		{
			var req = new RestRequest("/GeneralInformation/SerialNumber", Method.GET);
			return this.MakeRequestWithReturn_string(req, null);
		}

		public Mint.Services.PassTroughCommandReponse MotorBoardPassTrough(Mint.Services.PassTroughCommand command)
		{
			var req = new RestRequest("/MotorBoardPassTrough", Method.POST);
			return this.MakeRequestWithReturn<Mint.Services.PassTroughCommandReponse>(req, command);
		}

		public System.String GetServerName()
		{
			var req = new RestRequest("/GeneralInformation/ServerName", Method.GET);
			return this.MakeRequestWithReturn_string(req, null);
		}

		public System.String GetServerVersion()
		{
			var req = new RestRequest("/GeneralInformation/ServerVersion", Method.GET);
			return this.MakeRequestWithReturn_string(req, null);
		}

		public System.Int32 GetUptime()
		{
			var req = new RestRequest("/GeneralInformation/UpTimeInSeconds", Method.GET);
			return this.MakeRequestWithReturn_int(req, null);
		}

		public Mint.Services.DefaultUserPreferencesData GetDefaultUserPreferences()
		{
			var req = new RestRequest("/DefaultUserPreferences", Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.DefaultUserPreferencesData>(req, null);
		}

		public System.Collections.Generic.List<Mint.Services.GeneralFailure> GetFailures()
		{
			var req = new RestRequest("/Failures", Method.GET);
			return this.MakeRequestWithReturn<System.Collections.Generic.List<Mint.Services.GeneralFailure>>(req, null);
		}

		public System.Collections.Generic.List<Mint.Services.GeneralPurposeMessage> GetMessages()
		{
			var req = new RestRequest("/Messages", Method.GET);
			return this.MakeRequestWithReturn<System.Collections.Generic.List<Mint.Services.GeneralPurposeMessage>>(req, null);
		}

		public System.IO.Stream GetThisRunTracelog()
		{
			var req = new RestRequest("/ThisRunTracelog", Method.POST);
			return this.MakeRequestWithReturn_stream(req, null);
		}

		public void SetDeviceModel(System.String model)
		{
			var req = new RestRequest("/DeviceModel", Method.PUT);
			this.MakeVoidRequest(req, model);
		}

		public void SetNickname(System.String nickname)
		{
			var req = new RestRequest("/Nickname", Method.PUT);
			this.MakeVoidRequest(req, nickname);
		}

		public void FakeFailure(System.String message)
		{
			var req = new RestRequest("/AddFakedFailure", Method.PUT);
			this.MakeVoidRequest(req, message);
		}

		public void ExitApplication()
		{
			var req = new RestRequest("/ExitApplication", Method.PUT);
			this.MakeVoidRequest(req, null);
		}

		public void RestartApplication()
		{
			var req = new RestRequest("/RestartApplication", Method.PUT);
			this.MakeVoidRequest(req, null);
		}

		public System.String SetHardwareConfiguration(System.IO.Stream stream)
		{
			var req = new RestRequest("/SetHardwareConfiguration", Method.PUT);
			return this.MakeRequestWithReturn_string(req, stream);
		}

		public System.String SetHardwareConfiguration_v2(Mint.Configuration.HardwareConfiguration configuration)
		{
			var req = new RestRequest("/SetHardwareConfiguration_v2", Method.PUT);
			return this.MakeRequestWithReturn_string(req, configuration);
		}

		public System.IO.Stream GetHardwareConfiguration()
		{
			var req = new RestRequest("/GetHardwareConfiguration", Method.GET);
			return this.MakeRequestWithReturn_stream(req, null);
		}
	}
}

namespace Mint.ServiceClients
{
	[System.CodeDom.Compiler.GeneratedCode("linqpad temp script", "1.0.0.0")]
	public class LaserServiceRestSharpClient : RestSharpHelper, Mint.Services.ILaserService
	{
		public LaserServiceRestSharpClient(System.String url) : base(url)
		{
		}

		public LaserServiceRestSharpClient()
		{
		}

		public System.Collections.Generic.List<BasicLaserInterface.GeneralPreset> GetPresets()
		{
			var req = new RestRequest("/Presets", Method.GET);
			return this.MakeRequestWithReturn<System.Collections.Generic.List<BasicLaserInterface.GeneralPreset>>(req, null);
		}

		public void GoToStandby()
		{
			var req = new RestRequest("/Standby", Method.POST);
			this.MakeVoidRequest(req, null);
		}

		public void ExecutePreset(System.Int32 index)
		{
			var req = new RestRequest("/ExecutePreset", Method.POST);
			this.MakeVoidRequest(req, index);
		}

		public Mint.Services.FullLaserState GetStatus()
		{
			var req = new RestRequest("/State", Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.FullLaserState>(req, null);
		}

		public void EnableOutput()
		{
			var req = new RestRequest("/EnableOutput", Method.POST);
			this.MakeVoidRequest(req, null);
		}

		public void DisableOutput()
		{
			var req = new RestRequest("/DisableOutput", Method.POST);
			this.MakeVoidRequest(req, null);
		}

		public void SetPulsePickerDivider(System.Int32 value)
		{
			var req = new RestRequest("/PulsePickerDivider", Method.PUT);
			this.MakeVoidRequest(req, value);
		}

		public void SetAttenuatorPercentage(System.Double value)
		{
			var req = new RestRequest("/AttenuatorPercentage", Method.PUT);
			this.MakeVoidRequest(req, value);
		}

		public System.Collections.Generic.List<Mint.Laser.LaserControlConfiguration> GetLasersByIP(System.String customIP)
		{
			var req = new RestRequest("/FindLasersByIP", Method.PUT);
			return this.MakeRequestWithReturn<System.Collections.Generic.List<Mint.Laser.LaserControlConfiguration>>(req, customIP);
		}

		public System.Collections.Generic.List<Mint.Laser.LaserControlConfiguration> GetDefaultLasers()
		{
			var req = new RestRequest("/FindDefaultLasers", Method.GET);
			return this.MakeRequestWithReturn<System.Collections.Generic.List<Mint.Laser.LaserControlConfiguration>>(req, null);
		}

		public void SetActiveLaserConfiguration(Mint.Laser.LaserControlConfiguration laser)
		{
			var req = new RestRequest("/SetupLaser", Method.PUT);
			this.MakeVoidRequest(req, laser);
		}
	}
}
