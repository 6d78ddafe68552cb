/*
 * Gathers one bill's header, its lines and its audit issues, and derives display text from them.
 * OverallLevel takes the highest Level among Issues by the enum's numeric values, and
 * AuditHeadline reads from it. Item count and total quantity are recomputed from Lines on each
 * read, so they follow changes to that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyteLix.Data.Helpers;

/// <summary>ملخص عرض فاتورة واحدة - يجمع بيانات الرأس + البنود + أي ملاحظات من التدقيق.</summary>
public class BillView
{
    public BillKind Kind { get; set; }
    public long Id { get; set; }
    public long BillNumber { get; set; }
    public DateTime? BillDate { get; set; }
    public string PartyName { get; set; } = "";
    public string PartyPhone { get; set; } = "";
    public string PartyRef { get; set; } = "";
    public string EmpName { get; set; } = "";
    public string PayMethod { get; set; } = "";

    public double TotalBeforTax { get; set; }
    public double Tax { get; set; }
    public double Discount { get; set; }
    public double Total { get; set; }
    public double Paid { get; set; }
    public double Remain { get; set; }

    public bool IsSync { get; set; }
    public bool IsSuspended { get; set; }

    /// <summary>
    /// Both lists start empty rather than null, so the derived properties work on a fresh instance,
    /// and an empty Issues list yields Ok.
    /// </summary>
    public List<BillLineView> Lines { get; set; } = new();
    public List<BillAuditIssue> Issues { get; set; } = new();

    /// <summary>الخطورة الكلية: أعلى خطورة من الملاحظات، أو Ok لو لا ملاحظات.</summary>
    public AuditLevel OverallLevel
        => Issues.Count == 0 ? AuditLevel.Ok : Issues.Max(i => i.Level);

    /// <summary>
    /// Every kind other than Sale is labelled as a purchase bill.
    /// </summary>
    public string KindText => Kind == BillKind.Sale ? "فاتورة بيع" : "فاتورة شراء";
    public string PartyLabel => Kind == BillKind.Sale ? "العميل" : "المورد";
    public string PartyDisplay => string.IsNullOrWhiteSpace(PartyName) ? "—" : PartyName;
    public string SyncText => IsSync ? "مرحّلة للسحابة" : "غير مرحّلة";
    public int ItemsCount => Lines.Count;
    /// <summary>
    /// Sums Quantity alone and leaves FreeQuantity out: lines of 2 and 3.5 give 5.5.
    /// </summary>
    public double TotalQuantity => Lines.Sum(l => l.Quantity);

    /// <summary>
    /// Ok, or any level not listed, falls to the last branch, the clean-bill headline.
    /// </summary>
    public string AuditHeadline => OverallLevel switch
    {
        AuditLevel.Error => "الفاتورة غير مطابقة للمخزون - يرجى المراجعة",
        AuditLevel.Warning => "الفاتورة تحتاج مراجعة",
        AuditLevel.Info => "تم الفحص - ملاحظات للعلم",
        _ => "الفاتورة سليمة ومطابقة للمخزون",
    };
}
