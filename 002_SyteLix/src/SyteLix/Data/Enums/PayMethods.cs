/*
 * Payment methods with Arabic display names. Values don't follow declaration order: Mada is 3 and
 * Installments is 2.
 */
using System.ComponentModel.DataAnnotations;

namespace SyteLix.Data.Enums;

public enum PayMethods
{
    [Display(Name = "نقدي")]
    Cash = 1,
    [Display(Name = "شبكة ")]
    Mada = 3,
    [Display(Name = "آجل")]
    Installments = 2,
    [Display(Name = "شبكه - نقد")]
    CashMada = 4,

    /// <summary>تحويل.</summary>
    [Display(Name = "تحويل")]
    Transfer = 5
}
