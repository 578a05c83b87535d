/*
 * Parses JSON text once and rebuilds it recursively as plain containers and values, so callers
 * keep results without holding the parser's document.
 */
namespace NSimpleJson
{
    using System.Text.Json;

    /// <summary>
    /// Reads JSON text as JsonObject, JsonArray, string, long (whole numbers), double, bool or
    /// null; System.Text.Json does the parsing.
    /// </summary>
    internal static class SimpleJson
    {
        public static object DeserializeObject(string json)
        {
            // The document is disposed when this block ends, so ToObject must turn every element
            // into objects of its own; no JsonElement may be returned.
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                return ToObject(document.RootElement);
            }
        }

        private static object ToObject(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    JsonObject obj = new JsonObject();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        // A repeated member name keeps its last value, since the indexer
                        // overwrites what was stored before.
                        obj[property.Name] = ToObject(property.Value);
                    }
                    return obj;
                case JsonValueKind.Array:
                    JsonArray array = new JsonArray();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        array.Add(ToObject(item));
                    }
                    return array;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    long whole;
                    // Whole numbers that fit a long become long, e.g. 8 gives 8L; a value such as
                    // 1.5, or one beyond long's range, falls back to double.
                    return element.TryGetInt64(out whole) ? (object)whole : element.GetDouble();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                default:
                    // JSON null reaches this branch and maps to null.
                    return null;
            }
        }
    }
}
