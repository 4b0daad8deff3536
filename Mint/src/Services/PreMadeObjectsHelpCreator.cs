/*
 * Turns a fixed table of JSON samples into ready-made objects: Create walks the static Values map,
 * deserializes each JSON string into an instance of the type it is keyed by, and collects the
 * results in a new PremadeObjectFinder. Each call builds its finder afresh from the table, so
 * adding a sample only needs a new entry in Values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Mint;
using Newtonsoft.Json;
using WCFRestHelpGenerator.Generator;

namespace Mint.Services
{
    internal static class PreMadeObjectsHelpCreator
    {
        public static PremadeObjectFinder Create()
        {
            var jSerializer = new DotNetJSONSerializer();
            var premadeFinder = new PremadeObjectFinder();

            foreach (var item in Values)
            {
                // The JSON text goes first and the target type second; the type key from Values
                // decides what class the text becomes.
                var dserializedValue = jSerializer.DeSerialize(item.Value, item.Key);
                // Each result is stored in a pair whose first item is the constant true, alongside
                // the deserialized object.
                premadeFinder.PreMadeObjects.Add(Tuple.Create(true, dserializedValue));
            }

            return premadeFinder;
        }

        /// <summary>
        /// Keyed by type, so the table holds at most one sample per type; an entry's string must
        /// match the JSON shape that type deserializes from, and the escaped line breaks only
        /// format the text.
        /// </summary>
        static Dictionary<Type, string> Values { get; } = new Dictionary<Type, string>()
        {
            {
                typeof(OutputData),
                "{\r\n  \"ActualInteraction\": \"SH-SIG\",\r\n  \"IdlerWavelength\": 1877.5919732441471,\r\n  \"Interaction\": \"SH-SIG\",\r\n  \"IsForBackgroundMeasurement\": false,\r\n  \"IsUserActionCompleted\": true,\r\n  \"IsWaitingForUserAction\": false,\r\n  \"IsWavelengthSettingInProgress\": false,\r\n  \"IsWavelengthStrict\": true,\r\n  \"Messages\": [\r\n    {\r\n      \"Image\": \"WS4-WS1 SHS 570-730..png\",\r\n      \"IsCritical\": false,\r\n      \"IsNew\": true,\r\n      \"MessengerIndex\": 0,\r\n      \"SeparationDeviceIndex\": 1,\r\n      \"Text\": \"Output from NirUVis port \\\"G3\\\" (Check output port selector place), SHS polarization - horizontal\"\r\n    }\r\n  ],\r\n  \"MotorPositions\": [\r\n    {\r\n      \"Key\": 7,\r\n      \"Value\": 96.125\r\n    },\r\n    {\r\n      \"Key\": 0,\r\n      \"Value\": -3.2198341440418297\r\n    },\r\n    {\r\n      \"Key\": 1,\r\n      \"Value\": 2.4196875\r\n    },\r\n    {\r\n      \"Key\": 2,\r\n      \"Value\": -3.8092227912657748\r\n    },\r\n    {\r\n      \"Key\": 3,\r\n      \"Value\": 55.899457861015279\r\n    },\r\n    {\r\n      \"Key\": 4,\r\n      \"Value\": 0\r\n    },\r\n    {\r\n      \"Key\": 6,\r\n      \"Value\": 0\r\n    },\r\n    {\r\n      \"Key\": 8,\r\n      \"Value\": 0\r\n    }\r\n  ],\r\n  \"OpticalDeviceOutputs\": [\r\n    {\r\n      \"Key\": 1,\r\n      \"Value\": 700\r\n    },\r\n    {\r\n      \"Key\": 0,\r\n      \"Value\": 1400\r\n    }\r\n  ],\r\n  \"OtherDevicesOutputs\": [],\r\n  \"SignalWavelength\": 1400,\r\n  \"Wavelength\": 700,\r\n  \"WavelengthSettingCompletionPart\": 1\r\n}"
            },
        };
    }
}
