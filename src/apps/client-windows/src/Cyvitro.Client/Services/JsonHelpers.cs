/*
 * Reads one named property from a JSON element and falls back to a fixed default when the element
 * is not an object, the property is absent, or its kind or range does not fit.
 */
using System;
using System.Text.Json;

namespace Cyvitro.Client.Services;

public static class JsonHelpers
{
    public static string StringOrEmpty(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// A fractional or out-of-range number also yields 0; 3.5 fails TryGetInt64 and returns 0.
    /// </summary>
    public static long Int64OrZero(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : 0;

    public static int Int32OrZero(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : 0;

    /// <summary>
    /// Only a literal true counts; the string "true" or the number 1 yields false.
    /// </summary>
    public static bool BoolOrFalse(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// The fallback is the current UTC time, so a missing or malformed date reads as now.
    /// </summary>
    public static DateTimeOffset DateOrNow(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.String && value.TryGetDateTimeOffset(out var date) ? date : DateTimeOffset.UtcNow;

    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value);
    }
}
