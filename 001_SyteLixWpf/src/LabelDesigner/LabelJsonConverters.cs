using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyteLix.Wpf.LabelDesigner;

/// <summary>
/// نوع العنصر في ملف .spl: نص ("Text") أو باركود ("Barcode")، مكتوبًا اسمًا أو رقمًا (0 نص، 1 باركود).
/// يُكتب دائمًا اسمًا.
/// </summary>
public sealed class LabelElementTypeJsonConverter : JsonConverter<string>
{
    private static readonly string[] Names = { "Text", "Barcode" };

    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number)
            return reader.TryGetInt32(out int n) && n >= 0 && n < Names.Length ? Names[n] : Names[0];
        var text = reader.GetString();
        return string.IsNullOrWhiteSpace(text) ? Names[0] : text.Trim();
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}

/// <summary>
/// محاذاة النص كما يوثقها DesignElement: 0 يسار، 1 وسط، 2 يمين؛ تُقرأ رقمًا أو اسمًا
/// ("left" / "center" / "right")، وتُكتب رقمًا.
/// </summary>
public sealed class LabelTextAlignJsonConverter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number)
            return reader.TryGetInt32(out int n) && n is >= 0 and <= 2 ? n : 1;
        var text = reader.GetString()?.Trim().ToLowerInvariant();
        return text switch
        {
            "left" => 0,
            "center" or "centre" => 1,
            "right" => 2,
            _ => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v is >= 0 and <= 2 ? v : 1
        };
    }

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value);
}
