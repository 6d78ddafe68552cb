/*
 * Numbers the invoice print templates from 1 to 50 with no gaps. Members 1 to 26 carry an Arabic
 * Display name and an English Description. Members 27 to 50 carry neither, so code that reads
 * those attributes gets nothing back for them. Reading by member name works for every value.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace SyteLix.Data.Enums;

public enum PrintTypes
{
    /// <summary>
    /// Values run from 1 to 50 and are likely persisted; add new templates at the end and never
    /// renumber existing ones.
    /// </summary>
    [Display(Name = "نقطة بيع"), Description("Point of Sale")]
    DirectPrinter = 1,

    [Display(Name = "فاتورة ضريبية مبسطه- مقاس حراري"), Description("Simplified Tax Invoice - Thermal")]
    CashirPrinter = 2,

    /// <summary>
    /// This Display name ends with a space, as do those of values 5, 15, 16 and 17; the name for
    /// value 22 begins with one. An exact text match against these labels must keep those spaces.
    /// </summary>
    [Display(Name = "فاتورة ضريبية مبسطه- A4 "), Description("Simplified Tax Invoice - A4")]
    A4 = 3,

    [Display(Name = "فاتورة ضريبية"), Description("Tax Invoice")]
    B2B = 4,

    [Display(Name = "فاتورة ضريبية مبسطه- A4 Small "), Description("Simplified Tax Invoice - A4 Small")]
    A4Small = 5,

    /// <summary>
    /// The member name is lowercase, so a case-sensitive Enum.Parse of "Custom" won't match it.
    /// </summary>
    [Display(Name = "فاتورة نقطية مخصصه"), Description("Custom POS Invoice")]
    custom = 6,

    [Display(Name = "فاتورة نقطة بيع -pdf"), Description("POS Invoice - PDF")]
    CashierPosPdf = 7,

    [Display(Name = "فاتورة ضريبية مختصرة"), Description("Short Tax Invoice")]
    B2BSimple = 8,

    [Display(Name = "فاتورة جهاز متنقل80"), Description("Mobile Device Invoice 80")]
    BillMobile80 = 9,

    [Display(Name = "فاتورة التبغ"), Description("Tobacco Invoice")]
    BillTombak = 10,

    [Display(Name = "فاتورة الذهب"), Description("Gold Invoice")]
    GoldBill = 11,

    [Display(Name = "فاتورة جهاز متنقل58"), Description("Mobile Device Invoice 58")]
    BillMobile58 = 12,

    [Display(Name = "فاتورة غير ضريبية"), Description("Non-Tax Invoice")]
    BillNoTax = 13,

    [Display(Name = "فاتورة مقاولات"), Description("Contracting Invoice")]
    ContractBill = 14,

    [Display(Name = "فاتورة الخياطه -جدول "), Description("Tailoring Invoice - Table")]
    Tailorbilltable = 15,

    [Display(Name = "فاتورة الخياطه -صوره "), Description("Tailoring Invoice - Image")]
    TailorbillThobe = 16,

    [Display(Name = "فاتورة مستخلص ضريبية "), Description("Tax Extract Invoice")]
    ContractBill2 = 17,

    [Display(Name = "فاتورة الخياطه -المسميات المعدله"), Description("Tailoring Invoice - Custom Labels")]
    TailorBillNamesDyn = 18,

    /// <summary>
    /// The member name TemplateOil differs from its Description, Vehicles Invoice. VehicleTemplate
    /// (23) is a separate template.
    /// </summary>
    [Display(Name = "فاتورة المركبات"), Description("Vehicles Invoice")]
    TemplateOil = 19,

    [Display(Name = "فاتورة تدريب"), Description("Training Invoice")]
    TrainingBill = 20,

    [Display(Name = "فاتورة ضريبية مع ملاحظات"), Description("Tax Invoice with Notes")]
    TaxInvoiceWithNote = 21,

    [Display(Name = " نقطة بيع نموذج2"), Description("Point of Sale - Template 2")]
    CashirPrinterPos2 = 22,

    [Display(Name = "نموذج المركبات الجديد"), Description("New Vehicle Template")]
    VehicleTemplate = 23,

    /// <summary>
    /// Both labels of ContractBill3 say Contracting Invoice 2, while ContractBill2 (17) is the Tax
    /// Extract Invoice. The digit in a member name doesn't match its label.
    /// </summary>
    [Display(Name = "فاتورة مقاولات 2"), Description("Contracting Invoice 2")]
    ContractBill3 = 24,
    [Display(Name = "مطاعم Fdx"), Description("Restaurant Fdx")]
    ResturantFdx = 25,
    [Display(Name = "فاتورة ليبيا"), Description("Libya Invoice")]
    LibyaA4Bill = 26,
    /// <summary>
    /// Templates named by the print-template map (PrintTemplates); only A4 has a report yet.
    /// </summary>
    ThermalPrinter = 27,
    Lace = 28,
    LaceB2B = 29,
    LaceContracting = 30,
    LaceGovernment = 31,
    /// <summary>
    /// The trailing 2 doesn't mean a later value: A4GovernmentNOFooter2 is 32, while
    /// A4GovernmentNOFooter is 38.
    /// </summary>
    A4GovernmentNOFooter2 = 32,
    Thermal = 33,
    Lace384 = 34,
    LaceTakhasos = 35,
    LaceTakhasosB2B = 36,
    Lace384B2B = 37,
    A4GovernmentNOFooter = 38,
    Lace384ContractingGroup = 39,
    Lace384Contracting = 40,
    A4ContractingGroup = 41,
    A4Contracting = 42,
    A4Government = 43,
    A5 = 44,
    LaceTropic = 45,
    A4B2B = 46,
    Lace2Copies = 47,
    A4Dock = 48,
    ThermalB2B = 49,
    A4DockB2B = 50
}
