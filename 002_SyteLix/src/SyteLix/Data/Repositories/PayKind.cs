namespace SyteLix.Data.Repositories;

/// <summary>
/// نوع فئة الدفع:
/// Unknown = 0 (فئة غير مصنّفة)، Cash = 1، Mada (شبكة) = 2، CashMada = 3، Ajel (آجل) = 4.
/// </summary>
public enum PayKind
{
    /// <summary>
    /// These numbers differ from PayMethods, where Mada is 3 and Installments is 2; do not cast
    /// between the two.
    /// </summary>
    Unknown = 0,
    Cash = 1,
    Mada = 2,
    CashMada = 3,
    Ajel = 4
}
