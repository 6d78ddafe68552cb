/*
 * Saves, reads and updates sales bills and their detail lines through one shared EF Core context.
 * SaveNewBillAsync works inside a single transaction. It recomputes the totals and any bill-wide
 * discount from the lines with CalcLine and ApplyBillDiscount, then settles the paid and remaining
 * amounts for the payment method. Next it creates or loads the header, assigns bill and order
 * numbers, and saves the header to get its Id. On edit it reverses the old lines and replaces
 * them, and it moves stock out for bills that are not held. Bills flagged IsSusbend are held: they
 * get OrderNo 0, no stock movement, and most list queries skip them. Deletion is soft through
 * IsDeleted, and each save resets IsSync so the sync query picks the bill up again.
 */
using DAL;
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Enums;
using SyteLix.Data.Helpers;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
namespace SyteLix.Data.Repositories
{
    /// <summary>
    /// Every query and save goes through the one injected context and its change tracker; only
    /// SaveNewBillAsync opens an explicit transaction.
    /// </summary>
    public class SellBillRepository : ISellBillRepository
    {
        /// <summary>
        /// SaveNewBillAsync clears this context's change tracker after a failure, so entities from
        /// an aborted save are not written by a later SaveChanges on the same instance.
        /// </summary>
        private readonly SyteLixContext _context;
        /// <summary>
        /// These are the three stored meal-position values. NormalizeMealPosition maps any other
        /// value onto MealLocal, and only MealDelivery keeps the delivery app fields when a bill is
        /// saved.
        /// </summary>
        private const string MealLocal = "محلي";
        private const string MealTakeaway = "سفري";
        private const string MealDelivery = "توصيل";
        private static string NormalizeMealPosition(string value)
        {
            // Null, blank or unknown input gives MealLocal. A value with surrounding spaces is
            // compared after trimming, so a padded MealTakeaway comes back trimmed.
            var position = value?.Trim();
            return position == MealTakeaway || position == MealDelivery ? position : MealLocal;
        }

        // حساب سطر واحد (إجمالي السطر يطابق الفاتورة تماماً)
        private static (double PlainLine, double TaxVal, double GrossLine) CalcLine(SellBillDetailDto l, bool enableVat)
        {
            // The line amount before tax is rounded to 3 places. Example: Quantity 2 and
            // PriceNoTax 10 give 20.
            double plainLine = Math.Round(l.Quantity * l.PriceNoTax, 3);
            // Tax stays zero when the item has no sell tax or the branch has VAT off, so GrossLine
            // is then PlainLine rounded to 2 places.
            double taxVal = 0;
            if (l.IsSellTaxApplied && enableVat)
            {
                // For tax-included prices, the tax is the gap between the display price and
                // PriceNoTax; otherwise 15% of the display price is added. Example with Quantity
                // 2: included, display 11.5 and PriceNoTax 10 give (11.5 - 10) * 2 = 3; excluded,
                // display 10 gives 10 * 0.15 * 2 = 3.
                taxVal = l.IsSellTaxIncluded
                    ? Math.Round((l.ItemDisplayPrice - l.PriceNoTax) * l.Quantity, 3)
                    : Math.Round(l.ItemDisplayPrice * 0.15 * l.Quantity, 3);
            }
            // The gross is rounded to 2 places; in the example 20 + 3 gives 23. SaveNewBillAsync
            // stores all three values on the detail row, so the lines match what GetLinesGross
            // summed for the header.
            double grossLine = Math.Round(plainLine + taxVal, 2);
            return (plainLine, taxVal, grossLine);
        }

        // مجموع أسطر الفاتورة الإجمالي (شامل الضريبة) — نفس طريقة حساب كل سطر
        private static double GetLinesGross(SellBillDto bill, bool enableVat)
        {
            // Lines with ItemId 0 or less are skipped, as in ApplyBillDiscount and the detail loop
            // of SaveNewBillAsync, and a null line list gives 0. Each line's GrossLine is summed
            // and the sum is rounded again to 2 places.
            return Math.Round(bill.SellBillDetailDtos?.Where(l => l.ItemId > 0).Sum(l => CalcLine(l, enableVat).GrossLine) ?? 0, 2);
        }

        // قسمة الخصم على الفاتورة كلها
        private static void ApplyBillDiscount(SellBillDto bill, double discountWithTax, bool enableVat)
        {
            // Only real item lines count. With none, or with a gross of zero or less, the bill
            // totals stay exactly as the caller sent them.
            var lines = bill.SellBillDetailDtos?.Where(l => l.ItemId > 0).ToList();
            if (lines == null || lines.Count == 0) return;

            double linesGross = GetLinesGross(bill, enableVat);
            if (linesGross <= 0) return;

            // With VAT off the rate is 0, so the discounted total is simply the gross less the
            // discount, and no tax is split out.
            decimal taxRate = enableVat ? 0.15m : 0m;
            // The discount is rounded to 2 places and clamped to the range 0 to linesGross. A
            // negative value means no discount, and an oversized one brings the total to 0.
            decimal discount = Math.Clamp(Math.Round((decimal)discountWithTax, 2), 0, (decimal)linesGross);
            // Worked example with VAT on: gross 115 and discount 11.5 give 103.5 here, then 90
            // without tax, 13.5 tax and a total of 103.5.
            decimal priceBeforeDiscount = (decimal)linesGross - discount;
            decimal priceNoTaxDiscount = priceBeforeDiscount / (1 + taxRate);
            decimal taxDiscount = priceNoTaxDiscount * taxRate;
            decimal total = Math.Round(priceNoTaxDiscount + taxDiscount, 2);
            // This is the gross less the new total, so it still includes the tax share: 115 -
            // 103.5 = 11.5 in the example. It is the value that ends up in bill.Discount.
            decimal discountWithoutTax = Math.Round((decimal)linesGross - total, 2);

            // The lines' pre-tax amounts are summed; in the example they come to 100.
            decimal linesPlain = Math.Round((decimal)lines.Sum(l => CalcLine(l, enableVat).PlainLine), 3);
            // This is the pre-tax part of the discount: 11.5 / 1.15 = 10 in the example.
            decimal totalNoTax = Math.Round(discountWithoutTax / (1 + taxRate), 3);
            // Tax after the discount is total plus the discount's pre-tax part minus the pre-tax
            // lines: 103.5 + 10 - 100 = 13.5. That is the same 13.5 contained in the 103.5 total.
            decimal taxVal = Math.Round(total + totalNoTax - linesPlain, 3);

            // Both pre-discount fields get the pre-tax lines sum, so TotalBeforTax is measured
            // before the discount while Total is after it. SaveNewBillAsync copies these DTO
            // fields onto the stored header.
            bill.totalBeforeDiscount = (double)linesPlain;
            bill.TotalBeforTax = (double)linesPlain;
            bill.Tax = (double)taxVal;
            bill.Total = (double)total;
            bill.Discount = (double)discountWithoutTax;
        }

