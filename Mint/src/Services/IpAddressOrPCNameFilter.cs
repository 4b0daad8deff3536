using Newtonsoft.Json;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using Utils;

namespace Mint.Services
{
    /// <summary>
    /// This class allows us to check if a call is allowed or not by default.
    /// If the possibility is false, then no calls will be allowed.
    /// Otherwise, we could have a white list that is populated by re-resolving using the reverse
    /// and then check if the PC Name is the allowed type
    /// </summary>
    [DataContract]
    public class IpAddressOrPCNameFilter : IDisposable
    {
        /// <summary>
        /// If true, then this overrides the allowed setting.
        /// </summary>
        [DataMember]
        public bool OverrideAllowAll { get; set; } = false;
        /// <summary>
        /// Fixed to true, so every GET passes regardless of the white lists.
        /// </summary>
        public bool AllowAllGetRequests { get => true; }

        [DataMember]
        private HashSet<string> AllowedIPs { get; set; } = new HashSet<string>();

        [DataMember]
        private HashSet<string> AllowedPcNames { get; set; } = new HashSet<string>();

        public List<string> AllAllowedIPs => this.AllowedIPs.ToList();
        public List<string> AllAllowedPCNames => this.AllowedPcNames.ToList();

        /// <summary>
        /// Not marked DataMember, so this blacklist and the name cache start empty after each
        /// deserialization.
        /// </summary>
        private HashSet<string> UnknownIPsBlackList = new HashSet<string>();
        private ConcurrentDictionary<string, string> IpToPcNameCache = new ConcurrentDictionary<string, string>();

        protected Subject<bool> WhiteListChangedSub = new Subject<bool>();
        public IObservable<bool> WhiteListChanged => WhiteListChangedSub.AsObservable();

        public void AddIPToWhiteList(string ip)
        {
            if(string.IsNullOrWhiteSpace(ip))
            {
                throw new ArgumentException("ip should not be null, empty or whitespace");
            }

            this.AllowedIPs.Add(ip);

            // Subscribers get a change notice even when the value was already in the set.
            this.WhiteListChangedSub.OnNext(false);
        }

        public void AddPCNameToWhiteList(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("name should not be null, empty or whitespace");
            }

            this.AllowedPcNames.Add(name);

            this.WhiteListChangedSub.OnNext(false);
        }

        public bool CheckIpAddress(string address, string httpMethod)
        {
            // The override is checked first and lets every caller through, ahead of all lists and
            // lookups.
            if(this.OverrideAllowAll)
            {
                return true;
            }

            // httpMethod must not be null here.
            if(this.AllowAllGetRequests && httpMethod.ToUpperInvariant() == "GET")
            {
                return true;
            }

            // A listed IP is accepted directly, with no DNS lookup.
            if (this.AllowedIPs.Contains(address))
            {
                return true;
            }

            // A cached name is reused without a new lookup, so a later DNS change is not seen for
            // that address.
            if(!this.IpToPcNameCache.TryGetValue(address, out string pcName))
            {
                // Exists in black list, so that we don't look up names every time, if we failed once.
                if (this.UnknownIPsBlackList.Contains(address))
                {
                    // Once the lookup has failed, the address stays refused, even if a later DNS
                    // entry or added PC name would match; only adding the IP itself lets it in.
                    return false;
                }

                string host = null;
                try
                {
                    // The name from the reverse lookup only counts when it resolves back to the same address.
                    var resolvedName = Dns.GetHostEntry(address)?.HostName;
                    // A reverse name is trusted only when a forward lookup of that name returns
                    // the caller's address.
                    if (resolvedName != null
                        && IPAddress.TryParse(address, out IPAddress callerIp)
                        && ResolvesTo(resolvedName, callerIp))
                    {
                        // Upper-cased so PC names compare in upper case; an entry in
                        // AllowedPcNames must be in upper case to ever match.
                        host = resolvedName.ToUpperInvariant();
                    }
                }
                catch
                {
                }

                if(host != null)
                {
                    // In order to get the PC Name, I will get the host name which could be for instance
                    // APPLAPTOP01.DOMAIN.COM as the resolved one. From this, I will just split by . and then
                    // pick the first element, which will have to correspond to the PC name which is APPLAPTOP01
                    pcName = host.Split('.').FirstOrDefault();
                    this.IpToPcNameCache[address] = pcName;
                }
                else 
                {
                    this.UnknownIPsBlackList.Add(address);
                }
            }

            if (pcName == null)
            {
                return false;
            }

            return AllowedPcNames.Contains(pcName);
        }

        private static bool ResolvesTo(string hostName, IPAddress ip)
        {
            var candidates = ip.IsIPv4MappedToIPv6 ? new[] { ip, ip.MapToIPv4() } : new[] { ip };
            return Dns.GetHostAddresses(hostName).Any(a => candidates.Any(c => c.Equals(a)));
        }

        /// <summary>
        /// Parsing does not throw; the helper's result on bad JSON decides what the caller gets.
        /// </summary>
        public static IpAddressOrPCNameFilter ParseFromJson(string json) =>
            JsonSerializationHelpers.ParseFromStringNoThrow<IpAddressOrPCNameFilter>(json);

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Completes nothing; subscribers just stop getting WhiteListChanged notices.
                    this.WhiteListChangedSub?.Dispose();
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
