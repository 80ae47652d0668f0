/*
 * Shared camelCase, null-omitting JSON options and a culture-invariant number formatter.
 */
using System.Globalization;
using System.Text.Json;

namespace BriroLia.NativeCore;

internal static class CoreJson
{
    public static readonly JsonSerializerOptions Camel = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Rounds to at most four decimals and drops trailing zeros, so 1.23456 gives 1.2346 and 2.0
    /// gives 2.
    /// </summary>
    public static string Fmt(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
}
