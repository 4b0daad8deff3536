/*
 * Picks the concrete motor configuration class while reading JSON. The HardwareType value selects
 * a class from the Types table, and an instance of that class is created and then filled from the
 * same JSON object. Writing uses the serializer's default, because CanWrite is false.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mint.Configuration
{
    /// <summary>
    /// Reads a stored motor into the MotorConfiguration subclass of its HardwareType; types
    /// without a subclass of their own stay MotorConfiguration. Writing is left to the default.
    /// </summary>
    public class MotorConfigurationJsonConverter : JsonConverter
    {
        /// <summary>
        /// Hardware types not listed here fall back to plain MotorConfiguration, and so does a
        /// missing HardwareType. Every listed class needs a public parameterless constructor,
        /// because Activator.CreateInstance is called without arguments.
        /// </summary>
        private static readonly Dictionary<MotorsHardwareType, Type> Types = new Dictionary<MotorsHardwareType, Type>
        {
            [MotorsHardwareType.Demo] = typeof(FakeMotorConfiguration),
            [MotorsHardwareType.Topas3_V0] = typeof(Topas3MotorConfiguration),
            [MotorsHardwareType.PI_V0] = typeof(PIMotorConfiguration),
            [MotorsHardwareType.Harpia_V0] = typeof(HarpiaV0MotorConfiguration),
            [MotorsHardwareType.Eth_V0] = typeof(EthV0MotorConfiguration),
            [MotorsHardwareType.Piezo_V0] = typeof(PiezoMotorConfiguration),
        };

        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(MotorConfiguration).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            // Loading the whole object first lets HardwareType be read before any instance exists,
            // wherever the property sits in the stored text.
            var json = JObject.Load(reader);
            var hardwareType = json["HardwareType"]?.ToObject<MotorsHardwareType>() ?? MotorsHardwareType.Invalid;
            var motor = (MotorConfiguration)Activator.CreateInstance(Types.TryGetValue(hardwareType, out var type) ? type : typeof(MotorConfiguration));
            using (var jsonReader = json.CreateReader())
            {
                // Populate fills the instance created above rather than letting the serializer
                // create its own, so the chosen subclass is what comes back.
                serializer.Populate(jsonReader, motor);
            }
            return motor;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
