/*
 * Extension methods read an integer from a map of JSON elements. They accept a JSON number or a
 * numeric string, and otherwise return 0 or null.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BriroLia;

internal static class JsonDictionaryExtensions
{
    public static int TryGetInt(this Dictionary<string, JsonElement> d, string key)
    {
        if (!d.TryGetValue(key, out var element)) return 0;
        // A number with a fractional part or outside the Int32 range makes GetInt32 throw, while a
        // string that fails to parse falls through to the fallback.
        if (element.ValueKind == JsonValueKind.Number) return element.GetInt32();
        if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out var parsed)) return parsed;
        return 0;
    }

    public static int? TryGetNullableInt(this Dictionary<string, JsonElement> d, string key)
    {
        if (!d.TryGetValue(key, out var element)) return null;
        if (element.ValueKind == JsonValueKind.Number) return element.GetInt32();
        if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out var parsed)) return parsed;
        return null;
    }
}
