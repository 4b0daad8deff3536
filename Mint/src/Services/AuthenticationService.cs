/*
 * Exposes a single-instance WCF service that grants a caller access once someone works the shutter
 * interlock switches. A start request first tries, within a short deadline, to resolve the
 * caller's IP to a host name. It then runs a background poll of the shared interlock counter. If
 * the counter reaches 100 percent within ten seconds, the IP and/or PC name are added to the
 * server's filter whitelists. Status queries read the same interlock state, so a client can show
 * progress while a poll runs.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Threading.Tasks;

namespace Mint.Services
{
    /// <summary>
    /// Because one instance serves every call, fields such as the lookup black list persist across
    /// requests.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    public class AuthenticationService : IAuthenticationService, IPublicAPIAuthenticationService
    {
        private MintServer Server => MintServer.Default;

        public AutheticationStatus GetAuthenticationStatus()
        {
            var interlockStatus = Server.ShutterInterlock;

            // Hardware failure is reported if the motors board is not connected or any fatal
            // failure was already recorded.
            return new AutheticationStatus()
            {
                IsAuthenticationInProgress = interlockStatus.IsCountingInterlockSwitches,
                AuthenticationProgressPercent = interlockStatus.InterlockCounterAuthenticationPercent,
                CallerHasAccess = GetCallerHasAccess(),
                AuthenticationHardwareFailure = !Server.MotorsBoardConnectedOk || Server.AlreadyHasFatalFailure
            };
        }

        /// <summary>
        /// IPs whose name lookup timed out or threw; later requests from them skip DNS and
        /// authenticate by IP only.
        /// </summary>
        private HashSet<string> UnknownIPsBlackList = new HashSet<string>();


        public bool GetCallerHasAccess()
        {
            string ip = GetCallerIP();
            return Server.IpFilter.CheckIpAddress(ip, "PUT");                       
        }


        private static string GetCallerIP()
        {
            return Utils.IPAddressFilterBehaviorAttribute.CallerAddress();
        }

        /// <summary>
        /// Returns to the caller at the first await; the outcome is only logged, never returned.
        /// </summary>
        public async void StartAuthenticationByInterlock()
        {
            string ip = GetCallerIP(), pcName = null;

            // first, test if this ip is already on our black list from earlier
            if (!UnknownIPsBlackList.Contains(ip))
            {
                try
                {
                    // The lookup gets 150 ms. If the delay finishes first, WhenAny yields the
                    // delay task, which is not a Task<IPHostEntry>, so the IP is black-listed. A
                    // faulted lookup still wins the race, but reading Result then throws, and the
                    // catch black-lists the IP.
                    var result = await Task.WhenAny(Dns.GetHostEntryAsync(ip), Task.Delay(150));
                    if (result is Task<IPHostEntry> hostEntry)
                    {
                        pcName = hostEntry.Result.HostName.ToUpperInvariant();
                    }
                    else
                    {
                        pcName = null;
                        UnknownIPsBlackList.Add(ip);
                    }
                }
                catch (Exception)
                {
                    UnknownIPsBlackList.Add(ip);
                }
            }

            if (string.IsNullOrWhiteSpace(pcName))
            {
                StartAuthenticationByInterlockWithIP(ip);
            }
            else
            {
                // Keeps only the first label, e.g. "LAB-PC.CORP.LOCAL" becomes "LAB-PC".
                pcName = pcName.Split('.').FirstOrDefault();
                StartAuthenticationByInterlockWithPCNameAndIp(pcName, ip);
            }
        }

        /// <summary>
        /// Turns interlock counting on, then checks the percentage every 300 ms. Success needs 100
        /// percent or more; after more than 10 s it gives up, which allows roughly 34 checks.
        /// Counting is switched off again on both outcomes.
        /// </summary>
        private async Task<bool> TryToAuthenticate()
        {
            Server.ShutterInterlock.IsCountingInterlockSwitches = true;

            bool authenticationOK = false;
            var interlocks = Server.ShutterInterlock;

            DateTime started = DateTime.UtcNow;
            while (true)
            {
                await Task.Delay(300);
                if (interlocks.InterlockCounterAuthenticationPercent >= 100)
                {
                    authenticationOK = true;
                    break;
                }
                else if (DateTime.UtcNow - started > TimeSpan.FromSeconds(10))
                {
                    break;
                }
            }

            interlocks.IsCountingInterlockSwitches = false;

            return authenticationOK;
        }


        public void StartAuthenticationByInterlockWithIP(string ip)
        {
            // Runs in the background so the caller returns at once; nothing observes the task.
            Task.Factory.StartNew(async () =>
            {
                if (await TryToAuthenticate())
                {
                    Log.Information("Successful authentication. Adding IP address {ip} to the whitelist.", ip);
                    Server.IpFilter.AddIPToWhiteList(ip);
                }
                else
                {
                    Log.Error("Authentication of IP address {ip} failed.", ip);
                }
            });
        }

        public void StartAuthenticationByInterlockWithPCNameAndIp(string PCName, string ip = null)
        {
            Task.Factory.StartNew(async () =>
            {
                if (await TryToAuthenticate())
                {
                    Log.Information("Successful authentication. Adding PC {name} to the whitelist.", PCName);
                    Server.IpFilter.AddPCNameToWhiteList(PCName);

                    // The IP is whitelisted as well only when one was passed; the name-only entry
                    // point passes null.
                    if (ip != null)
                    {
                        Server.IpFilter.AddIPToWhiteList(ip);
                    }
                }
                else
                {
                    Log.Error("Authentication of PC {name} failed.", PCName);
                }
            });
        }


        /// <summary>
        /// Each entry carries either an IP or a PC name, never both, so one machine may appear
        /// twice.
        /// </summary>
        public List<AuthenticatedUser> GetUsersWithAccessRights()
        {
            var result = new List<AuthenticatedUser>();

            foreach (var ip in Server.IpFilter.AllAllowedIPs)
            {
                result.Add(new AuthenticatedUser { IPAddress = ip });
            }

            foreach (var PCName in Server.IpFilter.AllAllowedPCNames)
            {
                result.Add(new AuthenticatedUser { PCName = PCName });
            }

            return result;
        }


        public void StartAuthenticationByInterlockWithPCName(string PCName)
        {
            StartAuthenticationByInterlockWithPCNameAndIp(PCName);
        }
    }
}