        public SellBillRepository(SyteLixContext context)
        {
            _context = context;
        }
        /// <summary>
        /// Returns the saved bill's Id and writes Id and BillNumber back into the DTO. The DTO's
        /// totals, discount and payment fields are also rewritten in place before saving, so the
        /// caller sees the stored figures.
        /// </summary>
        public async Task<long> SaveNewBillAsync(SellBillDto bill, long loggedInEmpId)
        {
            _ = _context.Database.ProviderName;
            await using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                // The first branch row supplies the VAT switch and the branch and store fields for
                // the header. With no branch row the method throws, and the catch rolls back
                // before anything is written.
                var tax = await _context.Branches.AsNoTracking().FirstOrDefaultAsync() ?? throw new Exception("لا توجد بيانات الفرع / المتجر");
                bool enableVat = tax.enableVat;

                // A positive Discount from the caller is used as given. Otherwise a discount is
                // inferred from the gap between the lines' gross and the sent Total; for example,
                // gross 115 and Total 110 give 5.
                double totalBillDiscount = bill.Discount > 0
                        ? bill.Discount
                        : Math.Round(GetLinesGross(bill, enableVat) - bill.Total, 2);

                // An inferred gap under 0.05 is treated as rounding and a negative gap is not
                // applied; in both cases the caller's totals are kept. Because this step runs
                // first, every payment figure below uses the possibly discounted bill.Total.
                if (totalBillDiscount >= 0.05 || bill.Discount > 0)
                    ApplyBillDiscount(bill, totalBillDiscount, enableVat);

                // عند الدفع الجزئي تخصم طريقة الدفع كامل الإجمالي — المبلغ الفعلي من الحقول الجزئية
                var payMethodEnum = (PayMethods)bill.PaymentTypeID;
                // Paid and remaining amounts are compared at 2 places, matching how Total is
                // rounded.
                double partialPaid = Math.Round(bill.PayedAmount, 2);
                double partialRemain = Math.Round(bill.RemainAmount, 2);
                // A partial payment is honored only when something was paid, something remains,
                // and the two add up to the total within 0.01. Example: Total 100, paid 60, remain
                // 40 qualifies. Paid 60, remain 30 does not, and falls through to the method
                // switch below.
                bool isPartialApply = bill.IsPartialPayment && partialPaid > 0
                    && partialRemain > 0.009
                    && Math.Abs(partialPaid + partialRemain - Math.Round(bill.Total, 2)) < 0.01;
                // A part-paid mixed bill: cash is what was paid less the card part (the bill's
                // type-4 setters would make it the total less the card).
                double? partialMixedCash = null;

                if (isPartialApply)
                {
                    bill.PayedAmount = partialPaid;
                    bill.RemainAmount = partialRemain;
                    // For a single method, the whole paid amount goes to that method's field and
                    // the other field is zeroed. For any other payment type only PayedAmount and
                    // RemainAmount are set.
                    if (payMethodEnum == PayMethods.Cash)
                    {
                        bill.PayedCashAmount = partialPaid;
                        bill.PayedMadaAmount = 0;
                    }
                    else if (payMethodEnum == PayMethods.Mada)
                    {
                        bill.PayedMadaAmount = partialPaid;
                        bill.PayedCashAmount = 0;
                    }
                    else if (payMethodEnum == PayMethods.CashMada)
                        partialMixedCash = Math.Round(partialPaid - bill.PayedMadaAmount, 2);
                }
                else switch (payMethodEnum)
                {
                    // Only cash, card and mixed payments are settled here; any other type keeps
                    // the paid and remaining amounts the caller sent.
                    case PayMethods.Cash:
                    case PayMethods.Mada:
                    case PayMethods.CashMada:
                        {
                            // For plain cash, a positive CashPaidAmount takes precedence over
                            // PayedCashAmount. Card and mixed payments use PayedCashAmount.
                            double cashPaid = payMethodEnum == PayMethods.Cash && bill.CashPaidAmount > 0
                                ? bill.CashPaidAmount
                                : bill.PayedCashAmount;
                            // Cash plus card is the amount actually handed over, and it decides
                            // between a full and a partial settlement.
                            double splitPaid = Math.Round(cashPaid + bill.PayedMadaAmount, 2);
                            // Nothing entered, or an amount at or above the total, counts as fully
                            // paid with nothing remaining.
                            if (splitPaid <= 0 || splitPaid >= bill.Total)
                            {
                                bill.PayedAmount = bill.Total;
                                bill.RemainAmount = 0;
                                // When no amounts were entered, the whole total goes to the card
                                // field for a card bill and to the cash field for cash or mixed
                                // bills.
                                if (splitPaid <= 0)
                                {
                                    if (payMethodEnum == PayMethods.Mada) bill.PayedMadaAmount = bill.Total;
                                    else bill.PayedCashAmount = bill.Total;
                                }
                                else if (payMethodEnum == PayMethods.Cash)
                                {
                                    // Cash overpayment is capped: tendering 200 on a 150 bill
                                    // stores 150 as cash paid. Card and mixed bills keep their
                                    // entered split.
                                    bill.PayedCashAmount = bill.Total;
                                }
                            }
                            else
                            {
                                // For an underpayment such as Total 100 with 70 cash, PayedAmount
                                // becomes 70 and RemainAmount 30.
                                if (payMethodEnum == PayMethods.Cash)
                                {
                                    bill.PayedCashAmount = cashPaid;
                                }

                                bill.PayedAmount = splitPaid;
                                bill.RemainAmount = Math.Round(bill.Total - splitPaid, 2);
                            }
                            // كاش+مدى: الحفظ يحفظ PayedCashAmount/PayedMadaAmount من الحقل لا من هنا
                            break;
                        }
                }

                // The display name comes from the enum member's Display attribute. PayMethod below
                // instead gets a fixed English code from ReturnMethod.
                var payMethodName = GetPayMethodName(bill.PaymentTypeID);
                // A positive Id means an existing bill is edited; Id 0 means a new one is created.
                var isEdit = bill.Id > 0;
                var employeeId = loggedInEmpId.ToString();
                SellBill? newBill;

                if (isEdit)
                {
                    // The bill is loaded with tracking, so the field assignments below update it
                    // in place on SaveChangesAsync.
                    newBill = await _context.SellBills.FirstOrDefaultAsync(x => x.Id == bill.Id);
                    if (newBill == null) throw new Exception("الفاتورة غير موجودة للتعديل");
                }
                else
                {
                    // تحقق من عدم وجود فاتورة بنفس ClientGuid — يمنع الحفظ المزدوج عند إعادة الإرسال
                    if (bill.ClientGuid != Guid.Empty)
                    {
                        // A non-deleted bill with the same GId means this request was already
                        // saved. The transaction is rolled back, and the stored Id and number go
                        // back to the caller as if the save had just happened.
                        var ex = await _context.SellBills.AsNoTracking()
                            .Where(x => x.GId == bill.ClientGuid && !x.IsDeleted)
                            .Select(x => new { x.Id, x.BillNumber })
                            .FirstOrDefaultAsync();
                        if (ex != null)
                        {
                            await transaction.RollbackAsync();
                            bill.Id = ex.Id;
                            bill.BillNumber = ex.BillNumber;
                            return ex.Id;
                        }
                    }
                    // GId takes the client's Guid when one is given, so a retry can be matched by
                    // the check above. The new lines later link to the bill through this GId as
                    // well as through its Id.
                    newBill = new SellBill
                    {
                        BillDate = DateTime.Now,
                        GId = bill.ClientGuid != Guid.Empty ? bill.ClientGuid : Guid.NewGuid(),
                        AddDate = DateTime.Now,
                        AddedBy = employeeId,
                        IsQueedDone = false,
                        QueedNumber = 0,
                        IsClosed = false,
                        DeleteDate = DateTime.Now,
                        DeletedBy = "",
                        KookingTypeName = "",
                        ShiftSessionId = bill.ShiftSessionId
                    };
                }

                // This must be read before IsSusbend is overwritten from the DTO further down. It
                // records whether the stored bill was held, which decides both renumbering and
                // whether the old lines had stock moved.
                bool isUnpaidWaitingInvoice = isEdit && newBill.IsSusbend;

                // Numbers are assigned only for new bills, for bills that have none yet, or for a
                // held bill now saved as a real one. Any other edited bill keeps its number.
                if (bill.Id == 0 || bill.BillNumber == 0 || (isUnpaidWaitingInvoice && !bill.IsSusbend))
                {
                    // Only today's bills feed the order-number maximum, so OrderNo restarts at 1
                    // with the first non-held bill of each day.
                    var today = DateTime.Today;
                    // Grouping on a constant computes both maxima in one query over non-deleted,
                    // non-held bills. With no such bills the result is null and both fall back to
                    // 0.
                    var aggregates = await _context.SellBills.AsNoTracking()
                        .Where(x => !x.IsDeleted && !x.IsSusbend)
                        .GroupBy(x => 1)
                        .Select(g => new
                        {
                            MaxBillNumber = g.Max(x => (long?)x.BillNumber) ?? 0,
                            MaxOrderNoToday = g.Max(x => x.BillDate.Date == today ? (int?)x.OrderNo : null) ?? 0
                        })
                        .FirstOrDefaultAsync();

                    long maxBillNumber = aggregates?.MaxBillNumber ?? 0;
                    int maxOrderNoToday = aggregates?.MaxOrderNoToday ?? 0;

                    long nextBillNumber = 0;
                    // LastBillNumber comes from the caller and can push the next number above what
                    // the database holds.
                    long receivedLastBillNumber = bill.LastBillNumber;

                    // A held bill takes the caller's LastBillNumber as it is, with no clash check,
                    // and gets OrderNo 0.
                    if (bill.IsSusbend)
                        nextBillNumber = receivedLastBillNumber;
                    else
                    {
                        // Example: database maximum 120 and LastBillNumber 118 give 121. If any
                        // non-deleted bill, held ones included, already has 121, the loop moves to
                        // 122, with one query per step.
                        nextBillNumber = Math.Max(maxBillNumber, receivedLastBillNumber) + 1;
                        while (await _context.SellBills.AsNoTracking()
                            .AnyAsync(x => x.BillNumber == nextBillNumber && !x.IsDeleted))
                            nextBillNumber++;
                    }

                    newBill.BillNumber = nextBillNumber;
                    newBill.OrderNo = bill.IsSusbend ? 0 : maxOrderNoToday + 1;
                }

                newBill.PayMethodAr = payMethodName;
                newBill.PayMethod = ReturnMethod(bill.PaymentTypeID);
                newBill.TotalBeforTax = bill.TotalBeforTax;
                // The stored tax rate is 0.15 whether or not the branch has VAT on.
                newBill.TaxAvg = 0.15;
                newBill.Tax = bill.Tax;
                newBill.Discount = bill.Discount;
                newBill.totalAfterDiscount = bill.Total;
                newBill.Total = bill.Total;
                newBill.PaymentTypeID = bill.PaymentTypeID;
                // IsPayed is set on every saved bill; any outstanding part is carried in
                // RemainAmount.
                newBill.IsPayed = true;
                newBill.RemainAmount = Math.Round(bill.RemainAmount, 2);
                newBill.PayedAmount = bill.PayedAmount;
                // Cost and profit are stored as sent; nothing here recomputes them from the lines.
                newBill.TotalCoast = Convert.ToDouble(bill.TotalCoast);
                newBill.TotalProfit = Convert.ToDouble(bill.TotalProfit);
                // Branch and store come from the branch row read at the start, not from the DTO.
                newBill.BranchId = Convert.ToInt32(tax.Id);
                newBill.StoreId = Convert.ToInt32(tax.StoreId);
                newBill.StoreName = tax.StoreName ?? "";
                newBill.BranchName = tax.BranchName ?? "";
                newBill.BillType = 1;
                newBill.BillTypeName = "Sales";
                newBill.TotalSellNoTax = bill.TotalBeforTax;
                newBill.EmpId = bill.EmpId;
                newBill.EmpName = bill.EmpName ?? "";
                newBill.CustomerId = bill.CustomerId;
                newBill.CustomerName = bill.CustomerName ?? "";
                newBill.CustomerPhone = bill.CustomerPhone ?? "";
                newBill.CustomerVatNo = bill.CustomerVatNo ?? "";

                // كاش+مدى: الفصل تُحسب في الحقول ثم تُحفظ — كل بند له حقله
                newBill.CashPayed = partialMixedCash ?? bill.PayedCashAmount;
                // The card field is stored as the DTO holds it after settlement. The cash field
                // just above uses the part-paid mixed figure when one was computed.
                newBill.Madapayed = bill.PayedMadaAmount;
                // Only the three known meal-position values are ever stored. The delivery app
                // fields are kept for delivery bills and cleared for all others, so moving an
                // edited bill away from delivery wipes them.
                newBill.MealPositon = NormalizeMealPosition(bill.MealPosition);
                if (newBill.MealPositon == MealDelivery)
                {
                    newBill.AppID = bill.AppID;
                    newBill.ApplicationName = bill.ApplicationName ?? "";
                }
                else
                {
                    newBill.AppID = null;
                    newBill.ApplicationName = "";
                }
                // Every save, edits included, marks the bill unsynced, so GetSellbillAsync(false)
                // returns it again once it is numbered and not held.
                newBill.IsSync = false;
                newBill.SyncDate = null;

                newBill.ModifyDate = DateTime.Now;
                newBill.ModifiedBy = employeeId;
                newBill.CustomerPhone = bill.CustomerPhone ?? "";
                newBill.Statement = bill.Statement ?? "";
                // This is copied after isUnpaidWaitingInvoice was read, so that flag still
                // reflects the stored bill and not the incoming one.
                newBill.IsSusbend = bill.IsSusbend;

                if (!isEdit)
                {
                    // Only new bills are added; an edited bill is already tracked from the load
                    // above.
                    await _context.SellBills.AddAsync(newBill);
                }

                DbContextExtensions.FixNullValues(_context);
                // This first save gives a new bill its database Id, which each detail's SellBillId
                // and the stock references below need. The work still sits inside the open
                // transaction.
                await _context.SaveChangesAsync();

                if (isEdit)
                {
                    // Editing replaces all lines: the old rows are loaded with tracking so they
                    // can be removed.
                    var existingDetails = await _context.SellBillDetails
                        .Where(x => x.SellBillId == newBill.Id)
                        .ToListAsync();
                    if (existingDetails.Any())
                    {
                        // المعكوس يجب أن يطابق الموجب الأصلي بالضبط (ItemDisplayPrice).
                        // الفاتورة المعلّقة لا حركة مخزون أصلاً فلا تُعكس.
                        if (!isUnpaidWaitingInvoice)
                            await StockMover.ApplyAsync(_context, existingDetails.Select(d => new StockMovementLine(d.ItemId, d.Quantity, d.ItemDisplayPrice)),
                                StockDirection.In, StockMoveType.SaleEditReverse,
                                new StockRef("SellBill", newBill.Id, newBill.BillNumber, "إلغاء سطور الفاتورة القديمة قبل التعديل"), employeeId);

                        // Old lines are removed for held and non-held bills alike, and saved
                        // before the new lines are built.
                        _context.SellBillDetails.RemoveRange(existingDetails);
                        await _context.SaveChangesAsync();
                    }
                }

                // Lines with ItemId 0 or less are left out here and in the loop below, so they are
                // never stored.
                var itemIds = bill.SellBillDetailDtos.Where(x => x.ItemId > 0).Select(x => x.ItemId).Distinct().ToList();
                // One query fetches every needed item once, keyed by Id, instead of one lookup per
                // line.
                var itemCache = await _context.StockItems.AsNoTracking()
                    .Where(x => itemIds.Contains(x.Id))
                    .Select(x => new
                    {
                        x.Id,
                        x.GId,
                        ItemCode = x.ItemCode ?? "",
                        PackageName = x.PackageName ?? "",
                        x.MainCategoryId,
                        MainCategryName = x.MainCategryName ?? "",
                        x.IsCompound
                    })
                    .ToDictionaryAsync(x => x.Id);

                List<SellBillDetails> details = new();
                foreach (var item in bill.SellBillDetailDtos.Where(x => x.ItemId > 0))
                {
                    // A line whose item is not found aborts the whole save. The catch below then
                    // rolls back the header and any stock reversal already made.
                    if (!itemCache.TryGetValue(item.ItemId, out var cached))
                        throw new Exception("الصنف غير موجود: " + item.ItemName);
                    // The same CalcLine figures that built the header totals fill the line
                    // amounts.
                    var calcLine = CalcLine(item, enableVat);
                    // Every line gets Discount 0, and priceAfterDiscount equals the pre-tax line
                    // amount, so the bill-wide discount lives only on the header. PriceWithTax is
                    // PriceNoTax plus 15% regardless of the tax flags; for example, 10 gives 11.5.
                    var detail = new SellBillDetails
                    {
                        AddDate = DateTime.Now,
                        AddedBy = employeeId,
                        ModifyDate = DateTime.Now,
                        ModifiedBy = employeeId,
                        DeleteDate = DateTime.Now,
                        DeletedBy = "",
                        SellBillId = newBill.Id,
                        ItemId = cached.Id,
                        Barcode = cached.ItemCode,
                        ItemName = item.ItemName ?? "",
                        Details = item.Details ?? "",
                        lobesAvg = item.lobesAvg ?? "",
                        priceNoTaxTotal = calcLine.PlainLine,
                        Discount = 0,
                        priceAfterDiscount = calcLine.PlainLine,
                        Tax = calcLine.TaxVal,
                        SubTotal = calcLine.GrossLine,
                        PackageName = cached.PackageName,
                        Quantity = item.Quantity,
                        PriceNoTax = item.PriceNoTax,
                        PriceWithTax = Math.Round(item.PriceNoTax + (item.PriceNoTax * 0.15), 3),
                        IsSellTaxIncluded = item.IsSellTaxIncluded,
                        isSellTaxApplied = item.IsSellTaxApplied,
                        ItemDisplayPrice = item.ItemDisplayPrice,
                        SellBillGId = newBill.GId,
                        GItemId = cached.GId,
                        MainCategoryId = cached.MainCategoryId,
                        MainCategryName = cached.MainCategryName,
                        IsCompound = cached.IsCompound
                    };
                    details.Add(detail);
                }

                // لا خصم مخزون للفواتير المعلّقة
                if (!bill.IsSusbend)
                    await StockMover.ApplyAsync(_context, details.Select(d => new StockMovementLine(d.ItemId, d.Quantity, d.ItemDisplayPrice)),
                        StockDirection.Out, StockMoveType.Sale,
                        new StockRef("SellBill", newBill.Id, newBill.BillNumber,
                            string.IsNullOrWhiteSpace(newBill.CustomerName) ? null : "العميل: " + newBill.CustomerName), employeeId);

                // The new lines are saved last; the transaction is committed only after this save
                // succeeds.
                await _context.SellBillDetails.AddRangeAsync(details);
                DbContextExtensions.FixNullValues(_context);
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                // The Id is narrowed to int for the DTO, so the caller gets back the stored Id and
                // number.
                bill.Id = (int)newBill.Id;
                bill.BillNumber = newBill.BillNumber;

                return newBill.Id;
            }
            catch (Exception)
            {
                // A rollback alone would leave the failed entities tracked. Clearing the tracker
                // stops them from being written by the next save on this context, and the
                // exception is rethrown unchanged.
                await transaction.RollbackAsync();
                _context.ChangeTracker.Clear();
                throw;
            }
        }

