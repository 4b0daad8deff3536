/*
 * Exposes the server's status, configuration and control operations as a single-instance WCF
 * service, reading and changing state through the MintServer.Default object on every call. The
 * configuration folder can be downloaded as a zip in one call, or in three steps: Start returns a
 * GUID, IsReady is polled, and End returns the archive. Those three steps are linked only by the
 * temp file name derived from the GUID and by the shared FinishedZipPreparations list. Setting a
 * hardware configuration validates it, saves and commits it, then disposes and relaunches the
 * server shortly after replying.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Mint.Abstractions.Generic;
using Mint.ApplicationRelated.Logging;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Hardware.EthMotorBoardV0;
using Newtonsoft.Json;
using Serilog;

namespace Mint.Services
{
    /// <summary>
    /// Single instance mode means one object serves every client, so FinishedZipPreparations is
    /// shared by all callers. With no synchronization context, operations do not run on the UI
    /// thread, which is why RunOnUiThread exists.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false,
        IncludeExceptionDetailInFaults = true)]
    public class GeneralInformationService : IGeneralInformationService
    {
        /// <summary>
        /// Holds GUID strings of archives that are fully written. Start's background task adds an
        /// entry, and End's cleanup removes it about 60 seconds after the bytes are read.
        /// </summary>
        private List<string> FinishedZipPreparations { get; } = new List<string>();


        /// <summary>
        /// Resolved on each access instead of being cached in a field.
        /// </summary>
        private MintServer Server => MintServer.Default;

        public DefaultUserPreferencesData GetDefaultUserPreferences()
        {
            return Server.DefaultUserPreferences;
        }

        /// <summary>
        /// Zips the configuration folder into a uniquely named temp file and reads it fully into
        /// memory. The finally block deletes the file even if zipping or reading throws.
        /// </summary>
        public Stream GetFullServerConfigurationAsZip()
        {
            var guid = Guid.NewGuid();
            var fileName = guid.ToString();
            var outputTempFile = TempZipFileFromGUID(fileName);

            // File.Delete ignores a missing file; this clears any leftover because
            // CreateFromDirectory throws when the destination already exists.
            File.Delete(outputTempFile);
            try
            {
                ZipFile.CreateFromDirectory(ApplicationFolders.ConfigurationFolder, outputTempFile);

                return File.ReadAllBytes(outputTempFile).ToStream();
            }
            finally
            {
                File.Delete(outputTempFile);
            }
        }

        /// <summary>
        /// When the motor service is a mixed one, the first EthMotorBoardServiceV0 among its
        /// services is used. Any other hardware type, or a mixed service without one, yields
        /// BadRequest.
        /// </summary>
        public PassTroughCommandReponse MotorBoardPassTrough(PassTroughCommand command)
        {
            var hardware = Server.MotorFullService;
            switch (hardware)
            {
                case MixedHardwareMotorsService mixed:
                {
                    var eth = mixed.Services
                        .FirstOrDefault(d => d is EthMotorBoardServiceV0);
                    if (eth == null)
                        throw RestFault.Create(HttpStatusCode.BadRequest);
                    return SendCommandToEthBoard(command, eth as EthMotorBoardServiceV0);
                }
                case EthMotorBoardServiceV0 eth:
                {
                    return SendCommandToEthBoard(command, eth);
                }
            }

            throw RestFault.Create(HttpStatusCode.BadRequest);
        }

        private static PassTroughCommandReponse SendCommandToEthBoard(PassTroughCommand command,
            EthMotorBoardServiceV0 eth)
        {
            var cmd = command;
            EthTopasBoard board;
            // A blank Target is accepted only when exactly one board exists. Otherwise the target
            // must equal a key's ToString, so a blank target with two boards goes through the key
            // comparison.
            if (string.IsNullOrWhiteSpace(cmd.Target) && eth.GetBoards().Count == 1)
                board = eth.GetBoards().First().Value;
            else
                board = eth.GetBoards().FirstOrDefault(d => d.Key.ToString() == cmd.Target).Value;

            // When no key matches, FirstOrDefault returns a default pair whose Value is null, and
            // the caller gets TargetFound = false rather than a fault.
            if (board == null)
                return new PassTroughCommandReponse
                {
                    TargetFound = false
                };

            var response = board.RawCommand(cmd.Command);

            return new PassTroughCommandReponse
            {
                Reponse = response,
                TargetFound = true
            };
        }

        /// <summary>
        /// Start and End both build the path from the same GUID string, which is how End finds the
        /// archive Start wrote.
        /// </summary>
        private string TempZipFileFromGUID(string guid)
        {
            return Path.Combine(ApplicationFolders.TempFolder, $"WholeCongfigurationZip{guid}.zip");
        }

        public Stream
            EndGetFullServerConfigurationAsZip(
                string preparationIdentifier) //Delete the temporary zip
        {
            // The "D" format needs the 36-character hyphenated form, for example 8-4-4-4-12 hex
            // digits, so only GUID text reaches the file name.
            if (preparationIdentifier == null || !Guid.TryParseExact(preparationIdentifier, "D", out _))
                throw RestFault.Create(HttpStatusCode.BadRequest);

            var outputTempFile =
                TempZipFileFromGUID(preparationIdentifier);

            // The whole archive is read before cleanup is scheduled, so the returned bytes do not
            // depend on the file surviving.
            var result = File.ReadAllBytes(outputTempFile);

            // For 60 seconds the identifier stays ready and the file stays on disk, so a repeated
            // End with the same identifier can still read it. Errors during cleanup are swallowed.
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(60));
                    FinishedZipPreparations.Remove(preparationIdentifier);
                    File.Delete(outputTempFile);
                }
                catch
                {
                    //ignored
                }
            });

            return result.ToStream();
        }

        /// <summary>
        /// Returns at once, while the archive is built on a background task. The identifier becomes
        /// ready only after CreateFromDirectory finishes, so if zipping throws, IsReady never
        /// returns true for it.
        /// </summary>
        public string StartGetFullServerConfigurationAsZip()
        {
            var guid = Guid.NewGuid();
            var outputTempFile = TempZipFileFromGUID(guid.ToString());

            File.Delete(outputTempFile);

            Task.Factory.StartNew(() =>
            {
                ZipFile.CreateFromDirectory(ApplicationFolders.ConfigurationFolder, outputTempFile);
                FinishedZipPreparations.Add(guid.ToString());
            });

            return guid.ToString();
        }

        /// <summary>
        /// True only from the moment zipping completes until the cleanup that runs about 60 seconds
        /// after End.
        /// </summary>
        public bool IsReadyFullServerConfigurationAsZip(string preparationIdentifier)
        {
            return FinishedZipPreparations.Contains(preparationIdentifier);
        }

        public GeneralInformationData GetGeneralInformation()
        {
            var result = new GeneralInformationData
            {
                SerialNumber = Server.GeneralConfiguration.SerialNumber
            };

            // A null or whitespace nickname is reported as an empty string.
            result.Nickname = string.IsNullOrWhiteSpace(Server.GeneralConfiguration.Nickname)
                ? ""
                : Server.GeneralConfiguration.Nickname;

            result.PCName =
                Environment.MachineName;

            var currentAssembly = Assembly.GetExecutingAssembly();
            var assemblyName = currentAssembly.GetName();

            // The file version text is parsed into a Version and formatted again, giving a dotted
            // form such as 1.2.3.4.
            result.ServerVersion =
                new Version(
                        FileVersionInfo.GetVersionInfo(currentAssembly.Location).FileVersion)
                    .ToString();
            result.ServerName = assemblyName.Name;

            var uptime = DateTime.UtcNow - Server.ServerCreatedDateTime;

            // The cast truncates the fraction, so 90.9 seconds of uptime is reported as 90.
            result.UpTimeInSeconds = (int) uptime.TotalSeconds;

            result.WebPageAddress = MintServer.Default.ExternalInterfaces.WebPageAddress;

            result.DeviceModel = Server.GeneralConfiguration.DeviceModel;
            result.IsLightComposer = Server.IsLightComposer;

            return result;
        }

        public string GetSerialNumber()
        {
            // This getter and the two below build the full information object and return a single
            // field from it.
            return GetGeneralInformation().SerialNumber;
        }

        public string GetServerName()
        {
            return GetGeneralInformation().ServerName;
        }

        public string GetServerVersion()
        {
            return GetGeneralInformation().ServerVersion;
        }

        public Stream GetThisRunTracelog()
        {
            // A headless run reads its own log file; the WPF shell takes the path from the Serilog
            // hook.
            var path = HeadlessStart.IsRunning ? HeadlessStart.LogFile.Path : WpfLogFilePath();
            if (path == null || !File.Exists(path))
                return SerializationHelpers.ToStream("Error getting log file");

            // The limit is 1 MiB, or 1,048,576 bytes.
            const int trimFileBeforeThisSizeIsReachedBytes = 1 * 1024 * 1024;

            var sb = new StringBuilder();
            var fileInfo = new FileInfo(path);
            var allowed = trimFileBeforeThisSizeIsReachedBytes;
            var size = fileInfo.Length;

            // FileShare.ReadWrite lets the file open while the logger still holds it for writing.
            using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var reader = new StreamReader(fs))
                {
                    // For a 3,000,000-byte log, reading starts at byte 1,951,424. ReadLine then
                    // drops the partial first line, so the result begins on a line boundary.
                    if (size > allowed){
                        // Skip to the last part of the file that fits into the allowed size
                        reader.BaseStream.Position = size - allowed;

                        reader.ReadLine();
                    }

                    sb.Append(reader.ReadToEnd());

                    return sb.ToString().ToStream();
                }
            }
        }

        public int GetUptime()
        {
            return GetGeneralInformation().UpTimeInSeconds;
        }

        public List<GeneralFailure> GetFailures()
        {
            return Server.GetAllSystemsFailures();
        }

        public List<GeneralPurposeMessage> GetMessages()
        {
            return Server.GetAllGeneralPurposeMessages();
        }

        public void FakeFailure(string message)
        {
            // Adds the message as a failure to the server's TempFakeFailures list.
            Server.TempFakeFailures.Add(new GeneralFailure(message));
        }

        public Stream GetHardwareConfiguration()
        {
            return JsonConvert.SerializeObject(Server.HardwareConfiguration, Formatting.Indented).ToStream();
        }

        [Obsolete]
        public string SetHardwareConfiguration(Stream stream)
        {
            // The body is read as UTF-8 text. A parse failure is returned as a message string
            // rather than a fault.
            var layerStream = new StreamReader(stream, Encoding.UTF8);
            var conf = layerStream.ReadToEnd();


            HardwareConfiguration toServer = null;


            try
            {
                toServer = JsonConvert.DeserializeObject<HardwareConfiguration>(conf);
            }
            catch (Exception exception)
            {
                return "Failed while deserializing. " + exception.Message;
            }

            return SetHardrareConfigurationInner(toServer);
        }

        /// <summary>
        /// Returns an empty string on success, or the checker's error text when validation fails;
        /// in that case nothing is applied.
        /// </summary>
        private string SetHardrareConfigurationInner(HardwareConfiguration conf)
        {
            var checker = new MotorConfigurationChecker();

            // A configuration whose Version equals the default-constructed value takes the running
            // configuration's Version before the sanity check.
            if (conf.Version == new HardwareConfiguration().Version)
                conf.Version = Server.HardwareConfiguration.Version;

            var textError = checker.CheckSanity(conf);

            {
                if (string.IsNullOrWhiteSpace(textError))
                {
                    // The configuration is applied, saved and committed before the restart is
                    // scheduled. The method then returns "" without waiting for the restart.
                    Server.HardwareConfiguration = conf;
                    Server.SaveHardwareConfiguration();
                    Server.ConfSourceControl.Commit("New Motors configuration from client.");
                    Task.Factory.StartNew(async () =>
                    {
                        //will not wait for reponse, so that we need some delay
                        await Task.Delay(500);
                        // Dispose and MainAsNewTask run in sequence on the same thread, on the WPF
                        // UI thread when not headless.
                        RunOnUiThread(() =>
                        {
                            Server.Dispose();
                            Server.MainAsNewTask();
                        });
                    });

                    return "";
                }

                return textError;
            }
        }
        
        /// <summary>
        /// Takes an already deserialized configuration and follows the same validate, save and
        /// restart path.
        /// </summary>
        public string SetHardwareConfiguration_v2(HardwareConfiguration conf)
        {
            return SetHardrareConfigurationInner(conf);
        }

        public void ExitApplication()
        {
            // Returns immediately. Headless runs request a stop, while the WPF shell closes
            // through the main window on its dispatcher.
            Task.Factory.StartNew(async () =>
            {
                Log.Debug("Exiting due to the external request.");
                if (HeadlessStart.IsRunning)
                    HeadlessStart.RequestStop();
                else
                    await ExitWpfApplication();
            });
        }

        /// <summary>
        /// Headless (the console start) the action runs here; under the WPF shell on its UI thread.
        /// WPF is named only in the methods below: its types cannot load where WPF is absent.
        /// </summary>
        private static void RunOnUiThread(Action action)
        {
            if (HeadlessStart.IsRunning)
                action();
            else
                InvokeOnWpfDispatcher(action);
        }

        private static string WpfLogFilePath() => SerilogHelpers.FilePathHook.Path;

        /// <summary>
        /// Dispatcher.Invoke blocks the calling thread until the action finishes on the UI thread.
        /// </summary>
        private static void InvokeOnWpfDispatcher(Action action) => Application.Current.Dispatcher.Invoke(action);

        private static Task ExitWpfApplication()
        {
            // BeginInvoke queues the call without blocking, and the returned Task completes when
            // the queued action has run.
            return Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                ((MainWindow) Application.Current.MainWindow).ExitApplication();
            })).Task;
        }

        public void RestartApplication()
        {
            // The relaunch runs on a background task, so the caller receives its reply first.
            Task.Factory.StartNew(() =>
            {
                Log.Debug("Restarting due to the external request.");
                Server.RelaunchMyself(false);
            });
        }

        public void SetDeviceModel(string model)
        {
            // Blank or unknown models are ignored silently; only names in OPADeviceModels.Models
            // are stored and saved.
            if (string.IsNullOrWhiteSpace(model))
                return;

            if (!OPADeviceModels.Models.Contains(model))
                return;

            Server.GeneralConfiguration.DeviceModel = model;
            Server.SaveGeneralConfiguration();
        }

        public void SetNickname(string nickname)
        {
            // Whitespace-only input is stored as an empty string, and the configuration is saved
            // in every case.
            if (string.IsNullOrWhiteSpace(nickname))
                nickname = "";
            Server.GeneralConfiguration.Nickname = nickname;
            Server.SaveGeneralConfiguration();
        }
    }
}
