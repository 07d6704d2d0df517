/*
 * Reads a Fix from JSON either as an object whose only property is "$raw" holding the raw integer,
 * or through Fix.FromJson for any other form.
 */
using System.Text.Json;

namespace Protocol1401.Combat;

public static class FixedJson
{
    public static Fix ReadPrepared(this JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("$raw", out var raw))
        {
            if (!SingleProperty(value)) throw new FormatException("Prepared raw scalar has extra fields");
            return new Fix(raw.GetInt64());
        }
        return Fix.FromJson(value);
    }

    static bool SingleProperty(JsonElement value)
    {
        var enumerator = value.EnumerateObject();
        return enumerator.MoveNext() && !enumerator.MoveNext();
    }
    public static Fix ReadFix(this JsonElement number) => Fix.FromJson(number);
}
