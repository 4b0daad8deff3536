/*
 * Resolves the editable properties of a LaserSettings object into property descriptions and edits
 * them the way the editor would. The edits cover numeric text, a string, a bool, an enum, list
 * items and a nested object. It then writes them back with SetObjectValuesWithPropertyDescription.
 * The object itself changes only at that write-back step. Returns 0 when the name, the list length
 * and the nested delay came through.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using VisualPropertyEditor.Abstractions.Classes;
using VisualPropertyEditor.Abstractions.Enums;

namespace Examples
{
    /// <summary>
    /// 016 VisualPropertyEditorAbstractions: resolves the editable properties of a settings object,
    /// edits some of them as the editor would (numeric text, string, enum, list items, a nested
    /// object), writes them back and prints the changed object. Argument: the new wavelength as text
    /// (default 1030.5 in the current culture).
    /// </summary>
    internal static class PropertyEditorExample
    {
        public enum PulseMode
        {
            Single,
            Burst
        }

        public class Shutter
        {
            public int DelayMs { get; set; } = 20;
        }

        public class LaserSettings
        {
            public double Wavelength { get; set; } = 800;
            public string Name { get; set; } = "Seed";
            public bool Enabled { get; set; }
            public PulseMode Mode { get; set; }
            public List<int> Dividers { get; set; } = new List<int> { 1, 2 };
            public Shutter Shutter { get; set; } = new Shutter();
            /// <summary>
            /// Marked JsonIgnore; the list of skipped properties printed by Run shows whether this
            /// one and the getter-only ReadOnly are left out.
            /// </summary>
            [JsonIgnore] public string Hidden { get; set; } = "not edited";
            public string ReadOnly => "no setter";

            public override string ToString()
            {
                return $"Wavelength {Wavelength}, Name {Name}, Enabled {Enabled}, Mode {Mode}, Dividers [{string.Join(",", Dividers)}], Shutter.DelayMs {Shutter.DelayMs}";
            }
        }

        public static int Run(string[] args)
        {
            var settings = new LaserSettings();
            Console.WriteLine($"before: {settings}");
            var result = PropertyHelper.GetTypePropertyDescriptions(typeof(LaserSettings), settings, true);
            foreach (var d in result.AvailableProperties)
            {
                Console.WriteLine($"  {d.PropertyName}: {d.GeneralProperty}{(d.GeneralProperty == PossibleTypes.List ? " of " + d.ListProperty + " x" + d.ListItems.Count : "")}");
            }
            // FailedProperties holds the properties that could not be described; only their names
            // are printed.
            Console.WriteLine($"skipped: {string.Join(", ", result.FailedProperties.Select(d => d.PropertyName))}");

            // ToDictionary throws if two descriptions share a property name.
            var byName = result.AvailableProperties.ToDictionary(d => d.PropertyName);
            // The default is formatted in the current culture, giving "1030,5" under a
            // comma-decimal culture.
            byName["Wavelength"].NumericValueAsString = args.Length > 0 ? args[0] : 1030.5.ToString();
            byName["Name"].ValueAsString = "Amplifier";
            byName["Enabled"].ValueAsBool = true;
            byName["Mode"].ValueAsEnum = PulseMode.Burst;
            // Dividers start as [1, 2]; setting item 1 gives [1, 4].
            byName["Dividers"].ListItems[1].NumericValueAsString = "4";
            // Appending a clone of item 0 gives [1, 4, 1], and the next line turns it into [1, 4,
            // 8], so three items are expected.
            byName["Dividers"].ListItems.Add((PropertyDescription)byName["Dividers"].ListItems[0].Clone(false));
            byName["Dividers"].ListItems[2].NumericValueAsString = "8";
            // Nested objects are edited through InnerPropertyDescriptions; DelayMs goes from 20 to
            // 35.
            byName["Shutter"].InnerPropertyDescriptions.First(d => d.PropertyName == "DelayMs").NumericValueAsString = "35";

            PropertyHelper.SetObjectValuesWithPropertyDescription(settings, result.AvailableProperties);
            Console.WriteLine($"after:  {settings}");
            // Wavelength, Enabled and Mode are printed but not checked.
            return settings.Name == "Amplifier" && settings.Dividers.Count == 3 && settings.Shutter.DelayMs == 35 ? 0 : 1;
        }
    }
}
