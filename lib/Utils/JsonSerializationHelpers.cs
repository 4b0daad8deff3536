using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace Utils
{
    /// <summary>
    /// JSON (Newtonsoft) helpers.
    /// </summary>
    public static class JsonSerializationHelpers
    {
        /// <summary>
        /// A deep copy made by serializing to JSON and back: only what serializes is copied.
        /// Collections that the constructor fills are replaced, not appended to.
        /// </summary>
        public static T DeepCloneUsingJsonSerialization<T>(this T source)
        {
            var settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source, settings), settings);
        }

        /// <summary>
        /// The object that the JSON text holds, or default(T) (logged) when the text does not parse.
        /// </summary>
        public static T ParseFromStringNoThrow<T>(this string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not parse {Type} from JSON", typeof(T).Name);
                return default(T);
            }
        }

        /// <summary>
        /// A hash (hex SHA-256) of the object's JSON form: equal for objects that serialize alike.
        /// </summary>
        public static string CalculateHashUsingJsonSerializer<T>(this T source)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(source)));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }
    }
}
