/*
 * Stores and reads purchase bills and their detail lines through the shared SyteLixContext,
 * mapping between the BuyBill entity and BuyBillDto in both directions. SaveNewBillAsync creates
 * or rewrites a bill inside one database transaction: it maps the DTO, fills in missing branch,
 * supplier and bill-number values, replaces the detail lines, saves, and then reverses the old
 * stock effect and applies the new one through StockMover. After the stock moves it asks
 * PurchaseCostUpdater to recalculate costs for every item the bill touched. GetNotSyncedAsync and
 * MarkAsSyncedAsync work as a pair: the first returns unsynced bills with GIds assigned, and the
 * second flags the bills with those GIds as synced.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data;
using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Enums;
using SyteLix.Data.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories
{
    /// <summary>
    /// Every method works on the one injected context, so its change tracker and transaction are
    /// shared across calls on the same instance.
    /// </summary>
    public class BuyBillRepository : IBuyBillRepository
    {
        /// <summary>
        /// SaveNewBillAsync, GetNotSyncedAsync and MarkAsSyncedAsync call ChangeTracker.Clear on
        /// this context, which also drops any other entities the caller was tracking on it.
        /// </summary>
        private readonly SyteLixContext _context;

        public BuyBillRepository(SyteLixContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Header-only projection with no detail lines, ordered by bill number from highest to
        /// lowest, for lists and pickers.
        /// </summary>
        public async Task<List<BuyBillDto>> GetPurchaseBillNumbersAsync()
        {
            return await _context.BuyBill
                .AsNoTracking()
                .OrderByDescending(x => x.BillNumber)
                .Select(x => new BuyBillDto
                {
                    Id = x.Id,
                    BillNumber = x.BillNumber,
                    BillDate = x.BillDate,
                    Total = x.Total
                })
                .ToListAsync();
        }

        /// <summary>
        /// When several bills share a number, FirstOrDefaultAsync returns whichever the database
        /// yields first, because this query sets no ordering.
        /// </summary>
        public async Task<BuyBillDto?> GetByBillNumberAsync(long billNumber)
        {
            var b = await _context.BuyBill
                .AsNoTracking()
                .Include(x => x.Details)
                .FirstOrDefaultAsync(x => x.BillNumber == billNumber);

            return b == null ? null : MapToDto(b);
        }

        /// <summary>
        /// Returns the untracked entity itself with its Details rather than a DTO, so changes made
        /// to it are not saved by this context.
        /// </summary>
        public async Task<BuyBill?> GetByBillIdAsync(long billId)
        {
            return await _context.BuyBill
                .AsNoTracking()
                .Include(x => x.Details)
                .FirstOrDefaultAsync(x => x.Id == billId);
        }

        /// <summary>
        /// id greater than zero edits an existing bill and zero or less creates one;
        /// serverLastNumber lets a number from the server push the next local bill number past it.
        /// Returns the bill Id, or 0 when the bill to edit is not found.
        /// </summary>
        public async Task<long> SaveNewBillAsync(
            BuyBillDto billDto,
            long id,
            long? serverLastNumber)
        {
            // Rejects a null DTO, a null line list, or a list where no line has a positive
            // quantity. Lines with zero quantity are still saved if at least one other line is
            // positive.
            if (
                billDto?.BuyBillDetailDtos == null ||
                !billDto.BuyBillDetailDtos.Any(d => d.Quantity > 0)
            )
            {
                throw new InvalidOperationException(
                    "لا يمكن حفظ فاتورة شراء بدون أصناف"
                );
            }

            // The bill rows, the stock movements and the cost recalculation all commit or roll
            // back together under this transaction.
            await using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                BuyBill bill;

                // Captured before the old details are removed, because after RemoveRange and the
                // reassignment of bill.Details the old quantities and prices are no longer
                // available for the stock reversal.
                var oldLines = new List<StockMovementLine>();
                bool wasSuspended = false;

                // لجمع الأصناف القديمة قبل التعديل — لتحديث تكلفتها لاحقاً
                var oldItemIds = new List<long>();

                // =====================================================
                // تحميل / إنشاء الفاتورة
                // =====================================================
                if (id > 0)
                {
                    // Loaded with tracking, unlike the read methods, so that MapToEntity's changes
                    // and the detail replacement are written by SaveChangesAsync.
                    bill = await _context.BuyBill
                        .Include(x => x.Details)
                        .FirstOrDefaultAsync(x => x.Id == id);

                    // A missing bill ends the call with 0 and no exception, so the caller must
                    // check for a zero result.
                    if (bill == null)
                    {
                        await transaction.RollbackAsync();
                        return 0;
                    }

                    // Records the held state before MapToEntity overwrites IsSusbend with the
                    // DTO's value. The later decision to skip reversing the old lines depends on
                    // this earlier state.
                    wasSuspended = bill.IsSusbend;

                    // Each old line keeps its no-tax unit price so that the reversal moves stock
                    // at the price it was originally entered with.
                    oldLines = bill.Details
                        .Select(d => new StockMovementLine(
                            d.ItemId,
                            d.Quantity,
                            d.BuyPriceNoTax))
                        .ToList();

                    // Kept so that items dropped from the bill during the edit still get their
                    // cost recalculated.
                    oldItemIds = bill.Details.Select(d => d.ItemId).ToList();

                    // Old detail rows are deleted and new ones are created, with fresh GIds, on
                    // every save. Edited lines are never updated in place.
                    _context.BuyBillDetail.RemoveRange(bill.Details);
                }
                else
                {
                    // A GId supplied by the caller is kept, which lets a bill first created
                    // elsewhere keep its identity; otherwise a new one is generated.
                    bill = new BuyBill
                    {
                        GId = billDto.GId != Guid.Empty ? billDto.GId : Guid.NewGuid()
                    };

                    await _context.BuyBill.AddAsync(bill);
                }

                // =====================================================
                // Mapping
                // =====================================================
                MapToEntity(billDto, bill);
                // Any save, including an edit or a held bill saved final, marks it for sync again.
                bill.IsSync = false;

                // Only empty values are filled, taken from whichever branch row the database
                // returns first; values already set are kept. With no branch rows at all, the bill
                // is left as mapped.
                if (bill.StoreId <= 0 || bill.BranchId <= 0 || string.IsNullOrWhiteSpace(bill.BranchName))
                {
                    var br = await _context.Branches.AsNoTracking().FirstOrDefaultAsync();
                    if (br != null)
                    {
                        if (bill.BranchId <= 0)
                            bill.BranchId = br.Id;
                        if (bill.StoreId <= 0)
                            bill.StoreId = br.StoreId;
                        if (string.IsNullOrWhiteSpace(bill.BranchName))
                            bill.BranchName = br.BranchName;
                    }
                }

                // =====================================================
                // اسم وهاتف المورد
                // =====================================================
                if (bill.SupplierId > 0)
                {
                    // The supplier row overrides the DTO's name and phone. If the supplier Id
                    // matches no row, the DTO values are kept.
                    var sup = await _context.Suppliers
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == bill.SupplierId);

                    if (sup != null)
                    {
                        bill.SupplierName = sup.SupplierName;
                        bill.SupplierPhone = sup.Phone;
                    }
                }
                else
                {
                    // Bills with no supplier always get empty strings here, whatever the DTO
                    // carried.
                    bill.SupplierName = "";
                    bill.SupplierPhone = "";
                }

                // =====================================================
                // BillNumber
                // =====================================================
                if (bill.BillNumber == 0)
                {
                    // The bill's own row is excluded so that its number, already saved or not,
                    // does not count. With no other bills the query yields 0.
                    var lastNumber = await _context.BuyBill
                        .Where(x => x.Id != bill.Id)
                        .OrderByDescending(x => x.BillNumber)
                        .Select(x => x.BillNumber)
                        .FirstOrDefaultAsync();

                    // Example: the local highest number is 41 and the server reports 57, so the
                    // bill gets number 58. A null or smaller server value leaves 41, which gives
                    // 42.
                    if (
                        serverLastNumber.HasValue &&
                        serverLastNumber.Value > lastNumber
                    )
                    {
                        lastNumber = serverLastNumber.Value;
                    }

                    // Numbering only happens when the DTO's number is 0, so an edited bill keeps
                    // the number it was sent with.
                    bill.BillNumber = lastNumber + 1;
                }

                // =====================================================
                // Load GIDs
                // =====================================================
                var itemIds = billDto.BuyBillDetailDtos
                    .Select(d => d.ItemId)
                    .Distinct()
                    .ToList();

                // Item Ids that match no stock item fall back to Guid.Empty for GItemId in the
                // detail mapping below.
                var itemGIds = await _context.StockItems
                    .AsNoTracking()
                    .Where(x => itemIds.Contains(x.Id))
                    .ToDictionaryAsync(x => x.Id, x => x.GId);

                // =====================================================
                // Details
                // =====================================================
                bill.Details = billDto.BuyBillDetailDtos
                    .Select(d => new BuyBillDetail
                    {
                        GId = Guid.NewGuid(),
                        BuyBillGId = bill.GId,

                        ItemId = d.ItemId,
                        GItemId = itemGIds.TryGetValue(d.ItemId, out var ig)
                            ? ig
                            : Guid.Empty,

                        ItemName = d.ItemName,
                        Barcode = d.Barcode,

                        Quantity = d.Quantity,

                        BuyPriceNoTax = d.PriceNoTax,
                        BuyPriceWithTax = UnitPriceWithTax(d),

                        Tax = d.Tax,
                        Discount = d.Discount,

                        SubTotal = d.SubTotal,

                        IsBuyTaxIncluded = d.IsBuyTaxIncluded,
                        IsBuyTaxApplied = d.IsBuyTaxApplied,

                        AvgBuyPrice = d.AvgBuyPrice,
                        LastBuyPrice = d.LastBuyPrice,

                        Notes = d.Notes
                    })
                    .ToList();

                // =====================================================
                // FIX NULL
                // =====================================================
                _context.FixNullValues();

                // Saving here, before the stock moves, means bill.Id, which goes into the stock
                // references and the return value, refers to the persisted row.
                await _context.SaveChangesAsync();

                // The employee Id, as text, is recorded as the actor on every stock movement
                // written by this save.
                string by = Convert.ToString(billDto.EmpId) ?? "";

                // الفاتورة المعلّقة لا تُحرّك المخزون فعليّاً — نتخطّى إلغاء السطور القديمة أيضاً،
                // حتى لا يُنقص المخزون بلا مقابل عند تحويل فاتورة معلّقة إلى نهائية.
                if (wasSuspended)
                {
                    // Clearing the list makes the reversal call below run with no lines. Depending
                    // on the two states, the save covers four cases: held to held moves nothing;
                    // held to final only adds stock; final to held only removes the old stock;
                    // final to final does both.
                    oldLines.Clear();
                }

                // إلغاء تأثير السطور القديمة (IN) — يشمل حالة التعديل على فاتورة نهائية:
                // بنطبّق الجديدة بعدها (عكسنا الأصل لدرجة الصفر، ثم تطبيق).
                await StockMover.ApplyAsync(
                    _context, oldLines, StockDirection.Out,
                    StockMoveType.PurchaseEditReverse,
                    new StockRef("BuyBill", bill.Id, bill.BillNumber, "إلغاء سطور الفاتورة القديمة قبل التعديل"),
                    by);

                // تطبيق السطور الجديدة (IN) — فقط للفاتورة النهائية
                if (!bill.IsSusbend)
                {
                    // Example: a final bill had 10 of item A and is edited to 7. The reversal
                    // takes 10 out, this call puts 7 in, and the net change is minus 3.
                    await StockMover.ApplyAsync(
                        _context,
                        bill.Details.Select(d => new StockMovementLine(d.ItemId, d.Quantity, d.BuyPriceNoTax)),
                        StockDirection.In,
                        StockMoveType.Purchase,
                        new StockRef("BuyBill", bill.Id, bill.BillNumber,
                            string.IsNullOrWhiteSpace(bill.SupplierName) ? null : "المورد: " + bill.SupplierName),
                        by);
                }

                // تحديث تكلفة الأصناف (آخر/متوسط) من سطور الفاتورة — قديمها وجديدها
                var affectedItemIds = bill.Details.Select(d => d.ItemId)
                    .Concat(oldItemIds).Distinct().ToList();
                // Runs after both stock moves and before commit, so the recalculation sees the new
                // detail lines within the same transaction.
                await PurchaseCostUpdater.RecalculateAsync(_context, affectedItemIds);

                // The DTO is only updated after commit, so a failed save leaves the caller's Id
                // and BillNumber untouched.
                await transaction.CommitAsync();

                billDto.Id = bill.Id;
                billDto.BillNumber = bill.BillNumber;

                return bill.Id;
            }
            catch
            {
                // Rolling back alone would leave the removed details, the new bill and its changes
                // tracked in the context. Clearing the tracker stops a later SaveChangesAsync on
                // the shared context from trying to write them again.
                await transaction.RollbackAsync();
                _context.ChangeTracker.Clear();
                throw;
            }
        }

        /// <summary>
        /// The most recent bill is the one with the highest Id, which is not necessarily the one
        /// with the highest BillNumber.
        /// </summary>
        public async Task<BuyBillDto?> GetLastPurchaseBillAsync()
        {
            var b = await _context.BuyBill
                .AsNoTracking()
                .Include(x => x.Details)
                .OrderByDescending(x => x.Id)
                .FirstOrDefaultAsync();

            return b == null ? null : MapToDto(b);
        }

        // اسم طريقة الدفع بالعربية — عرضي فقط. Code حفظ في DB هو الإنجليزي.
        private static string GetPayMethodAr(string payMethod)
        {
            // Blank input gives an empty string, and text that does not parse is returned as it
            // is.
            if (string.IsNullOrWhiteSpace(payMethod)) return "";
            if (!Enum.TryParse<PayMethods>(payMethod.Trim(), true, out var pm)) return payMethod;

            // The DisplayAttribute Name on the enum member is used as the display text, and the
            // enum member name is used when that attribute is missing.
            var member = typeof(PayMethods).GetMember(pm.ToString()).FirstOrDefault();
            var attr = member?.GetCustomAttribute<DisplayAttribute>(false);
            return attr?.Name ?? pm.ToString();
        }

        // Code لطريقة الدفع (إنجليزي: Cash, Card, BankTransfer, Check...)
        private static string NormalizePayMethod(string? payMethod)
        {
            // An empty or blank code defaults to Cash, so a saved bill always has a payment
            // method.
            if (string.IsNullOrWhiteSpace(payMethod)) return PayMethods.Cash.ToString();
            // Parsing ignores case, so "cash" becomes "Cash". Enum.TryParse also accepts numeric
            // text, which comes back as the matching member name. Unknown text is kept trimmed,
            // not rejected.
            if (!Enum.TryParse<PayMethods>(payMethod.Trim(), true, out var pm))
                return payMethod.Trim();
            return pm.ToString();
        }

        private static double UnitPriceWithTax(BuyBillDetailDto d)
        {
            // A zero or negative quantity returns the no-tax price and avoids a division by zero.
            if (d.Quantity <= 0) return d.PriceNoTax;
            // Tax is divided by the line quantity before it is added to the unit price. Example:
            // PriceNoTax 10, Tax 4.5 and Quantity 3 give 10 + 1.5 = 11.5.
            return Math.Round(d.PriceNoTax + (d.Tax / d.Quantity), 3);
        }

        // =====================================================
        // Mapping
        // =====================================================
        private static BuyBillDto MapToDto(BuyBill bill)
        {
            // The payment code is normalized again on read, so rows stored with a different case
            // or a blank value come back in the canonical form.
            return new BuyBillDto
            {
                Id = bill.Id,
                GId = bill.GId,

                BillNumber = bill.BillNumber,
                BillDate = bill.BillDate,

                SupplierId = bill.SupplierId,
                SupplierName = bill.SupplierName,
                SupplierPhone = bill.SupplierPhone,

                SupplierBillNo = bill.SupplierBillNo,
                DueDate = bill.DueDate,
                BuyOrderNumber = bill.BuyOrderNumber,

                EmpId = bill.EmpId,
                EmpName = bill.EmpName,

                BranchId = bill.BranchId,
                BranchName = bill.BranchName,
                StoreId = bill.StoreId,

                PayMethodId = NormalizePayMethod(bill.PayMethodId),
                PayMethodAr = bill.PayMethodAr,

                PayedAmount = bill.PayedAmount,
                RemainAmount = bill.RemainAmount,
                IsPayed = bill.IsPayed,

                TotalBeforTax = bill.TotalBeforTax,
                Tax = bill.Tax,
                Discount = bill.Discount,
                Total = bill.Total,

                Statement = bill.Statement,
                IsSusbend = bill.IsSusbend,

                BuyBillDetailDtos = new ObservableCollection<BuyBillDetailDto>(
                    bill.Details.Select(d => new BuyBillDetailDto
                    {
                        GId = d.GId,
                        ItemId = d.ItemId,
                        ItemName = d.ItemName,
                        Barcode = d.Barcode,

                        Quantity = d.Quantity,
                        QuantityStr = d.Quantity.ToString(),

                        // stored unit price excluding VAT
                        PriceNoTax = d.BuyPriceNoTax,
                        ItemDisplayPrice = d.IsBuyTaxIncluded ? d.BuyPriceWithTax : d.BuyPriceNoTax,
                        Tax = d.Tax,
                        PriceWithTax = Math.Round(d.BuyPriceNoTax * d.Quantity, 3),
                        Discount = d.Discount,

                        SubTotal = d.SubTotal,

                        IsBuyTaxIncluded = d.IsBuyTaxIncluded,
                        IsBuyTaxApplied = d.IsBuyTaxApplied,

                        AvgBuyPrice = d.AvgBuyPrice,
                        LastBuyPrice = d.LastBuyPrice,

                        Notes = d.Notes
                    }))
            };
        }

        /// <summary>
        /// Copies header fields only. Details, GId and the derived supplier, branch and number
        /// values are handled by SaveNewBillAsync after this call.
        /// </summary>
        private static void MapToEntity(
            BuyBillDto dto,
            BuyBill bill)
        {
            bill.BillNumber = dto.BillNumber;
            bill.BillDate = dto.BillDate;

            bill.SupplierId = dto.SupplierId;
            bill.SupplierName = dto.SupplierName;
            bill.SupplierPhone = dto.SupplierPhone;

            bill.SupplierBillNo = dto.SupplierBillNo;
            bill.DueDate = dto.DueDate;
            bill.BuyOrderNumber = dto.BuyOrderNumber;

            bill.EmpId = dto.EmpId;
            bill.EmpName = dto.EmpName;

            bill.BranchId = dto.BranchId;
            bill.BranchName = dto.BranchName;
            bill.StoreId = dto.StoreId;

            // The display name is rebuilt from the normalized code, so any PayMethodAr sent in the
            // DTO is ignored.
            bill.PayMethodId = NormalizePayMethod(dto.PayMethodId);
            bill.PayMethodAr = GetPayMethodAr(bill.PayMethodId);

            bill.PayedAmount = dto.PayedAmount;
            bill.RemainAmount = dto.RemainAmount;
            // IsPayed is derived from the remaining amount rather than copied, so a remaining
            // amount of 0 or less always counts as paid.
            bill.IsPayed = dto.RemainAmount <= 0;

            bill.TotalBeforTax = dto.TotalBeforTax;
            bill.Tax = dto.Tax;
            bill.Discount = dto.Discount;
            bill.Total = dto.Total;

            bill.Statement = dto.Statement;
            bill.IsSusbend = dto.IsSusbend;
        }

        /// <summary>
        /// Only bills that are unsynced and have an empty GId are repaired. Details that already
        /// have a GId keep it, but all of them are relinked to the bill's new GId.
        /// </summary>
        public async Task<List<BuyBill>> GetNotSyncedAsync()
        {
            // 1) أي فاتورة ما عندها Gid (قديمة/غير مولّدة) نولّد لها Gid ثابت + Details Gid
            var toFix = await _context.BuyBill
                .Include(x => x.Details)
                .Where(x => !x.IsSync && x.GId == Guid.Empty)
                .ToListAsync();

            // The save and the tracker clear only happen when there is something to fix, so with
            // no repairs this is a single read query.
            if (toFix.Count > 0)
            {
                foreach (var bill in toFix)
                {
                    // Once saved, this GId is the key that MarkAsSyncedAsync later matches
                    // against.
                    bill.GId = Guid.NewGuid();
                    foreach (var d in bill.Details)
                    {
                        if (d.GId == Guid.Empty) d.GId = Guid.NewGuid();
                        d.BuyBillGId = bill.GId;
                    }
                }
                _context.FixNullValues();
                await _context.SaveChangesAsync();

                // 🔥 نفصل الـ tracking عشان التحميل اللي بعده ما يرجع entities مخزنة من أول Include شافها قبل الإصلاح
                _context.ChangeTracker.Clear();
            }

            // 2) نجيب كل الفواتير غير المتزامنة (كاملة بالعلاقات)
            return await _context.BuyBill
                .AsNoTracking()
                .Include(x => x.Details)
                .Where(x => !x.IsSync)
                .OrderBy(x => x.Id)
                .ToListAsync();
        }

        /// <summary>
        /// GIds that match no bill are ignored, and an empty list returns 0 without changing
        /// anything.
        /// </summary>
        public async Task<int> MarkAsSyncedAsync(List<Guid> gids)
        {
            // The bills are loaded with tracking so that setting IsSync is picked up as a change
            // by SaveChangesAsync.
            var records = await _context.BuyBill
                .Where(x => gids.Contains(x.GId))
                .ToListAsync();

            foreach (var x in records)
                x.IsSync = true;

            var count = await _context.SaveChangesAsync(); // نرجع عدد الصفوف المحدّثة فعلاً

            // The tracker is cleared so that these tracked bills do not stay in the shared context
            // for later calls.
            _context.ChangeTracker.Clear();

            return count;
        }
    }
}
