/*
 * Models one spreadsheet row for an import grid: the parsed item values plus a status Kind whose
 * setter notifies WPF bindings. ImportStep is a plain holder that pairs a row with a status, a
 * message and a Done count.
 */
#nullable disable

namespace SyteLix.Wpf.Views.Stock;

// حالة كل صف داخل الجدول
public enum ImportRowKind { Ready, Invalid, Duplicate, Processing, Added, Updated, Failed }

public class ImportRowResult : System.ComponentModel.INotifyPropertyChanged
{
    public int RowNumber { get; set; }
    public string ItemCode { get; set; }
    public string ItemName { get; set; }
    public double BuyPrice { get; set; }
    public double SellPrice { get; set; }
    public double OpeningQuantity { get; set; }
    public double MinStock { get; set; }

    ImportRowKind _kind; string _message;
    public ImportRowKind Kind
    {
        get => _kind;
        // Kind also raises change notices for StatusText, IsProblem and IsSuccess because they are
        // computed from it and have no setters of their own; dropping one would leave its bound
        // cell stale.
        set { _kind = value; OnChanged(nameof(Kind)); OnChanged(nameof(StatusText)); OnChanged(nameof(IsProblem)); OnChanged(nameof(IsSuccess)); }
    }
    public string Message
    {
        get => _message;
        set { _message = value; OnChanged(nameof(Message)); }
    }
    /// <summary>
    /// Ready and Processing count as neither a problem nor a success, so both flags stay false for
    /// rows not yet finished.
    /// </summary>
    public bool IsProblem => Kind == ImportRowKind.Invalid || Kind == ImportRowKind.Duplicate || Kind == ImportRowKind.Failed;
    public bool IsSuccess => Kind == ImportRowKind.Added || Kind == ImportRowKind.Updated;

    public string StatusText => Kind switch
    {
        ImportRowKind.Ready => "جاهز",
        ImportRowKind.Invalid => "✖ بيانات خاطئة",
        ImportRowKind.Duplicate => "⚠ مكرر بالملف",
        ImportRowKind.Processing => "⏳ جاري الحفظ",
        ImportRowKind.Added => "✔ أُضيف",
        ImportRowKind.Updated => "✔ تحدّث",
        ImportRowKind.Failed => "✖ فشل الحفظ",
        _ => ""
    };

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string p = null) => PropertyChanged?.Invoke(this, new(p));
}

internal sealed class ImportStep
{
    public ImportRowResult Row;
    public ImportRowKind Kind;
    public string Message;
    public int Done;
}
