/*
 * Starts and stops the device's network-facing interfaces. These are WCF REST hosts on one base
 * port, a Fleck WebSocket server on the next port, an EmbedIO web page server on the port after
 * that, and a UDP advertiser that describes the device to callers. StartAll picks a free port
 * triple and checks and requests netsh URL and firewall permissions. It then opens every REST host
 * through CreateHost, which records each host for closing, starts the web page, and waits until
 * the REST services answer before it builds the public URL and the advertiser. CloseAll disposes
 * the advertiser, the WebSocket pieces and the web server, then aborts every recorded host;
 * Dispose runs it once. Extension methods on the motor dictionary supply the delegates that the
 * saved-positions service uses to read and set motor targets.
 */
using Fleck;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading;
using System.Threading.Tasks;
using Unosquare.Labs.EmbedIO;
using System.Security.Principal;
using Serilog;
using WCFRestHelpGenerator;
using WCFRestHelpGenerator.Generator;
using Mint.Laser;
using Mint.WebSocket;
using Mint.Services;
using Mint.Abstractions;
using Utils;
using System.ServiceModel.Description;
using System.Net.Sockets;
using ApplicationInsightsWeaver;
using System.Net;
using Microsoft.ApplicationInsights.DataContracts;
using System.IO;
using UdpLocatorV2;
using Mint.Configuration;
using Mint.Hardware;

namespace Mint
{




    /// <summary>
    /// Adapters over the index-keyed motor map. The getters return new dictionaries built with
    /// ToDictionary, and the Try setters ignore indices that are not in the map.
    /// </summary>
    internal static class IFullMotorAccessExtensions
    {
        /// <summary>
        /// Returns the motor's Title, or the fixed text "Unknown name" when no motor has that
        /// index, so a missing key never throws.
        /// </summary>
        public static string GetFreshMotorName(this Dictionary<int, MotorController> Motors, int index)
        {
            MotorController motor;
            if(!Motors.TryGetValue(index, out motor))
            {
                return "Unknown name";
            }

            return motor.Title;
        }

        /// <summary>
        /// Snapshot of each motor's TargetPosition keyed by index; for example, motors 0 and 3 with
        /// targets 120 and -40 give {0:120, 3:-40}. Later changes to the motors do not show in the
        /// returned dictionary.
        /// </summary>
        public static Dictionary<int, int> GetMotorPositions(this Dictionary<int, MotorController> Motors)
        {
            return Motors.ToDictionary(x => x.Key, y => y.Value.TargetPosition);
        }

        /// <summary>
        /// Sets the target only when the index exists. An unknown index is a silent no-op, so the
        /// caller cannot tell whether the value was applied.
        /// </summary>
        internal static void TrySetMotorPosition(this Dictionary<int, MotorController> Motors, int motorIndex, int motorPosition)
        {
            MotorController motor;
            if(Motors.TryGetValue(motorIndex, out motor))
            {
                motor.TargetPosition = motorPosition;
            }
        }

        /// <summary>
        /// Same as GetMotorPositions, but it reads the target in units rather than in raw position
        /// values.
        /// </summary>
        public static Dictionary<int, double> GetMotorPositionsUnits(this Dictionary<int, MotorController> Motors)
        {
            return Motors.ToDictionary(x => x.Key, y => y.Value.TargetPositionInUnits);
        }

        internal static void TrySetMotorPositionUnits(this Dictionary<int, MotorController> Motors, int motorIndex, double motorPosition)
        {
            MotorController motor;
            if (Motors.TryGetValue(motorIndex, out motor))
            {
                motor.TargetPositionInUnits = motorPosition;
            }
        }

        /// <summary>
        /// Gives each motor a new list of its named positions. The list is new, but the
        /// NamedMotorPosition items in it are the same objects.
        /// </summary>
        internal static Dictionary<int, List<NamedMotorPosition>> GetNamedPositions(this Dictionary<int, MotorController> Motors)
        {
            return Motors.ToDictionary(x => x.Key, x => x.Value.NamedPositions.ToList());
        }
    }

    /// <summary>
    /// Owns every host and server it starts. StartAll may be called again; in that case it first
    /// closes what the earlier call opened.
    /// </summary>
    class ExternalNetworkInterfaces : IDisposable
    {
        /// <summary>
        /// Subscriptions made by a StartAll call (the whitelist save handler). They are disposed
        /// and cleared at the start of the next StartAll, not by CloseAll.
        /// </summary>
        private List<IDisposable> StuffToDisposePerServices = new List<IDisposable>();
        /// <summary>
        /// Help lookup handed to every REST host that CreateHost opens.
        /// </summary>
        PremadeObjectFinder HelpPreMadeFinder { get; } = PreMadeObjectsHelpCreator.Create();
        /// <summary>
        /// CreateHost adds every host here, including hosts kept in no property, so CloseAll can
        /// abort all of them.
        /// </summary>
        List<WebServiceHost> HostsToClose { get; } = new List<WebServiceHost>();

