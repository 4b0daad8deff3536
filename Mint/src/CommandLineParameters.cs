/*
 * Holds the options read from the process command line through the CommandLine library's Option
 * attributes: two flags and a configuration folder path.
 */
using CommandLine;
using System.Linq;

namespace Mint
{
    public class CommandLineParameters
    {
        [Option("autostart", Required = false, HelpText = "autostart?")]
        public bool AutoStart { get; set; }

        /// <summary>
        /// ExternalNetworkInterfaces reads this flag so that it does not relaunch with admin rights
        /// a second time.
        /// </summary>
        [Option("previouslyRequestedAdmin", Required = false, HelpText = "Had previous admin rights request")]
        public bool HasPreviousAdminRightsRequest { get; set; }

        [Option("ConfigurationFolder", Required = false, HelpText = "Full path to configuration folder or relative, starting from executable directory")]
        public string ConfigurationFolder { get; set; }
    }
}
