using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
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
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source, ReadSettings), ReadSettings);
        }

        /// <summary>
        /// Settable members are replaced; get-only collections (filled in place) are reused.
        /// </summary>
        private static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings { ContractResolver = new ReplaceWhereWritableResolver() };

        private class ReplaceWhereWritableResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.ObjectCreationHandling = property.Writable ? ObjectCreationHandling.Replace : ObjectCreationHandling.Reuse;
                return property;
            }
        }

        /// <summary>
        /// The object that the JSON text holds, or default(T) (logged) when the text does not parse.
        /// </summary>
        public static T ParseFromStringNoThrow<T>(this string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, ReadSettings);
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

        /// <summary>
        /// Empty when the file parses as a non-null T, else the reason it does not.
        /// </summary>
        public static string CheckJsonFileSanity<T>(this string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(System.IO.File.ReadAllText(path), ReadSettings) == null ? "File holds no object." : "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
