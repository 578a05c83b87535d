/*
 * Holds JSON object members by name and writes them back as JSON text.
 */
namespace NSimpleJson
{
    using System.Collections.Generic;
    using System.Text.Json;

    internal class JsonObject : Dictionary<string, object>
    {
        public override string ToString()
        {
            return JsonSerializer.Serialize(this);
        }
    }
}
