/*
 * Shapes the data for ZATCA e-invoicing. It covers simplified (B2C) and standard (B2B) sale
 * invoices, a return form of each, the InvoiceItem lines all four share, the ClientDto buyer block
 * carried by the standard forms, and the ZatcaResult of a submission. The classes hold data only.
 * Their initializers give every invoice an empty BillNumber and an empty item list, and the
 * standard forms a blank ClientDto, so these members are not null on a fresh object.
 */
using System;
using System.Collections.Generic;

namespace SyteLix.Data.Dto
{
    /// <summary>
    /// فاتورة مبسطة (B2C - المستهلك النهائي)
    /// </summary>
    public class SellBillSimplifiedInvoice
    {
        public string BillNumber { get; set; } = "";
        public string SellerId { get; set; }
        public DateTime BillDate { get; set; }
        public int PaymentCode { get; set; }
        public double InvoiceDiscount { get; set; }
        public double PayableAmount { get; set; }
        public string InvoiceTypId { get; set; }
        /// <summary>
        /// Unlike the standard sale form, this simplified sale also carries a purchase order number
        /// and an original bill number.
        /// </summary>
        public string PO_Number { get; set; }
        public string OriginalBillNumber { get; set; }
        /// <summary>
        /// Items is typed as IEnumerable, so any sequence can be assigned; the default is an empty
        /// List.
        /// </summary>
        public IEnumerable<InvoiceItem> Items { get; set; } = new List<InvoiceItem>();

    }

    /// <summary>
    /// فاتورة قياسية (B2B - فاتورة ضريبية)
    /// يجب أن تحتوي على معلومات العميل
    /// </summary>
    public class SellBillStandaredInvoice
    {
        public string BillNumber { get; set; } = "";
        /// <summary>
        /// A new invoice starts with an empty client whose fields are all null, not with a null
        /// Client.
        /// </summary>
        public ClientDto Client { get; set; } = new ClientDto();
        public DateTime BillDate { get; set; }
        public int PaymentCode { get; set; }
        public double InvoiceDiscount { get; set; }
        public double PayableAmount { get; set; }
        public string InvoiceTypId { get; set; }
        public string PO_Number { get; set; }
        /// <summary>
        /// Both delivery dates are non-nullable, so one left unset holds DateTime.MinValue.
        /// </summary>
        public DateTime ActualDeliveryDate { get; set; }
        public DateTime LatestDeliveryDate { get; set; }
        public IEnumerable<InvoiceItem> Items { get; set; } = new List<InvoiceItem>();

    }

    /// <summary>
    /// فاتورة مرتجع مبسطة (B2C)
    /// يجب الربط بالفاتورة الأصلية عبر BillingReferenceID
    /// </summary>
    public class ReturnSellBillSimplifiedInvoice
    {
        public string BillNumber { get; set; } = "";
        public string SellerId { get; set; }
        public DateTime BillDate { get; set; }
        public int PaymentCode { get; set; }
        public double InvoiceDiscount { get; set; }
        public double PayableAmount { get; set; }
        public string InvoiceTypId { get; set; }
        public string OriginalBillNumber { get; set; }  // الربط بالفاتورة الأصلية
        public string ReturnReason { get; set; }
        public IEnumerable<InvoiceItem> Items { get; set; } = new List<InvoiceItem>();

    }

    /// <summary>
    /// فاتورة مرتجع قياسية (B2B)
    /// </summary>
    public class ReturnSellBillStandaredInvoice
    {
        public string BillNumber { get; set; } = "";
        public string SellerId { get; set; }
        /// <summary>
        /// Unlike the standard sale form, this return form also carries SellerId.
        /// </summary>
        public ClientDto Client { get; set; } = new ClientDto();
        public DateTime BillDate { get; set; }
        public int PaymentCode { get; set; }
        public double InvoiceDiscount { get; set; }
        public double PayableAmount { get; set; }
        public string InvoiceTypId { get; set; }
        public DateTime ActualDeliveryDate { get; set; }
        public DateTime LatestDeliveryDate { get; set; }
        public string OriginalBillNumber { get; set; }  // الربط بالفاتورة الأصلية
        public string ReturnReason { get; set; }
        public IEnumerable<InvoiceItem> Items { get; set; } = new List<InvoiceItem>();

    }

    /// <summary>
    /// بند الفاتورة
    /// </summary>
    public class InvoiceItem
    {
        /// <summary>
        /// ItemName defaults to an empty string, while the tax category and exemption fields have
        /// no default and start null.
        /// </summary>
        public string ItemName { get; set; } = "";
        public double VatPercent { get; set; }
        public double DiscountValue { get; set; }
        public double ProductPrice { get; set; }
        public double Quantity { get; set; }
        public double TotalPrice { get; set; }
        public double TotalPriceAfterDiscount { get; set; }
        public double VatValue { get; set; }
        public double TotalWithVat { get; set; }
        public string TaxCategoryId { get; set; }
        public string TaxExemptionReasonCode { get; set; }
        public string TaxExemptionReason { get; set; }
    }

    /// <summary>
    /// معلومات العميل (للفواتير القياسية)
    /// </summary>
    public class ClientDto
    {
        /// <summary>
        /// Every field is a nullable string, so a standard invoice may leave any buyer detail
        /// unset.
        /// </summary>
        public string? ID { get; set; }
        public string? StreetName { get; set; }
        public string? BuildingNumber { get; set; }
        public string? PlotIdentification { get; set; }
        public string? CityName { get; set; }
        public string? PostalZone { get; set; }
        public string? CitySubdivisionName { get; set; }
        public string? RegistrationName { get; set; }
        public string? VatNumber { get; set; }
        public string? CustomerName { get; set; }
    }

    /// <summary>
    /// نتيجة إرسال الفاتورة لـ ZATCA
    /// </summary>
    public class ZatcaResult
    {
        public string ClearanceStatus { get; set; }       // حالة التصفية
        public string QRCode { get; set; }                 // QR Code مرجع (مُحلل من الرد)
        public string ResponseQRCode { get; set; }         // QR Code من رد ZATCA
        public bool IsSuccess { get; set; }                // هل نجح الإرسال
        public string? Error { get; set; }              // أخطاء التحقق
        public string InvoiceHash { get; set; }          // الهاش المرجعي
        public string UUID { get; set; }                 // المعرف الفريد
        public long Index { get; set; }                   // رقم المعاملة
        public string BillId { get; set; }               // معرف الفاتورة
    }
}
