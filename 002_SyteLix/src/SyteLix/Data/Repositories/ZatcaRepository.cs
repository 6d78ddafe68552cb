/*
 * Reads sale and return bills from the database context for electronic-invoice submission and
 * records each submission's outcome on the same rows. GetBillsAsync builds one filtered query per
 * bill family, classifies each bill as standard or simplified by the length of the customer VAT
 * number, and merges both lists. GetInvoiceAsync dispatches on the invoice type to a builder that
 * loads the bill header and its non-deleted detail lines and maps them to invoice items. For
 * standard invoices that builder also attaches a client built from the bill and the customer
 * record. UpdateZatcaResultAsync writes either the success fields or the error text back, and the
 * send flag and result text it sets are what GetBillsAsync reads to derive each bill's status.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;

namespace SyteLix.Data.Repositories
{
    /// <summary>
    /// مستودع فواتير زاتكا — قائمة الفواتير + تجهيز الفاتورة للإرسال لزاتكا
    /// وتحديث نتيجة الإرسال (تم / خطأ) في نفس السجل (ZTisSend / ZTResult ...)
    /// </summary>
    public class ZatcaRepository : IZatcaRepository
    {
        /// <summary>
        /// Shared by every method. All queries use AsNoTracking except those in
        /// UpdateZatcaResultAsync, which needs tracked entities so that SaveChangesAsync writes its
        /// edits.
        /// </summary>
        private readonly SyteLixContext _context;
        /// <summary>
        /// A customer VAT number with at least this many characters marks a bill as standard, while
        /// a shorter, empty or null number makes it simplified. The same threshold is used both for
        /// filtering and for the InvoiceType set on each row.
        /// </summary>
        private const int VatNumberLength = 15;

        public ZatcaRepository(SyteLixContext context)
        {
            _context = context;
        }

        // ==================================================================
        /// <summary>
        /// قائمة فواتير المبيعات والمرتجع داخل النطاق الزمني مع التصنيف
        /// </summary>
        public async Task<List<ZatcaBillDto>> GetBillsAsync(
            DateTime fromDate, DateTime toDate, ZatcaInvoiceType type, ZatcaStatus status, string? keyword)
        {
            var startDay = fromDate.Date;
            // The range covers whole days. Time parts are dropped and the end bound is the
            // following midnight, used with <, so any time on toDate still includes all of that
            // day; equal from and to dates give one full day.
            var endDay = toDate.Date.AddDays(1);
            // A blank or whitespace keyword becomes null, which skips the keyword filters below;
            // any other keyword is trimmed.
            keyword = string.IsNullOrWhiteSpace(keyword) ? null : keyword.Trim();
            var result = new List<ZatcaBillDto>();

            // ----------------- فواتير المبيعات -----------------
            if (type is ZatcaInvoiceType.All or ZatcaInvoiceType.Simplified or ZatcaInvoiceType.Standard)
            {
                // Deleted and suspended sale bills, and those with a bill number of zero or less,
                // are not listed.
                var q = _context.SellBills.AsNoTracking()
                    .Where(x => !x.IsDeleted && !x.IsSusbend && x.BillNumber > 0
                             && x.BillDate >= startDay && x.BillDate < endDay);

                // Standard and Simplified filter by the VAT threshold. All keeps both, and the
                // classification happens in the projection.
                if (type == ZatcaInvoiceType.Standard)
                    q = q.Where(x => x.CustomerVatNo != null && x.CustomerVatNo.Length >= VatNumberLength);
                else if (type == ZatcaInvoiceType.Simplified)
                    q = q.Where(x => x.CustomerVatNo == null || x.CustomerVatNo.Length < VatNumberLength);

                // NotSent covers both Pending and Failed. A bill is Pending when it is unsent with
                // empty result text, and Failed when it is unsent with stored error text. Any
                // other status value adds no filter.
                switch (status)
                {
                    case ZatcaStatus.Sent:
                        q = q.Where(x => x.ZTisSend);
                        break;
                    case ZatcaStatus.NotSent:
                        q = q.Where(x => !x.ZTisSend);
                        break;
                    case ZatcaStatus.Pending:
                        q = q.Where(x => !x.ZTisSend && (x.ZTResult == null || x.ZTResult == ""));
                        break;
                    case ZatcaStatus.Failed:
                        q = q.Where(x => !x.ZTisSend && x.ZTResult != null && x.ZTResult != "");
                        break;
                }

                // The keyword matches as a substring of the bill number text or of the customer
                // name, so "12" matches bill 1203.
                if (keyword != null)
                    q = q.Where(x => x.BillNumber.ToString().Contains(keyword)
                                  || (x.CustomerName != null && x.CustomerName.Contains(keyword)));
                
                    // The Status computed here follows the same rules as the filter above, so a
                    // row's status agrees with the filter that selected it.
                    result.AddRange(await q.Select(x => new ZatcaBillDto
                {
                    Id = x.Id,
                    InvoiceType = !string.IsNullOrEmpty(x.CustomerVatNo) && x.CustomerVatNo.Length >= VatNumberLength
                        ? ZatcaInvoiceType.Standard : ZatcaInvoiceType.Simplified,
                    BillNumber = x.BillNumber, BillDate = x.BillDate,
                    CustomerName = x.CustomerName, CustomerVatNo = x.CustomerVatNo,
                    Total = x.Total, Tax = x.Tax,
                    Status = x.ZTisSend ? ZatcaStatus.Sent
                           : (x.ZTResult == null || x.ZTResult == "") ? ZatcaStatus.Pending : ZatcaStatus.Failed,
                    Result = x.ZTResult, UUID = x.ZTUUID, SendDate = x.ZTisSendDate,
                }).ToListAsync());
            }

            // ----------------- فواتير المرتجع -----------------
            if (type is ZatcaInvoiceType.All or ZatcaInvoiceType.SimplifiedReturn or ZatcaInvoiceType.StandardReturn)
            {
                // Each return row carries the VAT number of its linked sale bill through a
                // correlated subquery, so standard or simplified follows the original sale's
                // customer. A return whose sale bill isn't found gets a null VAT number and counts
                // as simplified.
                var qr = _context.ReturnSellBills.AsNoTracking()
                    .Where(r => !r.IsDeleted
                             && r.BillDate >= startDay && r.BillDate < endDay)
                    .Select(r => new
                    {
                        r,
                        vat = _context.SellBills.Where(s => s.Id == r.SellBillId)
                                 .Select(s => s.CustomerVatNo).FirstOrDefault()
                    });

                if (type == ZatcaInvoiceType.StandardReturn)
                    qr = qr.Where(x => x.vat != null && x.vat.Length >= VatNumberLength);
                else if (type == ZatcaInvoiceType.SimplifiedReturn)
                    qr = qr.Where(x => x.vat == null || x.vat.Length < VatNumberLength);

                // The same status rules as for sale bills, applied to the return row.
                switch (status)
                {
                    case ZatcaStatus.Sent:    qr = qr.Where(x => x.r.ZTisSend); break;
                    case ZatcaStatus.NotSent: qr = qr.Where(x => !x.r.ZTisSend); break;
                    case ZatcaStatus.Pending: qr = qr.Where(x => !x.r.ZTisSend && (x.r.ZTResult == null || x.r.ZTResult == "")); break;
                    case ZatcaStatus.Failed:  qr = qr.Where(x => !x.r.ZTisSend && x.r.ZTResult != null && x.r.ZTResult != ""); break;
                }

                if (keyword != null)
                    qr = qr.Where(x => x.r.BillNumber.ToString().Contains(keyword)
                                    || (x.r.CustomerName != null && x.r.CustomerName.Contains(keyword)));

                // CustomerVatNo on the DTO is the linked sale's VAT number, not a value from the
                // return row.
                result.AddRange(await qr.Select(x => new ZatcaBillDto
                {
                    Id = x.r.Id,
                    InvoiceType = !string.IsNullOrEmpty(x.vat) && x.vat.Length >= VatNumberLength
                        ? ZatcaInvoiceType.StandardReturn : ZatcaInvoiceType.SimplifiedReturn,
                    BillNumber = x.r.BillNumber, BillDate = x.r.BillDate,
                    CustomerName = x.r.CustomerName, CustomerVatNo = x.vat,
                    Total = x.r.Total, Tax = x.r.Tax,
                    Status = x.r.ZTisSend ? ZatcaStatus.Sent
                           : (x.r.ZTResult == null || x.r.ZTResult == "") ? ZatcaStatus.Pending : ZatcaStatus.Failed,
                    Result = x.r.ZTResult, UUID = x.r.ZTUUID, SendDate = x.r.ZTisSendDate,
                }).ToListAsync());
            }

            // Both lists are merged in memory and sorted by Kind, then by bill date.
            return result.OrderBy(x => x.Kind).ThenBy(x => x.BillDate).ToList();
        }

        // ==================================================================
        /// <summary>تجهيز نسخة الفاتورة لإرسالها</summary>
        public async Task<object?> GetInvoiceAsync(long billId, ZatcaInvoiceType type)
        {
            // Returns one of four invoice shapes typed as object. It returns null for any other
            // type value or when the bill is missing or deleted, so callers must check the runtime
            // type.
            return type switch
            {
                ZatcaInvoiceType.Simplified     => await GetSellBillAsync(billId, false),
                ZatcaInvoiceType.Standard       => await GetSellBillAsync(billId, true),
                ZatcaInvoiceType.SimplifiedReturn => await GetReturnBillAsync(billId, false),
                ZatcaInvoiceType.StandardReturn   => await GetReturnBillAsync(billId, true),
                _ => null
            };
        }

        /// <summary>
        /// Loads the non-deleted sale bill and its non-deleted detail lines in two queries. The
        /// standard flag selects the shape that carries client data.
        /// </summary>
        private async Task<object?> GetSellBillAsync(long billId, bool standard)
        {
            var bill = await _context.SellBills.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == billId && !x.IsDeleted);
            if (bill == null) return null;

            var details = await _context.SellBillDetails.AsNoTracking()
                .Where(x => x.SellBillId == billId && !x.IsDeleted)
                .ToListAsync();

            // Each detail line maps one to one to an item with a fixed VAT percent of 15. The name
            // joins item name and details with a dash and trims trailing dashes, so "Pen" with
            // empty details becomes "Pen".
            var items = details.Select(d => new InvoiceItem
            {
                ItemName = (d.ItemName + "-" + d.Details).TrimEnd('-'),
                Quantity = d.Quantity,
                ProductPrice = d.ItemDisplayPrice,
                DiscountValue = d.Discount,
                TotalPrice = d.priceNoTaxTotal,
                TotalPriceAfterDiscount = d.priceAfterDiscount,
                VatValue = d.Tax,
                TotalWithVat = d.SubTotal,
                VatPercent = 15
            }).ToList();

            // A bill without detail lines still yields one synthetic line built from the header
            // totals, so the item list is never empty.
            if (items.Count == 0)
                items.Add(SingleItem("مبيعات", bill.Total, bill.Tax, bill.Discount, bill.TotalBeforTax));

            if (!standard)
            {
                return new SellBillSimplifiedInvoice
                {
                    SellerId = bill.EmpId.ToString(),
                    BillNumber = bill.BillNumber.ToString(),
                    BillDate = bill.BillDate,
                    PaymentCode = GetPaymentCode(bill.PayMethod),
                    InvoiceDiscount = bill.Discount,
                    PayableAmount = bill.Total,
                    PO_Number = bill.BillNumber.ToString(),
                    Items = items
                };
            }

            // The standard shape uses the bill date for both delivery dates. It adds a client
            // built from the bill's customer id, name and VAT number.
            return new SellBillStandaredInvoice
            {
                BillNumber = bill.BillNumber.ToString(),
                BillDate = bill.BillDate,
                PaymentCode = GetPaymentCode(bill.PayMethod),
                InvoiceDiscount = bill.Discount,
                PayableAmount = bill.Total,
                PO_Number = bill.BillNumber.ToString(),
                ActualDeliveryDate = bill.BillDate,
                LatestDeliveryDate = bill.BillDate,
                Client = await BuildClientAsync(bill.CustomerId, bill.CustomerName, bill.CustomerVatNo),
                Items = items
            };
        }

        /// <summary>
        /// Mirrors GetSellBillAsync for return bills and adds the original bill number and a return
        /// reason.
        /// </summary>
        private async Task<object?> GetReturnBillAsync(long billId, bool standard)
        {
            var bill = await _context.ReturnSellBills.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == billId && !x.IsDeleted);
            if (bill == null) return null;

            var details = await _context.ReturnSellBillDetails.AsNoTracking()
                .Where(x => x.ReturnSellBillId == billId && !x.IsDeleted).ToListAsync();

            // Return details have no stored line totals, so the totals are derived here: price
            // without tax 10, quantity 3 and discount 2 give TotalPrice 30 and
            // TotalPriceAfterDiscount 28.
            var items = details.Select(d => new InvoiceItem
            {
                ItemName = (d.ItemName + "-" + d.Details).TrimEnd('-'),
                Quantity = d.Quantity,
                ProductPrice = d.ItemDisplayPrice,
                DiscountValue = d.Discount,
                TotalPrice = d.PriceNoTax * d.Quantity,
                TotalPriceAfterDiscount = d.PriceNoTax * d.Quantity - d.Discount,
                VatValue = d.Tax,
                TotalWithVat = d.SubTotal,
                VatPercent = 15
            }).ToList();

            if (items.Count == 0)
                items.Add(SingleItem("مبيعات", bill.Total, bill.Tax, bill.Discount, bill.TotalBeforTax));

            // The original sale supplies the reference bill number and, for standard returns, the
            // client data.
            var orig = await _context.SellBills.AsNoTracking().Where(s => s.Id == bill.SellBillId)
                .Select(s => new { s.BillNumber, s.CustomerId, s.CustomerName, s.CustomerVatNo })
                .FirstOrDefaultAsync();

            // If the original sale row isn't found, the stored SellBillId itself becomes the
            // reference text; for example, SellBillId 57 gives "57".
            var billNumberText = (orig?.BillNumber ?? bill.SellBillId).ToString();
            // A blank return reason is replaced by a fixed default reason text, so the field is
            // never empty.
            var reason = string.IsNullOrWhiteSpace(bill.ReturnReason) ? "رغبة العميل بارجاع المنتج" : bill.ReturnReason;

            if (!standard)
            {
                return new ReturnSellBillSimplifiedInvoice
                {
                    SellerId = bill.EmpId.ToString(),
                    BillNumber = bill.BillNumber.ToString(),
                    BillDate = bill.BillDate,
                    PaymentCode = GetPaymentCode(bill.PayMethodId),
                    InvoiceDiscount = bill.Discount,
                    PayableAmount = bill.Total,
                    OriginalBillNumber = billNumberText,
                    ReturnReason = reason,
                    Items = items
                };
            }

            // Client data come from the original sale. When that sale is missing, the id and VAT
            // number are null and only the return's own customer name is used, so BuildClientAsync
            // fills the rest with "0".
            return new ReturnSellBillStandaredInvoice
            {
                SellerId = bill.EmpId.ToString(),
                BillNumber = bill.BillNumber.ToString(),
                BillDate = bill.BillDate,
                PaymentCode = GetPaymentCode(bill.PayMethodId),
                InvoiceDiscount = bill.Discount,
                PayableAmount = bill.Total,
                ActualDeliveryDate = bill.BillDate,
                LatestDeliveryDate = bill.BillDate,
                OriginalBillNumber = billNumberText,
                ReturnReason = reason,
                Client = await BuildClientAsync(orig?.CustomerId, orig?.CustomerName ?? bill.CustomerName, orig?.CustomerVatNo),
                Items = items
            };
        }

        /// <summary>
        /// Every text field starts non-empty. The name and VAT number go through ts, which turns
        /// blank values into "0", and the address fields are fixed at "0".
        /// </summary>
        private async Task<ClientDto> BuildClientAsync(long? customerId, string? customerName, string? vatNo)
        {
            // القيم النصية الإلزامية: أي قيمة فارغة (null / "") ترفض الفاتورة -> وقوع
            // في Argument null on ReplaceEmptyTagValue عند التحقق من المخطط.
            // لا يسجل Buyer إلا بشرطين الدليل: cbc:ID و cbc:StreetName — نعبّئهما بـ "0"
            var client = new ClientDto
            {
                CustomerName = ts(customerName),
                RegistrationName = ts(customerName),
                VatNumber = ts(vatNo),
                ID = "0",
                StreetName = "0",
                BuildingNumber = "0",
                PlotIdentification = "0",
                CityName = "0",
                CitySubdivisionName = "0",
                PostalZone = "0"
            };
            // The customer table is consulted only for a positive id; otherwise the values passed
            // in stand.
            if (customerId.HasValue && customerId.Value > 0)
            {
                var c = await _context.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId);
                if (c != null)
                {
                    client.CustomerName = ts(c.CustomerName);
                    client.RegistrationName = ts(c.CustomerName);
                    // A blank customer tax number keeps the VAT number from the bill, or its "0"
                    // replacement, instead of overwriting it.
                    if (!string.IsNullOrWhiteSpace(c.TaxNumber)) client.VatNumber = c.TaxNumber.Trim();
                }
            }
            return client;
        }

        // ==================================================================
        public async Task<bool> IsSentAsync(long billId, ZatcaBillKind kind)
        {
            // Any kind other than Sale is checked against return bills. An unknown id yields
            // false.
            return kind == ZatcaBillKind.Sale
                ? await _context.SellBills.AsNoTracking().AnyAsync(x => x.Id == billId && x.ZTisSend)
                : await _context.ReturnSellBills.AsNoTracking().AnyAsync(x => x.Id == billId && x.ZTisSend);
        }

        // ==================================================================
        public async Task UpdateZatcaResultAsync(long billId, ZatcaBillKind kind, ZatcaResult result, string sentBy)
        {
            // A null error becomes a fixed unknown-error text, and longer text is cut to its first
            // 3900 characters before being stored.
            var error = result.Error ?? "خطأ غير معروف";
            if (error.Length > 3900) error = error.Substring(0, 3900);

            if (kind == ZatcaBillKind.Sale)
            {
                var bill = await _context.SellBills.FirstOrDefaultAsync(x => x.Id == billId);
                // Unknown ids and bills already marked sent return without saving, so a recorded
                // success is never overwritten by a later result.
                if (bill == null || bill.ZTisSend) return;
                // A failure leaves the send flag false and stores the error text. GetBillsAsync
                // then reports the bill as Failed, and a retry can still update it.
                if (result.IsSuccess)
                {
                    bill.ZTisSend = true;
                    // On success the result text holds the sender instead of an error.
                    // GetBillsAsync checks the send flag first, so these rows show as Sent.
                    bill.ZTResult = sentBy;
                    bill.ZTUUID = result.UUID;
                    bill.ZTinvoiceHash = result.InvoiceHash;
                    bill.ZTQr = result.QRCode;
                    // The send date is stored in local time.
                    bill.ZTisSendDate = DateTime.Now;
                }
                else bill.ZTResult = error;
            }
            else
            {
                // The same handling for return bills.
                var bill = await _context.ReturnSellBills.FirstOrDefaultAsync(x => x.Id == billId);
                if (bill == null || bill.ZTisSend) return;
                if (result.IsSuccess)
                {
                    bill.ZTisSend = true;
                    bill.ZTResult = sentBy;
                    bill.ZTUUID = result.UUID;
                    bill.ZTinvoiceHash = result.InvoiceHash;
                    bill.ZTQr = result.QRCode;
                    bill.ZTisSendDate = DateTime.Now;
                }
                else bill.ZTResult = error;
            }

            // Called on the context before saving. SaveChangesAsync then persists whichever
            // tracked fields were changed above.
            _context.FixNullValues();
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Quantity is 1 and the unit price equals the tax-inclusive total. For example, total 115,
        /// tax 15, discount 0 and before-tax total 100 give TotalPrice 100, TotalPriceAfterDiscount
        /// 100 and TotalWithVat 115.
        /// </summary>
        private static InvoiceItem SingleItem(string name, double total, double tax, double discount, double totalBeforeTax) => new()
        {
            ItemName = name, Quantity = 1,
            ProductPrice = total, DiscountValue = discount,
            TotalPrice = totalBeforeTax, TotalPriceAfterDiscount = totalBeforeTax - discount,
            VatValue = tax, TotalWithVat = total, VatPercent = 15
        };

        // طريقة الدفع حسب مخطط زاتكا: 10 نقدا ، 48 بطاقة ، 30 آجل ، 42 شيك (كود PaymentMeansCode)
        private static int GetPaymentCode(string? payMethod) => payMethod switch
        {
            "Cash"     => 10,
            "Installments" => 30,
            "Check"     => 42,
            "Mada"     => 48,
            "CashMada" => 48,
            _          => 48,
        };

        // يفرّغ القيمة إلى "0" لو فارغة — يلغي وقوع Argument null في التحقق من المخطط
        internal static string ts(string? s) => !string.IsNullOrWhiteSpace(s) ? s.Trim() : "0";
    }
}