        /// <summary>
        /// Lists at most 500 non-deleted, non-held bills, highest bill number first, carrying only
        /// the fields a picker needs.
        /// </summary>
        public async Task<List<SellBillDto>> GetSellbillNumbersAsync()
        {
            return await _context.SellBills.AsNoTracking()
                .Where(x => !x.IsDeleted && !x.IsSusbend)
                .OrderByDescending(x => x.BillNumber)
                .Select(x => new SellBillDto
                {
                    Id = (int)x.Id,
                    BillNumber = x.BillNumber,
                    BillDate = x.BillDate,
                    Total = x.Total,
                    CustomerName = x.CustomerName,
                    PayMethod = x.PayMethod,
                    ShiftSessionId = x.ShiftSessionId
                })
                .Take(500)
                .ToListAsync();
        }
        /// <summary>
        /// Return bills are mapped into SellBillDto with a few fields. Unlike the sales list, there
        /// is no 500 cap.
        /// </summary>
        public async Task<List<SellBillDto>> GetReturnSellbillNumbersAsync()
        {
            return await _context.ReturnSellBills.AsNoTracking()
                .Where(x => !x.IsDeleted)
                .OrderByDescending(x => x.BillNumber)
                .Select(x => new SellBillDto
                {
                    Id = (int)x.Id,
                    BillNumber = x.BillNumber,
                    BillDate = x.BillDate,
                    Total = x.Total,
                    CustomerName = x.CustomerName
                })
                .ToListAsync();
        }
        public async Task<SellBillDto?> GetByBillNumberAsync(long billNumber)
        {
            // Held bills are not excluded. If several non-deleted bills share the number,
            // whichever one the query returns first is used.
            var bill = await _context.SellBills.AsNoTracking().FirstOrDefaultAsync(x => !x.IsDeleted && x.BillNumber == billNumber);
            if (bill == null) return null;

            // Lines are matched on SellBillId only, without an IsDeleted filter.
            var details = await _context.SellBillDetails.AsNoTracking().Where(x => x.SellBillId == bill.Id).ToListAsync();

            // Both pre-discount fields are filled from TotalBeforTax, the same value
            // ApplyBillDiscount puts in both. MealPosition is normalized, so blank or unknown
            // stored values read back as MealLocal. Quantity and display price are also given as
            // strings formatted with the current culture.
            return new SellBillDto
            {
                Id = (int)bill.Id,
                BillNumber = bill.BillNumber,
                BillDate = bill.BillDate,
                CustomerId = bill.CustomerId ?? 0,
                CustomerName = bill.CustomerName,
                PaymentTypeID = bill.PaymentTypeID ?? 0,
                EmpId = bill.EmpId,
                EmpName = bill.EmpName,
                Discount = bill.Discount,
                Tax = bill.Tax,
                Total = bill.Total,
                PayedAmount = bill.PayedAmount,
                RemainAmount = bill.RemainAmount,
                TotalBeforTax = bill.TotalBeforTax,
                totalBeforeDiscount = bill.TotalBeforTax,
                IsSusbend = bill.IsSusbend,
                CustomerPhone = bill.CustomerPhone,
                CustomerVatNo = bill.CustomerVatNo,
                Statement = bill.Statement,
                ShiftSessionId = bill.ShiftSessionId,
                MealPosition = NormalizeMealPosition(bill.MealPositon),
                AppID = bill.AppID,
                ApplicationName = bill.ApplicationName,
                OrderNo = bill.OrderNo,
                CountPrint = bill.CountPrint,
                PayMethod = bill.PayMethod,
                PayMethodAr = bill.PayMethodAr,
                SellBillDetailDtos = new ObservableCollection<SellBillDetailDto>(
                    details.Select(x => new SellBillDetailDto
                    {
                        Id = (int)x.Id,
                        ItemId = x.ItemId,
                        ItemName = x.ItemName,
                        Quantity = x.Quantity,
                        PriceNoTax = x.PriceNoTax,
                        ItemDisplayPrice = x.ItemDisplayPrice,
                        Discount = x.Discount,
                        Tax = x.Tax,
                        SubTotal = x.SubTotal,
                        Barcode = x.Barcode,
                        IsSellTaxApplied = x.isSellTaxApplied,
                        IsSellTaxIncluded = x.IsSellTaxIncluded,
                        QuantityStr = x.Quantity.ToString(),
                        UnitPriceStr = x.ItemDisplayPrice.ToString(),
                        Details = x.Details,
                        lobesAvg = x.lobesAvg
                    }))
            };
        }

