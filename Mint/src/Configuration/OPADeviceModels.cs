/*
 * Supplies the fixed set of device model names the configuration accepts, ending with "Custom".
 */
using System.Collections.Generic;


namespace Mint.Configuration
{
    public static class OPADeviceModels
    {
        public static List<string> Models
        {
            get
            {
                // A new list is built on every read, so a caller that changes the returned list
                // does not change what later reads return.
                var list = new List<string>
                {
                    "Topas-Prime",
                    "HE-Topas",
                    "Opera-Solo",
                    "Topas-Twins",
                    "Topas-HR",
                    "Topas-White",
                    "SHBC-Topas-400",
                    "Orpheus",
                    "Orpheus-F",
                    "Opera-F",
                    "Orpheus-HP",
                    "Orpheus-ONE",
                    "Orpheus-Twins",
                    "Orpheus-N-2H",
                    "Orpheus-N-3H",
                    "Custom"
                };
                return list;
            }
        }
    }
}
