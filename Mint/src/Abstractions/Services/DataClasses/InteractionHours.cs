/*
 * Plain data holders for shutter open time: a total hour count and the time it was last reset,
 * broken down per named interaction.
 */
using System;
using System.Collections.Generic;

namespace Mint.Abstractions.Services.DataClasses
{
    public class ShutterOpenHours
    {
        public double TotalOpenHours { get; set; }

        public DateTime LastResetTime { get; set; }

        public List<InteractionHours> InteractionHours { get; set; } = new List<InteractionHours>();
    }

    public class InteractionHours
    {
        public string Interaction { get; set; }
        public double OpenHours { get; set; }
    }
}