        public async Task<SellBillDto?> GetByBillIdAsync(long billId)
        {
            // Same shape as GetByBillNumberAsync but looked up by Id. Its lines also carry
            // MainCategoryId and PriceWithTax, and UnitPriceStr is not filled.
            var bill = await _context.SellBills.AsNoTracking().FirstOrDefaultAsync(x => !x.IsDeleted && x.Id == billId);
            if (bill == null) return null;

            var details = await _context.SellBillDetails.AsNoTracking().Where(x => x.SellBillId == bill.Id).ToListAsync();

            return new SellBillDto
            {
                Id = (int)bill.Id,
                BillNumber = bill.BillNumber,
                BillDate = bill.BillDate,
                CustomerId = bill.CustomerId ?? 0,
                CustomerName = bill.CustomerName,
                CustomerPhone = bill.CustomerPhone,
                CustomerVatNo = bill.CustomerVatNo,
                Statement = bill.Statement,
                EmpId = bill.EmpId,
                EmpName = bill.EmpName,
                PaymentTypeID = bill.PaymentTypeID ?? 0,
                Discount = bill.Discount,
                Tax = bill.Tax,
                Total = bill.Total,
                PayedAmount = bill.PayedAmount,
                TotalBeforTax = bill.TotalBeforTax,
                totalBeforeDiscount = bill.TotalBeforTax,
                IsSusbend = bill.IsSusbend,
                RemainAmount = bill.RemainAmount,
                PayMethod = bill.PayMethod,
                PayMethodAr = bill.PayMethodAr,
                OrderNo = bill.OrderNo,
                CountPrint = bill.CountPrint,
                ShiftSessionId = bill.ShiftSessionId,
                MealPosition = NormalizeMealPosition(bill.MealPositon),
                AppID = bill.AppID,
                ApplicationName = bill.ApplicationName,
                SellBillDetailDtos = new ObservableCollection<SellBillDetailDto>(
                    details.Select(x => new SellBillDetailDto
                    {
                        Id = (int)x.Id,
                        ItemId = x.ItemId,
                        ItemName = x.ItemName,
                        Quantity = x.Quantity,
                        PriceNoTax = x.PriceNoTax,
                        ItemDisplayPrice = x.ItemDisplayPrice,
                        Discount = x.Discount,
                        Tax = x.Tax,
                        SubTotal = x.SubTotal,
                        Barcode = x.Barcode,
                        IsSellTaxApplied = x.isSellTaxApplied,
                        IsSellTaxIncluded = x.IsSellTaxIncluded,
                        QuantityStr = x.Quantity.ToString(),
                        Details = x.Details,
                        lobesAvg = x.lobesAvg,
                        MainCategoryId = x.MainCategoryId,
                        PriceWithTax = x.PriceWithTax
                    }))
            };
        }

