using System.Collections.Generic;

namespace Mint.WebSocket
{
    /// <summary>
    /// One WebSocket message: each changed value keyed by its message id, e.g. {"Values":{"100":true}}.
    /// </summary>
    public class PushStateChangedPayload
    {
        public Dictionary<int, object> Values { get; } = new Dictionary<int, object>();

        public PushStateChangedPayload(int id, object value)
        {
            Values[id] = value;
        }

        public PushStateChangedPayload(int id, object value, int secondId, object secondValue) : this(id, value)
        {
            Values[secondId] = secondValue;
        }
    }
}
