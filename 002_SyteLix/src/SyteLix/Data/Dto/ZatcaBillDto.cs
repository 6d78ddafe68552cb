/*
 * Bindable row for one bill in the ZATCA submission list. Invoice fields are plain properties.
 * Selection, status, result, UUID and send date raise change notifications through MvvmLight's
 * Set. The Arabic type and status labels and the kind are derived from InvoiceType and Status.
 */
using GalaSoft.MvvmLight;

namespace SyteLix.Data.Dto;

public class ZatcaBillDto : ObservableObject
{
    // ── الحقول ───────────────────────────────────
    private bool _isSelected;
    private ZatcaStatus _status;
    private string? _result;
    private string? _uuid;
    private DateTime? _sendDate;

    // ── بيانات الفاتورة ──────────────────────────
    public long Id { get; set; }
    public ZatcaInvoiceType InvoiceType { get; set; }
    public long BillNumber { get; set; }
    public DateTime BillDate { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerVatNo { get; set; }
    public double Total { get; set; }
    public double Tax { get; set; }

    // ── نوع الفاتورة ─────────────────────────────
    public ZatcaBillKind Kind =>
        InvoiceType is ZatcaInvoiceType.SimplifiedReturn or ZatcaInvoiceType.StandardReturn
            ? ZatcaBillKind.Return
            : ZatcaBillKind.Sale;

    /// <summary>
    /// True for both simplified and standard returns.
    /// </summary>
    public bool IsReturn => Kind == ZatcaBillKind.Return;

    /// <summary>
    /// Unlisted invoice types get an empty name.
    /// </summary>
    public string TypeName => InvoiceType switch
    {
        ZatcaInvoiceType.Simplified => "فاتورة مبسطة",
        ZatcaInvoiceType.Standard => "فاتورة ضريبية",
        ZatcaInvoiceType.SimplifiedReturn => "مرتجع مبسط",
        ZatcaInvoiceType.StandardReturn => "مرتجع ضريبي",
        _ => ""
    };

    // ── حالة الترحيل ─────────────────────────────
    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public ZatcaStatus Status
    {
        get => _status;
        set
        {
            // Set returns true only when the value actually changes, and StatusName has no setter
            // of its own, so this extra notice is what refreshes the status label.
            if (Set(ref _status, value))
                RaisePropertyChanged(nameof(StatusName));
        }
    }

    /// <summary>
    /// Any status other than Sent or Failed shows the pending label.
    /// </summary>
    public string StatusName => Status switch
    {
        ZatcaStatus.Sent => "مرحّلة",
        ZatcaStatus.Failed => "فشل",
        _ => "بانتظار الترحيل"
    };

    public string? Result
    {
        get => _result;
        set => Set(ref _result, value);
    }

    public string? UUID
    {
        get => _uuid;
        set => Set(ref _uuid, value);
    }

    public DateTime? SendDate
    {
        get => _sendDate;
        set => Set(ref _sendDate, value);
    }
}
