namespace SyteLix.Data.Helpers;

/// <summary>
/// نوع حركة الصنف.
/// </summary>
public enum StockMoveType
{
    /// <summary>بداية التسجيل</summary>
    HistoryStart = 0,
    /// <summary>
    /// The explicit value groups keep item events below 10, sales from 10 and purchases from 20.
    /// </summary>
    ItemCreated = 1,
    ItemEdited = 2,

    /// <summary>تسوية/جرد يدوي</summary>
    ManualAdjust = 3,
    ItemDeleted = 4,

    /// <summary>تعديل سعر أو بيانات الصنف بدون تغيير الكمية</summary>
    CostChange = 5,

    /// <summary>بيع — منصرف (direction = −qty)</summary>
    Sale = 10,

    /// <summary>عكس حركة بيع عند تعديل الفاتورة.</summary>
    SaleEditReverse,

    /// <summary>مرتجع مبيع — وارد (direction = +qty)</summary>
    SaleReturn,

    /// <summary>شراء — وارد (direction = +qty)</summary>
    Purchase = 20,

    /// <summary>عكس حقيقي، نظير SaleEditReverse للمشتريات.</summary>
    PurchaseEditReverse
}