        /// <summary>
        /// Set only at the end of a StartAll that ran to completion; every early return leaves it
        /// unchanged.
        /// </summary>
        private bool IsStarted = false;



        /// <summary>
        /// Holds the IP filter and the REST fault handler, applied to every host except the ones
        /// exempted by ApplyAuthenticationBehaviour. StartAll must build it before the first
        /// CreateHost call.
        /// </summary>
        private List<IServiceBehavior> BehaviorsForRestServices;

        CancellationTokenSource WebServerCTS;
        Task WebServerTask;
        WebServer HttpWebServer;
        StateChangedWebSocketServerFleck WebSockServer;
        StateWatcherForWebSocket WebSocketWatcher;

        /// <summary>
        /// Ports are fixed relative to RestServicesPort P: REST uses P, WebSocket uses P+1 and the
        /// web page uses P+2. For example, P = 8000 gives 8000, 8001 and 8002.
        /// </summary>
        private int HttpPort => RestServicesPort + 2;
        private int RestServicesPort { get; set; }
        private int WebSocketPort => RestServicesPort + 1;
        /// <summary>
        /// Port and path of the WebSocket endpoint, without scheme or host. For example, port 8001
        /// and serial S1 give "8001/S1/v0/StateChanged". It is used for the server address and for
        /// the URL written into the page script.
        /// </summary>
        private string WebSocketUrlAfterIPPart => WebSocketPort.ToString() + "/"+Injected.DeviceSerialNumber+"/v0/StateChanged";

        /// <summary>
        /// Version number placed in every REST URL built here; a value of 0 puts "v0" into the
        /// path.
        /// </summary>
        readonly uint RestHostVersion;


        /// <summary>
        /// Dependencies passed to StartAll. It is assigned before any other step because every
        /// later helper reads it.
        /// </summary>
        IExternalNetworkServicesInputs Injected;




        #region Services hosting

        /// <summary>
        /// These properties only keep references to the hosts; closing goes through HostsToClose.
        /// </summary>
        private WebServiceHost AuthenticationServiceHost { get; set; }

        private WebServiceHost GeneralInformationServiceHost { get; set; }

        private WebServiceHost MotorsServiceHost { get; set; }

        private WebServiceHost WavelengthServiceHost { get; set; }

        private WebServiceHost PresetsServiceHost { get; set; }

        private WebServiceHost SmoothWavelengthSetterServiceHost { get; set; }

        private WebServiceHost SensingConfigurationServiceHost { get; set; }

        private WebServiceHost OpticalConfigurationServiceHost { get; set; }

        private WebServiceHost SeparationConfigurationServiceHost { get; set; }

        private WebServiceHost SavedMotorPositionsServiceHost { get; set; }

        private WebServiceHost ShutterInterlockServiceHost { get; set; }

        private WebServiceHost LaserControlServiceHost { get; set; }
        
        private WebServiceHost MoveMotorSometimesHost { get; set; }

        private WebServiceHost PowerMetersHost { get; set; }

        private WebServiceHost AmbientSensorsHost { get; set; }

        private WebServiceHost PowerFeedbacksHost { get; set; }
        
        private WebServiceHost ShutterOpenHoursHost { get; set; }
        #endregion






        #region PublicAPIHosting

        /// <summary>
        /// Some public API hosts share their service instance with the matching internal host
        /// (motors, smooth setter, shutter interlock), so both URLs act on the same object.
        /// </summary>
        private WebServiceHost PublicApiWavelengthServiceHost { get; set; }
        private WebServiceHost PublicApiShutterInterlockService { get; set; }
        private WebServiceHost PublicApiMotorsServiceHost { get; set; }
        private WebServiceHost PublicApiSmoothWavelengthSetterServiceHost { get; set; }
        private WebServiceHost PublicApiAuthenticationServiceHost { get; set; }
        private WebServiceHost PublicApiSavedMotorPositions { get; set; }
        #endregion





        #region ServicesNotWorkingYet

        private WebServiceHost ConfigurationSourceControlServiceHost { get; set; }
        #endregion



