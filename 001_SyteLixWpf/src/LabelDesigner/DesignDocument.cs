/*
 * Holds one label design: its name, its size in millimetres (50 by 30 by default) and its
 * elements, which start as an empty list.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyteLix.Wpf.LabelDesigner
{
    public sealed class DesignDocument
    {
        public string Name { get; set; } = "ملصق جديد";
        public double WidthMm { get; set; } = 50;
        public double HeightMm { get; set; } = 30;
        public List<DesignElement> Elements { get; set; } = new();
    }
}
