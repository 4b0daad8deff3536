using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace Mint.Abstractions.Misc
{
    /// <summary>
    /// Provides runtime version of .net framework.
    /// List of framework release version ids available at: https://learn.microsoft.com/en-us/dotnet/framework/migration-guide/versions-and-dependencies
    /// </summary>
    static class NetVersionChecker
    {
        /// <summary>
        /// Gets a current version of .NET framework some default in case there's a bug
        /// </summary>
        public static Version GetFrameworkVersion()
        {
            // The Release DWORD under the v4 Full key identifies the installed 4.x framework.
            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                if (ndpKey != null)
                {
                    // A missing Release value reads as 0 and falls through to 0.0.0.0.
                    int releaseKey = Convert.ToInt32(ndpKey.GetValue("Release") ?? 0);

                    // Each threshold is a lower bound, so the checks must stay in descending order
                    // and the first match wins. Any newer release maps to 4.8.
                    if (releaseKey >= 528040) // .NET Framework 4.8 or later
                        return new Version(4, 8, 0);
                    else if (releaseKey >= 461808) // .NET Framework 4.7.2
                        return new Version(4, 7, 2);
                    else if (releaseKey >= 461308) // .NET Framework 4.7.1
                        return new Version(4, 7, 1);
                    else if (releaseKey >= 460798) // .NET Framework 4.7
                        return new Version(4, 7, 0);
                    else if (releaseKey >= 394802) // .NET Framework 4.6.2
                        return new Version(4, 6, 2);
                    else if (releaseKey >= 394254) // .NET Framework 4.6.1
                        return new Version(4, 6, 1);
                    else if (releaseKey >= 393295) // .NET Framework 4.6
                        return new Version(4, 6, 0);
                    else if (releaseKey >= 379893) // .NET Framework 4.5.2
                        return new Version(4, 5, 2);
                    else if (releaseKey >= 378675) // .NET Framework 4.5.1
                        return new Version(4, 5, 1);
                    else if (releaseKey >= 378389) // .NET Framework 4.5
                        return new Version(4, 5, 0);
                    else
                        return new Version(0,0,0,0);
                }
                else
                    return new Version(0, 0, 0, 0);
            }
        }
    }
}
