/*
 * Wraps System.Text.Json so reads match property names case-insensitively and writes follow the
 * runtime type.
 */
using System.Text.Json;

namespace MidaRa.Helpers
{
    /// <summary>System.Text.Json with case-insensitive reads; [JsonPropertyName] is honoured.</summary>
    public static class JsonHelper
    {
        private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

        public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, ReadOptions);

        /// <summary>
        /// Passing GetType() writes the properties of the actual derived type, with default
        /// options; a null value throws on GetType.
        /// </summary>
        public static string Serialize(object value) => JsonSerializer.Serialize(value, value.GetType());
    }
}
