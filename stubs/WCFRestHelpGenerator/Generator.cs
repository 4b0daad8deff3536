// Stands in for the WCFRestHelpGenerator library (not served here), which builds help pages for WCF
// REST services. Only the sample-object list and the JSON reader that the product fills it with are
// called; the samples are kept for a help page, which this stand-in does not render.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace WCFRestHelpGenerator
{
    // The product imports this namespace; nothing in it is used.
    internal static class NamespaceMarker
    {
    }
}

namespace WCFRestHelpGenerator.Generator
{
    /// <summary>
    /// Sample objects shown as example replies; the flag marks a sample to use.
    /// </summary>
    public class PremadeObjectFinder
    {
        public List<Tuple<bool, object>> PreMadeObjects { get; } = new List<Tuple<bool, object>>();
    }

    /// <summary>
    /// Reads JSON in the WCF data contract format (dictionaries as Key/Value lists).
    /// </summary>
    public class DotNetJSONSerializer
    {
        public object DeSerialize(string json, Type type)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return new DataContractJsonSerializer(type).ReadObject(stream);
            }
        }
    }
}
