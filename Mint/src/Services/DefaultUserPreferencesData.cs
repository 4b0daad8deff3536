using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// Preferences handed to clients that have none of their own (DefaultUserPreferences.json).
    /// No defaults are defined yet, so the file holds an empty object.
    /// </summary>
    [DataContract]
    public class DefaultUserPreferencesData
    {
    }
}
