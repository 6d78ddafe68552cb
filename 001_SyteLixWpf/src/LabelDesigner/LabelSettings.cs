using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyteLix.Wpf.LabelDesigner;

/// <summary>
/// 라벨/픽업 설정값을 한 곳에서 관리하는 정적 클래스
/// LocalApplicationData\SyteLix\label-settings.json 에 저장
///
/// 사용법:
///   var s = LabelSettings.Current;          // 현재 설정 (캐시됨)
///   s.OffsetXmm = 2.3; s.Save();            // 값 바꾸고 저장
/// </summary>
public sealed class LabelSettings
{
    // ── 저장 위치 ──────────────────────────────────
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyteLix", "label-settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Null until first access; Current loads once and then always returns this instance until Save
    /// replaces it.
    /// </summary>
    private static LabelSettings? _current;

    /// <summary>어디서든 이 프로퍼티로 설정에 접근 (JSON 로드 1회 후 캐시)</summary>
    public static LabelSettings Current => _current ??= Load();

    public string PrinterName { get; set; } = "";

    /// <summary>
    /// Stored as the enum name rather than its number, so the JSON stays readable.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PrinterLanguage Language { get; set; }
    public string TemplateFile { get; set; } = "ProductLabel.spl";

    // ── 위치/품질 ──────────────────────────────────
    public double OffsetXmm { get; set; } = 0;
    public double OffsetYmm { get; set; } = 0;
    public bool Rotate180 { get; set; } = false;
    /// <summary>
    /// Dpi, Darkness and Speed stay null when not set so the printer's own values apply.
    /// </summary>
    public int? Dpi { get; set; } = null;          // null = 프린터 자동
    public int? Darkness { get; set; } = null;     // null = 프린터 자동
    public int? Speed { get; set; } = null;        // null = 프린터 자동
    public double GapMm { get; set; } = 2.0;        // 라벨 간격

    /// <summary>A4 시트(흰 종이) 모드 — 체크하면 N×M 라벨을 A4에 찍는다</summary>
    public bool UseA4Sheet { get; set; } = false;
    public int SheetColumns { get; set; } = 3;          // 가로 칸 수
    public int SheetRows { get; set; } = 8;             // 세로 줄 수
    /// <summary>
    /// Defaults describe a 3 by 8 sheet, 24 labels.
    /// </summary>
    public double SheetMarginLeftMm { get; set; } = 7;  // 좌 여백 (3열 24칸 기본 레이아웃)
    public double SheetMarginTopMm { get; set; } = 13;  // 상 여백
    public double SheetHorizontalGapMm { get; set; } = 2.5; // 칸 사이 가로 간격

    /// <summary>칸 사이 세로 간격 (mm)</summary>
    public double SheetVerticalGapMm { get; set; } = 0;

    // ── 저장/로드 ──────────────────────────────────
    public static LabelSettings Load()
    {
        // Any read or parse failure, like a locked file or malformed JSON, falls back to defaults
        // instead of throwing, so a broken file never blocks startup.
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LabelSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new();
        }
        catch { }
        return new();
    }

    public void Save()
    {
        // The SyteLix folder may not exist on first save; WriteAllText would fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
        // Save makes this instance the cached Current, so later reads see it even if it was loaded
        // separately.
        _current = this; // 캐시 갱신
    }

    /// <summary>라벨 템플릿(.spl) 경로. Labels 폴더가 없으면 생성한다</summary>
    public string TemplatePath
    {
        get
        {
            // Relative to the executable folder, not the settings folder, so templates ship beside
            // the app.
            var dir = Path.Combine(AppContext.BaseDirectory, "Labels");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, TemplateFile);
        }
    }

    // ── LabelPrintOptions로 변환 (서비스에 넘길 때 사용) ──
    public LabelPrintOptions ToOptions(int startPosition = 1) => new()
    {
        Language = Language,
        OffsetXmm = OffsetXmm,
        OffsetYmm = OffsetYmm,
        Rotate180 = Rotate180,
        Dpi = Dpi,
        Darkness = Darkness,
        Speed = Speed,
        GapMm = GapMm,
        Sheet = UseA4Sheet ? new SheetLayout
        {
            Columns = SheetColumns,
            Rows = SheetRows,
            MarginLeftMm = SheetMarginLeftMm,
            MarginTopMm = SheetMarginTopMm,
            HorizontalGapMm = SheetHorizontalGapMm,
            VerticalGapMm = SheetVerticalGapMm,
            StartPosition = startPosition
        } : null
    };
}
