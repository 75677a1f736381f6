/*
 * Finds a JSON document embedded in this assembly by resource-name suffix and deserializes it into
 * the requested type.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenriRio.Core
{
    internal static class EngineeringCatalogResource
    {
        /// <summary>
        /// Enums are read only by their declared names, and numeric enum values are rejected.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            Converters = { new JsonStringEnumConverter(null, false) }
        };

        internal static T Read<T>(string suffix) where T : class
        {
            var assembly = typeof(EngineeringCatalogResource).Assembly;
            // Single throws unless exactly one resource matches; the leading dot keeps "a.json"
            // from matching "xa.json".
            var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith("." + suffix, StringComparison.Ordinal));
            using var stream = assembly.GetManifestResourceStream(name);
            // A JSON null result becomes InvalidDataException.
            return JsonSerializer.Deserialize<T>(stream!, Options) ?? throw new InvalidDataException("Empty engineering catalog: " + suffix);
        }
    }
}
