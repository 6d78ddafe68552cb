/*
 * Stores customer returns against earlier sales and reads them back for display, lookup and sync.
 * SaveReturnSellBillAsync is the only writer of new returns. In one transaction it numbers the
 * return, saves the header, adds one detail line per item with a positive return quantity, and
 * hands those lines to StockMover as inbound stock. The read methods query with AsNoTracking and
 * skip soft-deleted rows. The single-bill readers share MapReturnBillWithDetailsAsync, which
 * attaches the return's lines and the quantities originally sold on the linked sale.
 * GetReturnedQuantitiesForSellBillAsync totals what has already been returned per item for a sale,
 * and UpdateBillSync marks a return as synced.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Enums;
using SyteLix.Data.Helpers;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories
{
    /// <summary>
    /// Repository over SyteLixContext for return bills and their detail lines, with read helpers
    /// for the sale bills being returned against.
    /// </summary>
    public class ReturnSellBillRepository : IReturnSellBillRepository
    {
        /// <summary>
        /// The one context behind every query and save here, so a save in SaveReturnSellBillAsync
        /// and its transaction work on the same change tracker that later calls reuse.
        /// </summary>
        private readonly SyteLixContext _context;

        public ReturnSellBillRepository(SyteLixContext context)
        {
            _context = context;
        }

 
        public async Task<long> SaveReturnSellBillAsync(ReturnSellBillDto bill, long loggedInEmpId)
        {
            // The bill header is saved before its details so that its generated Id exists. The
            // transaction lets a failure in the details or stock step undo that earlier save.
            await using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {

                var loggedInEmp = loggedInEmpId.ToString();
                // Takes whichever branch row the database returns first, with no filter or
                // ordering. When any branch exists, its Id and StoreId replace the ones sent in
                // the DTO. When none exists, the DTO values are kept and the names become empty.
                var branch = await _context.Branches
                                  .AsNoTracking()
                                  .FirstOrDefaultAsync();

                // 1- حساب BillNumber
                long lastNumber = (await _context.ReturnSellBills.MaxAsync(x => (long?)x.BillNumber)).GetValueOrDefault();
                // Both counters are the table-wide maximum plus one and are kept apart. The cast
                // to long? makes MaxAsync return null on an empty table instead of throwing, so
                // the first return gets 1 for each. If the highest BillNumber is 41, the new one
                // is 42.
                long lastReturnBillNumber = (await _context.ReturnSellBills.MaxAsync(x => (long?)x.ReturnBillNumber)).GetValueOrDefault();
                // Null or blank input becomes "Cash". Otherwise the string is parsed
                // case-insensitively after trimming, so " mada " becomes the enum's own spelling.
                // Text that does not parse also falls back to "Cash".
                string normalizedPayMethod = NormalizePayMethod(bill.PayMethodId);
                // A caller-supplied Arabic label is kept unless it is blank or equals the fixed
                // Arabic placeholder. In those cases the label comes from the normalized method's
                // Display attribute.
                string billPayMethodAr = string.IsNullOrWhiteSpace(bill.PayMethodAr) || bill.PayMethodAr == "مرتجع مبيعات"
                    ? GetPayMethodAr(normalizedPayMethod)
                    : bill.PayMethodAr;


                // 2️⃣ حفظ الفاتورة

                var returnBill = new ReturnSellBills
                {
                    SellBillId = bill.SellBillId,
                    BillNumber = lastNumber + 1,
                    ReturnBillNumber=lastReturnBillNumber + 1,
                    BillDate = DateTime.Now,
                    CustomerId = bill.CustomerId,
                    CustomerName = bill.CustomerName ?? "",
                    CustomerPhone = bill.CustomerPhone ?? "",
                    TotalBeforTax = bill.TotalBeforTax,
                    Tax = bill.Tax,
                    Discount = bill.Discount,
                    Total = bill.Total,
                    BranchId = branch?.Id ?? bill.BranchId,
                    StoreId = branch?.StoreId ?? bill.StoreId,
                    BranchName = branch?.BranchName ?? "",
                    StoreName = branch?.StoreName ?? "",
                    EmpId = bill.EmpId,
                    EmpName = bill.EmpName ?? "",
                    ShiftSessionId = bill.ShiftSessionId,
                    PayMethodId = normalizedPayMethod,
                    PayMethodAr = billPayMethodAr,
                    BillType = (int)BillType.Returns,
                    BillTypeName = "Return Sales",
                    IsPayed = true,
                    IsClosed = false,
                    IsDeleted = false,
                    IsSync = false,
                    GId = Guid.NewGuid(),
                    ReturnSellBillGId = Guid.NewGuid(),
                    AddDate = DateTime.Now,
                    AddedBy = loggedInEmp,
                    ModifyDate = DateTime.Now,
                    ModifiedBy = loggedInEmp,
                    DeleteDate = DateTime.Now,
                    DeletedBy = "",
                };
                // Saving here assigns returnBill.Id, which the detail rows and the stock reference
                // below depend on.
                await _context.ReturnSellBills.AddAsync(returnBill);
                await _context.SaveChangesAsync();


                // Lines with a zero or negative return quantity are dropped. Their items produce
                // no detail row and no stock movement.
                var returnedItems = bill.Details.Where(d => d.ReturnQuantity > 0).ToList();
                // Distinct keeps the id list used in the SQL IN clause free of repeats when one
                // item appears on several lines.
                var itemIds = returnedItems
                   .Select(d => d.ItemId)
                   .Distinct()
                   .ToList();
                // Fetches every needed item GUID in one query rather than one per line. Items
                // missing from StockItems get Guid.Empty on their detail row.
                var itemsGuids = await _context.StockItems
                   .AsNoTracking()
                   .Where(x => itemIds.Contains(x.Id))
                   .Select(x => new
                   {
                       x.Id,
                       x.GId
                   })
                   .ToDictionaryAsync(x => x.Id, x => x.GId);
                // 3️⃣ حفظ التفاصيل
                foreach (var detail in returnedItems)
                {
                    // Quantity and ReturnQuantity both take the returned amount. The sold amount
                    // is not stored on the return line; MapReturnBillWithDetailsAsync looks it up
                    // from the sale when reading.
                    var returnDetail = new ReturnSellBillDetails
                    {
                        ReturnSellBillId = returnBill.Id,
                        ItemId = detail.ItemId,
                        GItemId = itemsGuids.TryGetValue(detail.ItemId, out var g) ? g : Guid.Empty,
                        Quantity = detail.ReturnQuantity,
                        ReturnQuantity = detail.ReturnQuantity,
                        Barcode = detail.Barcode ?? "",
                        ItemName = detail.ItemName ?? "",
                        PackageName = detail.PackageName ?? "",
                        PriceNoTax = detail.PriceNoTax,
                        PriceWithTax = detail.PriceWithTax,
                        ItemDisplayPrice = detail.ItemDisplayPrice,
                        Discount = detail.Discount,
                        Tax = detail.Tax,
                        SubTotal = detail.SubTotal,
                        priceNoTaxTotal = detail.priceNoTaxTotal,
                        priceAfterDiscount = detail.priceAfterDiscount,
                        BuyPrice = detail.BuyPrice,
                        ItemCoast = detail.ItemCoast,
                        ItemProfit = detail.ItemProfit,
                        IsSellTaxIncluded=detail.IsSellTaxIncluded,
                        IsSellTaxApplied=detail.IsSellTaxApplied,
                        ReturnSellBillGId = returnBill.ReturnSellBillGId,
                        IsDeleted = false,
                        AddDate = DateTime.Now,
                        AddedBy = loggedInEmp,
                        ModifyDate = DateTime.Now,
                        ModifiedBy = loggedInEmp,
                        DeleteDate = DateTime.Now,
                        DeletedBy = "",
                    };

                    // Only staged here. The rows are written by the second SaveChangesAsync,
                    // together with whatever StockMover adds to the context.
                    await _context.ReturnSellBillDetails.AddAsync(returnDetail);

                }

                // إضافة الكميات فقط
                await StockMover.ApplyAsync(
                    _context,
                    returnedItems.Select(x => new StockMovementLine(
                        x.ItemId,
                        x.ReturnQuantity,       // موجب
                        x.ItemDisplayPrice
                    )),
                    StockDirection.In,
                    StockMoveType.SaleReturn,
                    new StockRef("ReturnSellBill", returnBill.Id, returnBill.ReturnBillNumber,
                         $"مرتجع على فاتورة البيع (Id = {returnBill.SellBillId})"),
                    loggedInEmp);
                // Writes the detail rows and stock changes. Commit follows, so the header, details
                // and stock changes become visible together.
                await _context.SaveChangesAsync();

                // The DTO is updated only after a successful commit, so on failure the caller's
                // object keeps its original values.
                await transaction.CommitAsync();
                // Sends the assigned Id, the return number and the normalized pay method back
                // through the caller's DTO as well as the return value.
                bill.Id = returnBill.Id;
                bill.ReturnBillNumber = returnBill.ReturnBillNumber;
                bill.PayMethodId = returnBill.PayMethodId;
                bill.PayMethodAr = returnBill.PayMethodAr;
                return returnBill.Id;
            }
            catch (Exception ex)
            {
                // Undoes the header insert that was already saved inside the transaction.
                await transaction.RollbackAsync();
                // Detaches every entity added during this call. Without this, a later
                // SaveChangesAsync on the same context would try to insert them again.
                _context.ChangeTracker.Clear();
                // Rethrows the original exception with its original stack trace. Throw never
                // returns, and the line after it only satisfies the compiler.
                ExceptionDispatchInfo.Capture(ex).Throw();
                return 0;
            }
        }

        /// <summary>
        /// Despite the name, reads return bills, not sales. It returns the 100 non-deleted returns
        /// with the highest stored BillNumber, including the pay method fields.
        /// </summary>
        public async Task<List<ReturnSellBillDto>> GetSellbillNumbersAsync()
        {
            var result =await _context.ReturnSellBills
                  .AsNoTracking()
                  .Where(x => !x.IsDeleted)
                  .OrderByDescending(x => x.BillNumber)
                  .Take(100)
                  .Select(x => new ReturnSellBillDto
                  {
                      Id = x.Id,
                      BillNumber = x.BillNumber,
                      BillDate = x.BillDate,
                      Total = x.Total,
                      CustomerName = x.CustomerName,
                      PayMethodId = x.PayMethodId,
                      PayMethodAr = x.PayMethodAr
                  })
                  .ToListAsync();

            return result;
        }
        /// <summary>
        /// Same query as GetSellbillNumbersAsync, but the result leaves the pay method fields
        /// unset.
        /// </summary>
        public async Task<List<ReturnSellBillDto>> GetReturnSellbillNumbersAsync()
        {
            var result = await _context.ReturnSellBills
                .AsNoTracking()
                .Where(x => !x.IsDeleted)
                .OrderByDescending(x => x.BillNumber)
                .Take(100)
                .Select(x => new ReturnSellBillDto
                {
                    Id = x.Id,
                    BillNumber = x.BillNumber,
                    BillDate = x.BillDate,
                    Total = x.Total,
                    CustomerName = x.CustomerName,

                })
                .ToListAsync();

            return result;
        }

        /// <summary>
        /// Looks up a non-deleted sale by its BillNumber and returns null when there is none. Its
        /// non-deleted lines are loaded in a second query and mapped into the DTO. A null
        /// CustomerId becomes 0 and null text fields become empty strings.
        /// </summary>
        public async Task<SellBillDto?> GetSellBillForReturnAsync(long billNumber)
        {

            var bill = await _context.SellBills.AsNoTracking().Where(x => !x.IsDeleted && x.BillNumber == billNumber).FirstOrDefaultAsync();

            if (bill == null)
                return null;

            var billDetails = await _context.SellBillDetails.AsNoTracking().Where(x => !x.IsDeleted && x.SellBillId == bill.Id).ToListAsync();

            var result = new SellBillDto
            {
                Id = bill.Id,
                BillNumber = bill.BillNumber,
                BillDate = bill.BillDate,
                CustomerId = bill.CustomerId.GetValueOrDefault(),
                CustomerName = bill.CustomerName ?? "",
                CustomerPhone = bill.CustomerPhone ?? "",
                BranchId = bill.BranchId,
                StoreId = bill.StoreId,
                EmpId = bill.EmpId,
                EmpName = bill.EmpName ?? "",
                Discount = bill.Discount,
                Tax = bill.Tax,
                Total = bill.Total,
                TotalBeforTax = bill.TotalBeforTax,
                PayMethod = bill.PayMethod ?? "",
                PayMethodAr = bill.PayMethodAr ?? "",
                SellBillDetailDtos = new ObservableCollection<SellBillDetailDto>(
                    billDetails.Select(x => new SellBillDetailDto
                    {
                        Id = x.Id,
                        SellBillId = x.SellBillId,
                        ItemId = x.ItemId,
                        Barcode = x.Barcode ?? "",
                        ItemName = x.ItemName ?? "",
                        PackageName = x.PackageName ?? "",
                        Quantity = x.Quantity,
                        PriceNoTax = x.PriceNoTax,
                        PriceWithTax = x.PriceWithTax,
                        ItemDisplayPrice = x.ItemDisplayPrice,
                        Discount = x.Discount,
                        Tax = x.Tax,
                        SubTotal = x.SubTotal,
                        priceNoTaxTotal = x.priceNoTaxTotal,
                        priceAfterDiscount = x.priceAfterDiscount,
                        IsSellTaxIncluded = x.IsSellTaxIncluded,
                        IsSellTaxApplied = x.isSellTaxApplied,
                        BuyPrice=x.BuyPrice,
                        ItemCoast=x.ItemCoast,
                        ItemProfit=x.ItemProfit
                    }).ToList())
            };


            return result;
        }
        /// <summary>
        /// Forwards to GetLastReturnSellBillAsync, whose name differs only in letter case.
        /// </summary>
        public async Task<ReturnSellBillDto?> GetLastReturnSellbillAsync()
        {
            return await GetLastReturnSellBillAsync();
        }

        /// <summary>
        /// Maps the Cash, Mada and CashMada ids to fixed strings. Any other id, including undefined
        /// ones, yields "Mada".
        /// </summary>
        private string ReturnMethod(int paymentTypeId)
        {
            string payMethke = paymentTypeId switch
            {
                (int)PayMethods.Cash => "Cash",
                (int)PayMethods.Mada => "Mada",
                (int)PayMethods.CashMada => "CashMada",
                _ => "Mada"
            };
            return payMethke;
        }
        /// <summary>
        /// Casts the id to PayMethods and returns the member's Display name if it has one,
        /// otherwise the enum name. An undefined id such as 7 has no member and comes back as "7".
        /// </summary>
        private string GetPayMethodName(int paymentTypeId)
        {
            var value = (PayMethods)paymentTypeId;
            var member = value.GetType().GetMember(value.ToString()).FirstOrDefault();
            return member?.GetCustomAttribute<DisplayAttribute>(false)?.Name ?? value.ToString();
        }




        /// <summary>
        /// Enum.TryParse also accepts numeric text. For example, "1" parses to the member with
        /// value 1, or stays "1" if no member has that value.
        /// </summary>
        private static string NormalizePayMethod(string? payMethod)
        {
            if (string.IsNullOrWhiteSpace(payMethod))
            {
                return PayMethods.Cash.ToString();
            }

            return Enum.TryParse<PayMethods>(payMethod.Trim(), true, out var parsed)
                ? parsed.ToString()
                : PayMethods.Cash.ToString();
        }

        /// <summary>
        /// Returns the input unchanged when it does not parse. In SaveReturnSellBillAsync it always
        /// receives the output of NormalizePayMethod, which is an enum name or numeric text.
        /// </summary>
        private static string GetPayMethodAr(string payMethod)
        {
            if (!Enum.TryParse<PayMethods>(payMethod, true, out var parsed))
            {
                return payMethod;
            }

            var member = typeof(PayMethods).GetMember(parsed.ToString()).FirstOrDefault();
            return member?.GetCustomAttribute<DisplayAttribute>(false)?.Name ?? parsed.ToString();
        }



        /// <summary>
        /// Returns the 100 non-deleted returns with the highest ReturnBillNumber, with null fields
        /// replaced by 0 or "". Here BillNumber is the stored return counter, unlike
        /// MapReturnBillWithDetailsAsync, which shows the linked sale's number.
        /// </summary>
        public async Task<List<ReturnSellBillDto>> GetReturnSellBillNumbersAsync()
        {
                var list = await _context.ReturnSellBills
                                    .AsNoTracking()
                                    .Where(x => !x.IsDeleted)

                                    .OrderByDescending(x => x.ReturnBillNumber)
                                    .Take(100)
                                    .Select(x => new ReturnSellBillDto
                                    {
                                        Id = x.Id,
                                        SellBillId = x.SellBillId,
                                        BillNumber = x.BillNumber,
                                        ReturnBillNumber = x.ReturnBillNumber,
                                        BillDate = x.BillDate,
                                        CustomerId = x.CustomerId ?? 0,
                                        CustomerName = x.CustomerName ?? "",
                                        BranchId = x.BranchId,
                                        StoreId = x.StoreId,
                                        BranchName = x.BranchName ?? "",
                                        StoreName = x.StoreName ?? "",
                                        EmpId = x.EmpId,
                                        EmpName = x.EmpName ?? "",
                                        TotalBeforTax = x.TotalBeforTax,
                                        Tax = x.Tax,
                                        Discount = x.Discount,
                                        Total = x.Total,
                                        PayMethodId = x.PayMethodId ?? "",
                                        PayMethodAr = x.PayMethodAr ?? "",
                                        IsClosed = x.IsClosed
                                    })
                                    .ToListAsync();


            return list;

        }

        /// <summary>
        /// The billNumber argument is matched against ReturnBillNumber, not the stored BillNumber.
        /// </summary>
        public async Task<ReturnSellBillDto?> GetReturnSellBillByBillNumberAsync(long billNumber)
        {
            var bill = await _context.ReturnSellBills
           .AsNoTracking()
           .Where(x => !x.IsDeleted && x.ReturnBillNumber == billNumber)
           .FirstOrDefaultAsync();
            return bill == null
                ? null
                : await MapReturnBillWithDetailsAsync(bill);
        }

        /// <summary>
        /// "Last" means the highest Id, not the latest date or the highest return number.
        /// </summary>
        public async Task<ReturnSellBillDto?> GetLastReturnSellBillAsync()
        {
            var bill = await _context.ReturnSellBills
           .AsNoTracking()
           .Where(x => !x.IsDeleted)
           .OrderByDescending(x => x.Id)
           .FirstOrDefaultAsync();

            return bill == null
                ? null
                : await MapReturnBillWithDetailsAsync(bill);

        }

        /// <summary>
        /// Forwards to GetReturnSellBillNumbersAsync, giving the same list under a second name.
        /// </summary>
        public Task<List<ReturnSellBillDto>> GetReturnBillNumbersAsync()
        {
            return GetReturnSellBillNumbersAsync();
        }

        /// <summary>
        /// Zero and negative ids return null without touching the database.
        /// </summary>
        public async Task<ReturnSellBillDto?> GetReturnBillByIdAsync(long id)
        {
            if (id <= 0)
                return null;

            var bill = await _context.ReturnSellBills
             .AsNoTracking()
             .FirstOrDefaultAsync(x => !x.IsDeleted && x.Id == id);

            return bill == null
                ? null
                : await MapReturnBillWithDetailsAsync(bill);
        }

        /// <summary>
        /// Builds the full DTO for one return using two to three more queries: its non-deleted
        /// lines, the sold quantities on the linked sale, and that sale's number.
        /// </summary>
        private async Task<ReturnSellBillDto> MapReturnBillWithDetailsAsync(ReturnSellBills bill)
        {
            var details = await _context.ReturnSellBillDetails
                .AsNoTracking()
                .Where(x => !x.IsDeleted && x.ReturnSellBillId == bill.Id)

                .ToListAsync();

       

            // Sold quantities are summed per item across the sale's non-deleted lines. An item
            // sold on two lines of 2 and 3 shows OriginalQuantity 5. Without a linked sale
            // (SellBillId 0) the dictionary stays empty and every OriginalQuantity is 0.
            var originalQty = new Dictionary<long, double>();
            if (bill.SellBillId > 0)
            {
                originalQty = await _context.SellBillDetails
                    .AsNoTracking()
                    .Where(x => !x.IsDeleted && x.SellBillId == bill.SellBillId)
                    .GroupBy(x => x.ItemId)
                    .Select(x => new { ItemId = x.Key, Qty = x.Sum(d => d.Quantity) })
                    .ToDictionaryAsync(x => x.ItemId, x => x.Qty);
            }
            // BillNumber shows the number of the sale the return is linked to (the stored one is
            // the return's own counter).
            var saleNumber = bill.SellBillId > 0
                ? await _context.SellBills.AsNoTracking().Where(x => x.Id == bill.SellBillId)
                    .Select(x => x.BillNumber).FirstOrDefaultAsync()
                : 0;
            // The sale-number lookup does not filter on IsDeleted, so a soft-deleted sale still
            // supplies its number. A missing sale row yields 0.
            return new ReturnSellBillDto
            {
                Id = bill.Id,
                SellBillId = bill.SellBillId,
                BillNumber = saleNumber,
                ReturnBillNumber = bill.ReturnBillNumber,
                BillDate = bill.BillDate,
                CustomerId = bill.CustomerId ?? 0,
                CustomerName = bill.CustomerName ?? "",
                CustomerPhone = bill.CustomerPhone ?? "",
                BranchId = bill.BranchId,
                StoreId = bill.StoreId,
                BranchName = bill.BranchName ?? "",
                StoreName = bill.StoreName ?? "",
                EmpId = bill.EmpId,
                EmpName = bill.EmpName ?? "",
                TotalBeforTax = bill.TotalBeforTax,
                Tax = bill.Tax,
                Discount = bill.Discount,
                Total = bill.Total,
                PayMethodId = bill.PayMethodId ?? "",
                PayMethodAr = bill.PayMethodAr ?? "",
                IsClosed = bill.IsClosed,
                Details = new ObservableCollection<ReturnSellBillDetailDto>(
                    details.Select(d => new ReturnSellBillDetailDto
                    {
                        Id = d.Id,
                        ReturnSellBillId = d.ReturnSellBillId,
                        ItemId = d.ItemId,
                        Barcode = d.Barcode ?? "",
                        ItemName = d.ItemName ?? "",
                        PackageName = d.PackageName ?? "",
                        OriginalQuantity = originalQty.TryGetValue(d.ItemId, out var oq) ? oq : 0,
                        ReturnQuantity = d.ReturnQuantity,
                        Quantity = d.Quantity,
                        PriceNoTax = d.PriceNoTax,
                        PriceWithTax = d.PriceWithTax,
                        ItemDisplayPrice = d.ItemDisplayPrice,
                        Discount = d.Discount,
                        Tax = d.Tax,
                        SubTotal = d.SubTotal,
                        priceAfterDiscount=d.priceAfterDiscount,
                        priceNoTaxTotal=d.priceNoTaxTotal,

                        BuyPrice = d.BuyPrice,
                        ItemCoast = d.ItemCoast,
                        ItemProfit = d.ItemProfit,
                        IsSellTaxIncluded = d.IsSellTaxIncluded,
                        IsSellTaxApplied = d.IsSellTaxApplied
                    }))
            };
        }

        /// <summary>
        /// Returns whole entities rather than DTOs, filtered on the given sync flag. Rows with
        /// BillNumber 0 or below are excluded.
        /// </summary>
        public async Task<List<ReturnSellBills>> GetReturnSellbillAsync(bool IsSync)
        {
            return await _context.ReturnSellBills.AsNoTracking().Where(x => !x.IsDeleted && x.IsSync == IsSync && x.BillNumber>0).ToListAsync();
        }
        /// <summary>
        /// Takes the return bill's Id, not its number, and returns its non-deleted detail entities.
        /// </summary>
        public async Task<List<ReturnSellBillDetails>> GetReturnBillDetailsAsync(long id)
        {
            return await _context.ReturnSellBillDetails.AsNoTracking().Where(x => !x.IsDeleted && x.ReturnSellBillId == id).ToListAsync();
        }

        /// <summary>
        /// Queried with tracking so that setting IsSync is saved. The lookup ignores IsDeleted, so
        /// soft-deleted returns can also be marked. Returns false only when no row has the id.
        /// </summary>
        public async Task<bool> UpdateBillSync(long id)
        {
            var bill = await _context.ReturnSellBills.FirstOrDefaultAsync(x => x.Id == id);
            if (bill == null) return false;
            bill.IsSync = true;
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Gives, per item, the total already returned against one sale, over all its non-deleted
        /// returns. Returns of 1 and 2 units of item 7 give {7: 3}. Ids of 0 or below, or a sale
        /// with no returns, give an empty dictionary.
        /// </summary>
        public async Task<Dictionary<long, double>> GetReturnedQuantitiesForSellBillAsync(long sellBillId)
        {
            if (sellBillId <= 0)
                return new Dictionary<long, double>();

            // First collects the sale's return-bill ids. The second query then filters detail rows
            // by that list, and GroupBy makes each item a single dictionary key.
            var returnBillIds = await _context.ReturnSellBills
                .AsNoTracking()
                .Where(x => !x.IsDeleted && x.SellBillId == sellBillId)
                .Select(x => x.Id)
                .ToListAsync();

            if (!returnBillIds.Any())
                return new Dictionary<long, double>();

            return await _context.ReturnSellBillDetails
                .AsNoTracking()
                .Where(d => !d.IsDeleted && returnBillIds.Contains(d.ReturnSellBillId))
                .GroupBy(d => d.ItemId)
                .Select(g => new { ItemId = g.Key, TotalReturned = g.Sum(x => x.ReturnQuantity) })
                .ToDictionaryAsync(x => x.ItemId, x => x.TotalReturned);
        }
    }
}
