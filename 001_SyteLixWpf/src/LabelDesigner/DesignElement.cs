using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyteLix.Wpf.LabelDesigner
{
    /// <summary>عنصر واحد على الملصق: نص ثابت أو حقل بيانات، مع موقع وحجم ونمط.</summary>
    public sealed class DesignElement
    {
        public string Id { get; set; } = "";

        /// <summary>
        /// The converter decides which JSON forms of the type are read; IsBarcode compares it
        /// ignoring case.
        /// </summary>
        [JsonConverter(typeof(LabelElementTypeJsonConverter))]
        public string Type { get; set; } = "Text";

        // المواقع والأحجام بوحدات العرض (بكسل CSS).
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public string? StaticText { get; set; }
        public string? FieldKey { get; set; }
        public double FontSize { get; set; } = 10;
        public bool Bold { get; set; }
        /// <summary>0=يسار، 1=وسط (افتراضي)، 2=يمين — يقبل أيضاً الاسم كسلسلة نصية.</summary>
        [JsonConverter(typeof(LabelTextAlignJsonConverter))]
        public int TextAlign { get; set; } = 1;
        public string? FontFamilyName { get; set; }

        [JsonIgnore]
        public bool IsBarcode => string.Equals(Type, "Barcode", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A shallow copy: strings are immutable, so the copy shares no editable state, but the Id
        /// is copied too and is the same unless changed.
        /// </summary>
        public DesignElement Copy() => (DesignElement)MemberwiseClone();

        public override string ToString() => LabelDesignerWindow.Describe(this);
    }
}