        /// <summary>
        /// Web page URL when the page server started, empty text when it did not, and null before
        /// StartWebPage has run.
        /// </summary>
        public string WebPageAddress { get; private set; }

        /// <summary>
        /// null if couldn't start
        /// </summary>
        public string PublicApiRestUrl { get; private set; }

        /// <summary>
        /// Built at the end of StartAll. It asks LocatorDescriptionProvider for the description it
        /// sends to each caller.
        /// </summary>
        private UdpServiceSender ServiceAdvertiser { get; set; }




        /// <summary>
        /// The order of steps matters. The port choice comes first because the permission checks
        /// and netsh commands use those ports. The whitelist subscription and
        /// BehaviorsForRestServices come next because CreateHost needs them. Then come the hosts,
        /// the web page, the wait for an answer and finally the advertiser.
        /// </summary>
        public void StartAll(int startingPort, IExternalNetworkServicesInputs allTheStuffThatINeed)
        {
            RestServicesPort = startingPort;
            Injected = allTheStuffThatINeed;

            // A repeated call closes the hosts and servers from the previous call before it opens
            // new ones, possibly on other ports.
            if (IsStarted)
            {
                CloseAll();
            }

            // Drops the whitelist subscription of the previous call, so only one save handler runs
            // for each change.
            foreach (var item in StuffToDisposePerServices)
            {
                item?.Dispose();
            }
            StuffToDisposePerServices.Clear();
            //Check if ports are available, if not, skip to other port
            bool portCheckSuccessfull = false;
            // Tries up to 10 candidates, each 200 above the start. For example, a start of 8000
            // tries 8000, 8200, 8400 and so on up to 9800, and each candidate is checked with its
            // two neighbour ports.
            for (int i = 0; i < 10; i++)
            {
                portCheckSuccessfull = CheckPortsAreAvailable();
                if (portCheckSuccessfull)
                {
                    break;
                }
                else
                {
                    // The step is counted from the original start, not from the previous
                    // candidate. After the tenth failure this sets start + 2000, but the loop ends
                    // before checking that value.
                    RestServicesPort = startingPort + (i+1) * 200;
                    Serilog.Log.Information("Looking for alternative TCP ports to for external interfaces: " + RestServicesPort.ToString());
                }

            }
            if(!portCheckSuccessfull)
            {
                Serilog.Log.Error("Exhausted free TCP port search. Please try to restart the PC.");
                // Returns with nothing hosted and IsStarted unchanged.
                return;
            }



            try
            {
                // When the token owner is the Administrators SID, the netsh commands run up front
                // without waiting for the check below to fail.
                var id = WindowsIdentity.GetCurrent();
                if (id.Owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
                {
                    RequestAllNetshPermissions();
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged and tracked; the firewall check below still runs.
                Log.Debug(ex.Message);
                Logger.TrackException(new ExceptionTelemetry(ex) { SeverityLevel = SeverityLevel.Critical });
            }



            // If rules are still missing after the netsh request, the process relaunches with
            // admin rights, unless this run already follows such a request. In that case start-up
            // continues with an error in the log.
            if (CheckIfFIrewallPermissionsAreMissing())
            {
                Log.Warning("Permissions missing. REST service is unable to start. Requesting admin rights...");
                RequestAllNetshPermissions();
                if (CheckIfFIrewallPermissionsAreMissing())
                {
                    if (!HasPreviousAdminRightsRequest())
                    {
                        Log.Error("Permissions are still missing. Relaunching with admin rights...");
                        MintServer.Default.RelaunchMyself(true);
                        // Nothing is hosted in this process after this return, and IsStarted stays
                        // unchanged.
                        return;
                    }
                    else
                    {
                        Log.Error("Previous admin rights request has failed. Some firewall permissions are missing. Topas4 communication might not work properly.");
                    }
                }
            }


            // Saves every whitelist change through the injected command. The subscription is
            // stored so that the next StartAll can dispose it.
            StuffToDisposePerServices.Add(Injected.IpFilter.WhiteListChanged.Subscribe(dummy =>
            {
                var saveCommand = Injected.SaveAccessControlConfiguration;
                saveCommand.Invoke(Injected.IpFilter);
            }));


            // Must exist before the first CreateHost call, which hands it to every host that is
            // not exempt.
            BehaviorsForRestServices = new List<IServiceBehavior>() { new IPAddressFilterBehaviorAttribute(Injected.IpFilter.CheckIpAddress), new RestFaultErrorHandler() };


            #region RestServices

            // Only this host's start failure is caught here. An exception from the later Start
            // calls leaves StartAll without the web page or the advertiser, and with IsStarted
            // unchanged.
            try
            {
                StartGeneralInformationServiceAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error starting GeneralInformationService");
            }

            StartMotorsService();            
            
            StartOpticalSystemServices();

            StartOtherServices();
            #endregion


            StartWebPage();
            // Blocks after the web page starts and before the advertiser exists, so callers are
            // told only about services that already answer.
            WaitUntilRestServicesAnswer();

            PublicApiRestUrl = "http://" + UdpServiceFinder.GetDefaultIP() + ":" + RestServicesPort.ToString() + "/"+ Injected.DeviceSerialNumber + "/v" + RestHostVersion.ToString() + "/PublicAPI";


            // PublicApiRestUrl and WebPageAddress are already set at this point, so every
            // description built for a caller carries them.
            ServiceAdvertiser = new UdpServiceSender(LocatorDescriptionProvider);

            IsStarted = true;
        }

        /// <summary>
        /// Returns once the REST services answer a call (at most after 30 s). Under Mono each host
        /// keeps two pool threads waiting for requests and the pool adds about ten threads a
        /// second, so for some seconds after the hosts open a call waits for the pool, longer than
        /// the 2 s timeout of the clients in Mint.ServiceClients.
        /// </summary>
        private void WaitUntilRestServicesAnswer()
        {
            // Calls the GeneralInformation operation on the loopback address, through the same
            // path that CreateHost used for that host.
            var request = WebRequest.Create("http://127.0.0.1:" + RestServicesPort + "/" + RestServicesURLs.BuildUrlPostPort(Injected.DeviceSerialNumber, typeof(IGeneralInformationService), RestHostVersion) + "/GeneralInformation");
            request.Timeout = 30000;
            try
            {
                // A successful response is only disposed; getting an answer is all that matters
                // here.
                request.GetResponse().Dispose();
            }
            catch (WebException e)
            {
                // An error status is an answer too.
                if (e.Response == null)
                    Log.Warning(e, "The REST services did not answer at start.");
                e.Response?.Dispose();
            }
        }

        /// <summary>
        /// Collects URL reservation and firewall commands for the REST and web page ports, plus
        /// allow rules for all three ports, and runs them in one elevated netsh call. Failures are
        /// logged and not thrown, so StartAll goes on to check again.
        /// </summary>
        private void RequestAllNetshPermissions()
        {
            try
            {
                List<string> commmands = new List<string>();
                commmands.AddRange(RESTHostHelpers.GetNetshURLAndFirewallCommands(RestServicesPort));
                commmands.AddRange(RESTHostHelpers.GetNetshURLAndFirewallCommands(HttpPort));
                commmands.AddRange(RESTHostHelpers.GetNetshCommandsOfPortsThatNeedToBeAllowed(new[] { RestServicesPort, WebSocketPort, HttpPort }));

                RESTHostHelpers.RunNetshAsAdmin(commmands.ToArray());
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Permission request via netsh command has failed.");
            }
        }
        //The restServices differ from services from WebSockets
        /// <summary>
        /// Kept apart from StartAll: only this method needs the WPF App type, so StartAll also
        /// runs where WPF is absent.
        /// </summary>
        private static bool HasPreviousAdminRightsRequest() => App.CommandLineParams.HasPreviousAdminRightsRequest;

        /// <summary>
        /// Checks in order: the URL permission for the REST path, then inbound TCP rules for the
        /// WebSocket, REST and HTTP ports. It stops at the first missing item, so it logs at most
        /// one warning per call. True means at least one item is missing.
        /// </summary>
        private bool CheckIfFIrewallPermissionsAreMissing()
        {
            // The shutter-interlock service path serves as the sample URL for the REST permission
            // check.
            var redirectUrl = RestServicesURLs.BuildUrlPostPort(Injected.DeviceSerialNumber, typeof(IShutterInterlockService), RestHostVersion);
            bool permissionsAreMissing = RESTHostHelpers.CheckIfPermissionsAreMissing(RestServicesPort, redirectUrl);
            if (permissionsAreMissing)
            {
                Log.Warning("Firewall permissions missing for REST service. Please check if the service is allowed to communicate through the firewall.");
            }

            if (!permissionsAreMissing)
            {
                permissionsAreMissing = !RESTHostHelpers.CheckIfTCPPortRightsHasDirectionIn(WebSocketPort);
                if (permissionsAreMissing)
                {
                    Log.Warning("Firewall permissions missing for WebSocket service. Please check if the service is allowed to communicate through the firewall.");
                }
            }

            if (!permissionsAreMissing)
            {
                permissionsAreMissing = !RESTHostHelpers.CheckIfTCPPortRightsHasDirectionIn(RestServicesPort);
                if (permissionsAreMissing)
                {
                    Log.Warning("Firewall permissions missing for REST service. Please check if the service is allowed to communicate through the firewall.");
                }
            }

            if (!permissionsAreMissing)
            {
                permissionsAreMissing = !RESTHostHelpers.CheckIfTCPPortRightsHasDirectionIn(HttpPort);
                if (permissionsAreMissing)
                {
                    Log.Warning("Firewall permissions missing for HTTP service. Please check if the service is allowed to communicate through the firewall.");
                }
            }
            return permissionsAreMissing;
        }

        /// <summary>
        /// A single busy port rejects the whole triple. Each busy port gets its own warning before
        /// the method returns false.
        /// </summary>
        private bool CheckPortsAreAvailable()
        {
            var usedUpTcpPorts = RESTHostHelpers.GetUsedTCPPorts();
            if (usedUpTcpPorts.Contains(RestServicesPort) || usedUpTcpPorts.Contains(WebSocketPort) || usedUpTcpPorts.Contains(HttpPort))
            {
                if (usedUpTcpPorts.Contains(RestServicesPort))
                {
                    Serilog.Log.Warning("TCP port " + RestServicesPort.ToString() + " is already in use by other application and can't be used.");
                }

                if (usedUpTcpPorts.Contains(WebSocketPort))
                {
                    Serilog.Log.Warning("TCP port " + WebSocketPort.ToString() + " is already in use by other application and can't be used.");
                }

                if (usedUpTcpPorts.Contains(HttpPort))
                {
                    Serilog.Log.Warning("TCP port " + HttpPort.ToString() + " is already in use by other application and can't be used.");
                }

                return false;
            }
            return true;
        }
        /// <summary>
        /// Writes the URLs into the page script, then makes up to two attempts to start the
        /// WebSocket server and then the HTTP server.
        /// </summary>
        private void StartWebPage()
        {
            
            string httpDocsRoot = Path.Combine(ApplicationFolders.ResourcesFolder, "WebServer", "htdocs");
            WriteRestUrlToJsFile(httpDocsRoot);

            // The "+" host makes HttpListener accept every host name. Binding such a prefix
            // without admin rights needs a URL reservation, which RequestAllNetshPermissions
            // requests for HttpPort.
            string prefix = "http://+:" + HttpPort.ToString() + @"/" + Injected.DeviceSerialNumber + @"/";
            bool success = false;
            int retry;
            // Each pass builds new server objects and replaces the fields, for at most two passes.
            for (retry = 0; retry < 2; retry++)
            {
                HttpWebServer =
                    WebServer.CreateWithConsole(prefix, RoutingStrategy.Wildcard)
                    .EnableCors("*", "*", "*")
                    .WithLocalSession()
                    .WithStaticFolderAt(httpDocsRoot, "Main.html");

                string websockAddress = @"ws://0.0.0.0:" + WebSocketUrlAfterIPPart;
                WebSockServer = new StateChangedWebSocketServerFleck(websockAddress) { RestartAfterListenError = true };
                WebServerCTS = new CancellationTokenSource();

                // When the WebSocket server fails to start, the HTTP server is not run.
                bool webSocketStartFailed = false;
                try
                {
                    // Only a SocketException is caught here; any other exception leaves
                    // StartWebPage and StartAll.
                    WebSockServer.StartWithParams();
                }
                catch (SocketException ex)
                {
                    webSocketStartFailed = true;
                    Log.Error(@"Failed to start websocket server for webpage. Webpage won't be available.");
                    Logger.TrackException(new ExceptionTelemetry(ex) { SeverityLevel = SeverityLevel.Error });
                }
                if (!webSocketStartFailed)
                {
                    try
                    {
                        // CloseAll later cancels WebServerCTS and waits on this task.
                        WebServerTask = HttpWebServer.RunAsync(WebServerCTS.Token);

                        // Inputs handed to the watcher together with the WebSocket server.
                        // LaserService is cast to ILaserOutputControl; a failed cast throws
                        // InvalidCastException, which the general handler below catches, and the
                        // pass then counts as failed.
                        StateWatcherForWebsocketItemsToObserve spyingItems = new StateWatcherForWebsocketItemsToObserve()
                        {
                            ShutterInterlock = Injected.ShutterInterlock,
                            WavelengthChanged = Injected.WlControl.OutputPropertyChanged,
                            LaserOutputControl = (ILaserOutputControl)Injected.LaserService,
                            WavelengthControl = Injected.WlControl,
                            GeneralFailureOccured = MintServer.Default.GeneralFailureOccured
                        };

                        WebSocketWatcher = new StateWatcherForWebSocket(WebSockServer, spyingItems);

                        success = true;

                    }
                    catch (System.Net.HttpListenerException ex)
                    {
                        Log.Error(ex, @"Failed to launch webserver. Continueing without it.");
                        Logger.TrackException(new ExceptionTelemetry(ex) { SeverityLevel = SeverityLevel.Error });
                    }
                    catch (Exception ex)
                    { Log.Error(ex, @"Failed to launch webserver. Continueing without it."); }
                }
                // Stops after the first successful pass. Two failed passes leave success false and
                // WebPageAddress empty.
                if(success)
                {
                    break;
                }
            }

            if (success)
            {
                WebPageAddress = "http://" + UdpServiceFinder.GetDefaultIP() + ":" + HttpPort.ToString() + "/" + Injected.DeviceSerialNumber + "/Main.html";
            }
            else
            {
                WebPageAddress = "";
            }
        }

        private void WriteRestUrlToJsFile(string httpDocsRoot)
        {
            // The relative part of this path uses backslash separators.
            string jsPath = Path.Combine(httpDocsRoot, @"assets\js\topas4.js");

            if (!File.Exists(jsPath))
            {
                Serilog.Log.Error("Could not find a file for webpage js: " + jsPath +"\n WebServer will not be functional.");
                return;
            }
            var lines = File.ReadAllLines(jsPath).ToList();

            int autogeneratedMarkerIndex = lines.IndexOf("//ABOVE AUTOGENERATED");
            if(autogeneratedMarkerIndex > 0 && autogeneratedMarkerIndex < 20)
            {
                for (int i = autogeneratedMarkerIndex-1; i >=0; i--)
                {
                    lines.RemoveAt(i);
                }
            }
            // Despite the names, webSockLine holds the RestUrl assignment and restUrlLine holds
            // the WebSockUrl assignment.
            var webSockLine =  "RestUrl = \"" +RestServicesURLs.BuildBaseUrlPostIP(Injected.DeviceSerialNumber, RestServicesPort, RestHostVersion) + "\";";
            var restUrlLine =  "WebSockUrl = \"" + WebSocketUrlAfterIPPart + "\";";
            
            // Both lines are inserted at 0, so the file ends up starting with the WebSockUrl line,
            // then the RestUrl line, then whatever followed before.
            lines.Insert(0, webSockLine);
            lines.Insert(0, restUrlLine);

            // Nothing catches a write failure here, so the exception leaves StartWebPage and
            // StartAll.
            File.WriteAllLines(jsPath, lines);

        }

        /// <summary>
        /// The advertiser is disposed first and the watcher before the WebSocket server it was
        /// given. The web server task gets up to 2 s after cancellation before the server is
        /// disposed, and finally every recorded host is aborted.
        /// </summary>
        public void CloseAll()
        {
            ServiceAdvertiser?.Dispose();

            WebSocketWatcher?.Dispose();
            WebSockServer?.Stop();
            WebSockServer?.Dispose();
            try
            {
                WebServerCTS?.Cancel();
                WebServerTask?.Wait(TimeSpan.FromMilliseconds(2000));
            }
            catch (AggregateException ex)
            {
                // A single TaskCanceledException is the normal result of cancelling the token and
                // is ignored; anything else is logged and tracked.
                if (!(ex.InnerExceptions.Count == 1
                    && ex.InnerException.GetType() == typeof(TaskCanceledException)))
                {
                    Log.Debug("Exception shutting while shutting down web server");
                    Logger.TrackException(new ExceptionTelemetry(ex) { SeverityLevel = SeverityLevel.Warning });
                }
            }
            finally
            {
                // Runs even when the wait threw, so the server is disposed in every case.
                try
                {
                    HttpWebServer?.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.TrackException(new ExceptionTelemetry(ex) { SeverityLevel = SeverityLevel.Warning });
                }
            }
            // Abort shuts each host at once without waiting for requests in progress.
            // SafelyCloseConnection swallows errors, so one failing host does not stop the rest,
            // and the list is emptied for the next StartAll.
            HostsToClose.ForEach(x => SafelyCloseConnection(x));
            HostsToClose.Clear();

            Thread.Sleep(100);
            Serilog.Log.Debug("External interfaces closed");
        }
        static void SafelyCloseConnection(ICommunicationObject objectToClose)
        {
            try
            {
                if (objectToClose != null)
                    objectToClose.Abort();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Built for each UDP caller. It reports whether that caller would pass the IP filter for
        /// PUT, the REST port and both URLs, and one entry for each motor board that has a motor.
        /// </summary>
        private Topas4LocatorPeerDescription LocatorDescriptionProvider(IPEndPoint caller)
        {
            bool iGot = Injected.IpFilter.CheckIpAddress(caller.Address.ToString(), "PUT");

            //if CheckIfLocalHost is used in filter, then if caller has own IP, he will be denied via IP address but accepted on localhost level
            if (!iGot && UdpServiceFinder.IsLocalIpAddress(caller.Address.ToString()))
            {
                // Retries the filter as the loopback address, so a filter that only accepts the
                // local host still accepts a caller that uses one of this machine's own addresses.
                iGot = Injected.IpFilter.CheckIpAddress("127.0.0.1", "PUT");
            }                       

            var desc = new Topas4LocatorPeerDescription(Injected.DeviceSerialNumber, RestServicesPort, iGot, WebPageAddress, PublicApiRestUrl);
            var confWl = Injected.HardwareConfiguration;
            foreach (var mb in confWl.MotorBoards)
            {
                // Takes the hardware type from the first motor on the board; boards with no motor
                // are left out.
                var motor = confWl.Motors.FirstOrDefault(x => x.MotorBoardIndex == mb.Index);
                if (motor != null)
                {
                    desc.MotorBoards.Add(new MotorBoardDescriptionForLocator()
                    {
                        Address = mb.Address,
                        BoardIndex = mb.Index,
                        HardwareType = motor.HardwareType
                    });
                }
            }
            return desc;
        }

        /// <summary>
        /// Hosts for the three interfaces named here get no behaviors, meaning no IP filter and no
        /// fault handler; every other interface gets BehaviorsForRestServices.
        /// </summary>
        private bool ApplyAuthenticationBehaviour(Type interfaceType)
        {
            if(interfaceType == typeof(IAuthenticationService))
            {
                return false;
            }
            if (interfaceType == typeof(IPublicAPIAuthenticationService))
            {
                return false;
            }
            if (interfaceType == typeof(IFakeHardwareService))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// All hosts share RestServicesPort and differ only by path. The last path segment becomes
        /// the help path; for example, "a/b/c" gives "c". The host is started by the helper and
        /// recorded in HostsToClose.
        /// </summary>
        WebServiceHost CreateHost(object singletonService, Type interfaceType)
        {
            var behaviorsToUse = ApplyAuthenticationBehaviour(interfaceType) ? BehaviorsForRestServices : null;
            var sResUri = RestServicesURLs.BuildUrlPostPort(Injected.DeviceSerialNumber, interfaceType, RestHostVersion);

            var helpPath = sResUri.Split('/').Last();
            var serviceHost = RESTHostHelpers.InitializeAndStartWebServiceHostWithNiceHelp(RestServicesPort, sResUri, singletonService, interfaceType, behaviorsToUse, helpPath, HelpPreMadeFinder);

            HostsToClose.Add(serviceHost);
            return serviceHost;
        }

        void StartGeneralInformationServiceAsync()
        {
            // Despite its name, this method runs synchronously.
            GeneralInformationServiceHost = CreateHost(new GeneralInformationService(), typeof(IGeneralInformationService));
        }

        void StartMotorsService()
        {         
            // A single MotorsService instance backs both the internal and public hosts. Injected
            // is passed for two of its parameters.
            var serv = new MotorsService(Injected, Injected.ShutterInterlock, Injected);
            MotorsServiceHost = CreateHost(serv, typeof(IMotorsService));
            PublicApiMotorsServiceHost = CreateHost(serv, typeof(IPublicApiMotorsService));
        }

        void StartOpticalSystemServices()
        {
            // The internal and public wavelength hosts get separate WavelengthService instances
            // over the same WlControl, while the presets service below is shared.
            WavelengthServiceHost = CreateHost(new WavelengthService(Injected.WlControl), typeof(IWavelengthService));
            var presetsService = new PresetsService(Injected.WlControl, Injected.PresetsData, Injected);
            PresetsServiceHost = CreateHost(presetsService, typeof(IPresetsService));
            // This host is kept in no property; only HostsToClose holds it.
            CreateHost(presetsService, typeof(IPublicAPIPresetsService));
            
            PublicApiWavelengthServiceHost = CreateHost(new WavelengthService(Injected.WlControl), typeof(IPublicAPIWavelengthService));

            // The injected setter object is hosted directly as the service for both URLs.
            SmoothWavelengthSetterServiceHost = CreateHost(Injected.SmoothWavelengthSetter, typeof(ISmoothWavelengthSetterService));
            PublicApiSmoothWavelengthSetterServiceHost = CreateHost(Injected.SmoothWavelengthSetter, typeof(IPublicAPISmoothWavelengthSetterService));

            // The service is given OnOpticalConfigurationChange as a callback; the sensing service
            // below is built the same way.
            OpticalConfigurationServiceHost = CreateHost(new OpticalConfigurationRESTService(Injected.OpticalConfigurationManager, new Func<string, bool>(Injected.OnOpticalConfigurationChange)), typeof(IOpticalConfigurationSystemService));
            SeparationConfigurationServiceHost = CreateHost(new SeparationConfigurationRESTService(Injected.SeparationConfigurationManager), typeof(ISeparationConfigurationSystemService));
        }

        void StartOtherServices()
        {
            // The internal and public saved-positions hosts get separate service instances built
            // from the same delegates. The delegates read and set live motor targets through the
            // extension methods above.
            SavedMotorPositionsServiceHost = CreateHost(new SavedMotorPositionsService(
                Injected.SavedMotorPositions,
                new Func<Dictionary<int, int>>(Injected.Motors.GetMotorPositions),
                new Action<int, int>(Injected.Motors.TrySetMotorPosition),
                new Func<Dictionary<int, double>>(Injected.Motors.GetMotorPositionsUnits),
                new Action<int, double>(Injected.Motors.TrySetMotorPositionUnits)
                ), typeof(ISavedMotorPositionsService));
            PublicApiSavedMotorPositions = CreateHost(new SavedMotorPositionsService(
                Injected.SavedMotorPositions,
                new Func<Dictionary<int, int>>(Injected.Motors.GetMotorPositions),
                new Action<int, int>(Injected.Motors.TrySetMotorPosition),
                new Func<Dictionary<int, double>>(Injected.Motors.GetMotorPositionsUnits),
                new Action<int, double>(Injected.Motors.TrySetMotorPositionUnits)
                ), typeof(IPublicAPISavedMotorPositionsService));





            // One instance backs both shutter interlock hosts.
            var shutterInterlockService = new ShutterInterlockService();
            ShutterInterlockServiceHost = CreateHost(shutterInterlockService, typeof(IShutterInterlockService));
            PublicApiShutterInterlockService = CreateHost(shutterInterlockService, typeof(IPublicAPIShutterInterlockService));
         

            // Separate instances; both interfaces are exempt from BehaviorsForRestServices.
            AuthenticationServiceHost = CreateHost(new AuthenticationService(), typeof(IAuthenticationService));
            PublicApiAuthenticationServiceHost = CreateHost(new AuthenticationService(), typeof(IPublicAPIAuthenticationService));

         

            ConfigurationSourceControlServiceHost = CreateHost(new ConfigurationSourceControlService(Injected.ConfSourceControl), typeof(IConfigurationSourceControlService));
            
            

            // The injected service objects are hosted directly, with no wrapper.
            LaserControlServiceHost = CreateHost(Injected.LaserService, typeof(ILaserService));
            MoveMotorSometimesHost = CreateHost(Injected.MoveMotorSometimesService, typeof(IMoveMotorSometimesService));
            PowerMetersHost = CreateHost(Injected.PowerMetersService, typeof(IPowerMetersService));
            AmbientSensorsHost = CreateHost(Injected.AmbientSensorsService, typeof(IAmbientSensorsService));
            PowerFeedbacksHost = CreateHost(Injected.PowerFeedbacksService, typeof(IPowerFeedbacksService));
            

            SensingConfigurationServiceHost = CreateHost(new SensingConfigurationRESTService(Injected.SensingConfigurationManager, new Func<string, bool>(Injected.OnSensingConfigurationChange)), typeof(ISensingConfigurationSystemService));

            ShutterOpenHoursHost = CreateHost(new ShutterOpenHoursService(Injected.ShutterOpenHoursCounter), typeof(IShutterOpenHoursService));
        }

        #region IDisposable Support
        /// <summary>
        /// Makes repeated Dispose calls run CloseAll only once.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// With disposing false, the method only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    CloseAll();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