        public async Task<SellBillDto?> GetLastSellbillAsync()
        {
            // Returns the newest non-deleted bill by Id, held bills included, with a smaller set
            // of header and line fields.
            var bill = await _context.SellBills.AsNoTracking().Where(x => !x.IsDeleted).OrderByDescending(x => x.Id).FirstOrDefaultAsync();
            if (bill == null) return null;

            var details = await _context.SellBillDetails.AsNoTracking().Where(x => x.SellBillId == bill.Id).ToListAsync();

            return new SellBillDto
            {
                Id = (int)bill.Id,
                BillNumber = bill.BillNumber,
                BillDate = bill.BillDate,
                CustomerId = bill.CustomerId ?? 0,
                CustomerName = bill.CustomerName,
                EmpId = bill.EmpId,
                EmpName = bill.EmpName,
                Discount = bill.Discount,
                Tax = bill.Tax,
                Total = bill.Total,
                PaymentTypeID = bill.PaymentTypeID ?? 0,
                MealPosition = NormalizeMealPosition(bill.MealPositon),
                AppID = bill.AppID,
                ApplicationName = bill.ApplicationName,
                SellBillDetailDtos = new ObservableCollection<SellBillDetailDto>(
                    details.Select(x => new SellBillDetailDto
                    {
                        Id = (int)x.Id,
                        ItemId = x.ItemId,
                        ItemName = x.ItemName,
                        Quantity = x.Quantity,
                        PriceNoTax = x.PriceNoTax,
                        ItemDisplayPrice = x.ItemDisplayPrice,
                        Discount = x.Discount,
                        Tax = x.Tax,
                        SubTotal = x.SubTotal,
                        Barcode = x.Barcode,
                        IsSellTaxApplied = x.isSellTaxApplied,
                        IsSellTaxIncluded = x.IsSellTaxIncluded
                    }))
            };
        }

