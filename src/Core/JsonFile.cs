using System.IO;
using System.Text.Json;

namespace ElteRel.Core
{
    /// <summary>
    /// Every file the launcher reads or writes is plain JSON with web names (camelCase, read
    /// without regard to case).
    /// </summary>
    internal static class JsonFile
    {
        internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

        /// <summary>
        /// Null when the file is missing or is not the expected JSON.
        /// </summary>
        internal static T? TryRead<T>(string path) where T : class
        {
            try
            {
                return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) : null;
            }
            catch (JsonException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        internal static void Write<T>(string path, T value) => File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}
