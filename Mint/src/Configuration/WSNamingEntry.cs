/*
 * Holds one naming entry: a DoubleRange with long and short names for a device type, plus an
 * Interactions list. The list starts empty and can be filled after construction, because only its
 * reference is read-only.
 */
using Mint.Hardware.Topas3;
using Mint.Abstractions.Generic;
using Mint.OpticalSystem;
using System;
using System.Collections.Generic;

namespace Mint.Configuration
{
    class WSNamingEntry
    {
        public DoubleRange Range { get; }
        public string LongName { get; }
        public string ShortName { get; }
        public DeviceType Device { get; }
        public List<string> Interactions { get; } = new List<string>();

        public WSNamingEntry(DoubleRange range, string longName, string shortName, DeviceType device)
        {
            Range = range;
            LongName = longName;
            ShortName = shortName;
            Device = device;
        }

        /// <summary>
        /// Empty constructor for serialization
        /// </summary>
        public WSNamingEntry()
        { }
    }
}