        private string ReturnMethod(int paymentTypeId)
        {
            // Ids other than 1, 2 and 4 come back as Mada, just as 3 does.
            switch (paymentTypeId)
            {
                case 1: return "Cash";
                case 3: return "Mada";
                case 4: return "CashMada";
                case 2: return "Installments";
                default: return "Mada";
            }
        }

        private string GetPayMethodName(int paymentTypeId)
        {
            // The enum member's Display attribute name is used when present, otherwise the member
            // name. An id with no matching member finds no field, so its digits are returned as
            // text.
            var method = (PayMethods)paymentTypeId;
            var memInfo = method.GetType().GetMember(method.ToString()).FirstOrDefault();
            return memInfo?.GetCustomAttribute<DisplayAttribute>(false)?.Name ?? method.ToString();
        }

        public async Task<List<SellBill>> GetSellbillAsync(bool IsSync)
        {
            // Returns only numbered, non-held, non-deleted bills, filtered on the sync flag.
            // SaveNewBillAsync resets IsSync on every save.
            return await _context.SellBills.AsNoTracking().Where(x => !x.IsDeleted && x.IsSync == IsSync && !x.IsSusbend && x.BillNumber > 0).ToListAsync();
        }

        public async Task<List<SellBill>> GetSellbills()
        {
            try
            {
                // Held bills are included here; only deleted ones are left out.
                return await _context.SellBills.AsNoTracking().Where(x => !x.IsDeleted).ToListAsync();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<int> GetBillsCountForLicenseAsync()
        {
            // Counts every row with no IsDeleted or IsSusbend filter, also takes the highest Id,
            // and returns the larger of the two. Example: 50 rows with a highest Id of 80 gives
            // 80; an empty table gives 0.
            var countedBills = await _context.SellBills.AsNoTracking().CountAsync().ConfigureAwait(false);
            var maxBillNumber = await _context.SellBills.AsNoTracking()
                .Select(x => (int?)x.Id)
                .MaxAsync()
                .ConfigureAwait(false) ?? 0;
            return Math.Max(countedBills, maxBillNumber);
        }

        public Task<bool> UpdateBillSync(long id)
        {
            // Runs synchronously and returns a completed task. The bill is found by Id regardless
            // of its deleted or held state and marked synced.
            var result = _context.SellBills.FirstOrDefault(x => x.Id == id);
            result.IsSync = true;
            _context.SaveChanges();
            return Task.FromResult(true);
        }

        public async Task<List<SellBillDetails>> GetSellBillDetailsAsync(Guid guid)
        {
            // Lines are matched by the bill's GId, which SaveNewBillAsync copies onto every line
            // as SellBillGId.
            return await _context.SellBillDetails.AsNoTracking().Where(x => !x.IsDeleted && x.SellBillGId == guid).ToListAsync();
        }

        public async Task<SellBill?> GetSellBillByIdAsync(long id)
        {
            // Returns null for deleted bills as well as missing ones.
            return await _context.SellBills.AsNoTracking().Where(x => !x.IsDeleted && x.Id == id).FirstOrDefaultAsync();
        }

        public async Task<List<SellBillDetails>> GetSellBillDetailsByIdAsync(long id)
        {
            return await _context.SellBillDetails.AsNoTracking().Where(x => !x.IsDeleted && x.SellBillId == id).ToListAsync();
        }

        public async Task<List<SellBillDto>> GetSuspendedBillsAsync()
        {
            // Lists held bills, newest Id first. MealPosition is passed through raw here, not
            // normalized as in the single-bill readers.
            return await _context.SellBills.AsNoTracking()
                .Where(x => !x.IsDeleted && x.IsSusbend)
                .OrderByDescending(x => x.Id)
                .Select(x => new SellBillDto
                {
                    Id = (int)x.Id,
                    BillNumber = x.BillNumber,
                    BillDate = x.BillDate,
                    CustomerId = x.CustomerId ?? 0,
                    CustomerName = x.CustomerName ?? "",
                    Total = x.Total,
                    Tax = x.Tax,
                    Discount = x.Discount,
                    EmpId = x.EmpId,
                    EmpName = x.EmpName ?? "",
                    IsSusbend = x.IsSusbend,
                    ShiftSessionId = x.ShiftSessionId,
                    MealPosition = x.MealPositon,
                    ApplicationName = x.ApplicationName
                })
                .ToListAsync();
        }

        public async Task<bool> DeleteSuspendedBillAsync(long billId, long deletedBy = 0)
        {
            // Only a non-deleted held bill can be deleted this way. For any other Id the method
            // returns false and changes nothing.
            var bill = await _context.SellBills.FirstOrDefaultAsync(x => x.Id == billId && !x.IsDeleted && x.IsSusbend);
            if (bill == null) return false;

            var now = DateTime.Now;
            // A deletedBy of 0 or less records an empty DeletedBy.
            var deletedByName = deletedBy > 0 ? deletedBy.ToString() : "";
            // This is a soft delete: the rows stay and are hidden by the IsDeleted filters. No
            // stock is moved back, because held bills get no stock movement when saved.
            bill.IsDeleted = true;
            bill.DeleteDate = now;
            bill.DeletedBy = deletedByName;
            bill.ModifyDate = now;

            // The lines are soft-deleted with the same timestamp as their bill.
            var details = await _context.SellBillDetails.Where(x => x.SellBillId == bill.Id && !x.IsDeleted).ToListAsync();
            foreach (var detail in details)
            {
                detail.IsDeleted = true;
                detail.DeleteDate = now;
                detail.DeletedBy = deletedByName;
            }

            DbContextExtensions.FixNullValues(_context);
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<List<SellBillSearchResultDto>> SearchBillsAsync(string keyword)
        {
            // A blank keyword returns an empty list without querying.
            if (string.IsNullOrWhiteSpace(keyword)) return new List<SellBillSearchResultDto>();
            keyword = keyword.Trim();
            // Matches non-deleted bills, held ones included, whose number as text, customer name
            // or phone contains the keyword. For example, "12" matches bills 12, 112 and 1203.
            // Results come newest date first, with no limit.
            return await _context.SellBills.AsNoTracking()
                .Where(x => !x.IsDeleted && (
                    x.BillNumber.ToString().Contains(keyword) ||
                    (x.CustomerName != null && x.CustomerName.Contains(keyword)) ||
                    (x.CustomerPhone != null && x.CustomerPhone.Contains(keyword))))
                .OrderByDescending(x => x.BillDate)
                .Select(x => new SellBillSearchResultDto
                {
                    Id = x.Id,
                    BillNumber = x.BillNumber,
                    BillDate = x.BillDate,
                    CustomerName = x.CustomerName,
                    CustomerPhone = x.CustomerPhone,
                    Total = x.Total,
                    BillStateName = x.BillStateName
                })
                .ToListAsync();
        }

        public async Task<bool> DeliverBillAsync(long billId, double receivedAmount, double remainAsDiscount)
        {
            // The bill is looked up by Id without the IsDeleted filter.
            var bill = await _context.SellBills.FirstOrDefaultAsync(x => x.Id == billId);
            if (bill == null) return false;

            // Example: a bill with 60 paid and 40 remaining, delivered with 35 received and 5 as
            // discount, ends with PayedAmount 95, Deliveryremainamount 5 and RemainAmount 0.
            // RemainAmount is set to 0 whatever the two amounts add up to.
            bill.PayedAmount += receivedAmount;
            bill.Deliveryremainamount = remainAsDiscount;
            bill.RemainAmount = 0;
            bill.BillStateId = "Delivered";
            bill.BillStateName = "تم التسليم";
            bill.DeliveryDate = DateTime.Now;

            DbContextExtensions.FixNullValues(_context);
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<int> IncrementPrintCountAsync(long billId, int step = 1)
        {
            // An Id of 0 or less returns 0 without touching the database.
            if (billId <= 0) return 0;

            // The database does the increment in a single UPDATE rather than a read-modify-write
            // in memory. A null count is treated as 0 and the result never drops below 0; for
            // example, count 1 with step -3 becomes 0. The interpolated values are sent as
            // parameters.
            await _context.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE SellBills SET CountPrint = CASE WHEN COALESCE(CountPrint, 0) + {step} < 0 THEN 0 ELSE COALESCE(CountPrint, 0) + {step} END WHERE Id = {billId}");

            // Re-reads the stored count; a missing bill gives 0.
            return await _context.SellBills.AsNoTracking()
                .Where(x => x.Id == billId)
                .Select(x => x.CountPrint)
                .FirstOrDefaultAsync();
        }

        public async Task<bool> HasAnyBillsAsync()
        {
            // Returns true once any non-deleted, non-held bill exists.
            return await _context.SellBills.AsNoTracking()
                .AnyAsync(x => !x.IsDeleted && !x.IsSusbend);
        }
    }
}
