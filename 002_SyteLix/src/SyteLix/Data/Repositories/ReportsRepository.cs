/*
 * Builds report rows for sales bills, purchase bills and stock items. It reads through the context
 * without tracking and projects into DTOs inside the query, so only the listed columns are
 * fetched. Both bill reports use the same optional filters: a date range that includes whole
 * calendar days and an employee id. They return the newest bills first. The inventory report takes
 * no filter and is ordered by item name.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Dto;

namespace SyteLix.Data.Repositories
{
    public class ReportsRepository : IReportsRepository
    {
        private readonly SyteLixContext _context;

        public ReportsRepository(SyteLixContext context)
        {
            _context = context;
        }

        public async Task<List<SalesReportRowDto>> GetSalesReportAsync(DateTime? fromDate, DateTime? toDate, long? empId)
        {
            var query = _context.SellBills.AsNoTracking().AsQueryable();

            // The time of day in fromDate is dropped, so the range starts at midnight of that day.
            if (fromDate.HasValue)
                query = query.Where(x => x.BillDate >= fromDate.Value.Date);

            // The upper bound is exclusive at the next midnight, so the whole day is included. For
            // example, toDate of day 5 at 14:30 becomes bill dates before day 6 at 00:00.
            if (toDate.HasValue)
                query = query.Where(x => x.BillDate < toDate.Value.Date.AddDays(1));

            // A null, zero or negative empId applies no employee filter, so bills from all
            // employees are returned.
            if (empId.HasValue && empId.Value > 0)
                query = query.Where(x => x.EmpId == empId.Value);

            return await query
                .OrderByDescending(x => x.BillDate)
                .Select(x => new SalesReportRowDto
                {
                    BillNumber = x.BillNumber,
                    BillDate = x.BillDate,
                    CustomerName = x.CustomerName,
                    EmpName = x.EmpName,
                    TotalBeforTax = x.TotalBeforTax,
                    Tax = x.Tax,
                    Total = x.Total
                })
                .ToListAsync();
        }

        public async Task<List<PurchaseReportRowDto>> GetPurchaseReportAsync(DateTime? fromDate, DateTime? toDate, long? empId)
        {
            // Same filters and ordering as the sales report, but run over BuyBill rows and
            // returning the supplier name instead of the customer.
            var query = _context.BuyBill.AsNoTracking().AsQueryable();

            if (fromDate.HasValue)
                query = query.Where(x => x.BillDate >= fromDate.Value.Date);

            if (toDate.HasValue)
                query = query.Where(x => x.BillDate < toDate.Value.Date.AddDays(1));

            if (empId.HasValue && empId.Value > 0)
                query = query.Where(x => x.EmpId == empId.Value);

            return await query
                .OrderByDescending(x => x.BillDate)
                .Select(x => new PurchaseReportRowDto
                {
                    BillNumber = x.BillNumber,
                    BillDate = x.BillDate,
                    SupplierName = x.SupplierName,
                    EmpName = x.EmpName,
                    TotalBeforTax = x.TotalBeforTax,
                    Tax = x.Tax,
                    Total = x.Total
                })
                .ToListAsync();
        }

        public async Task<List<InventoryReportRowDto>> GetInventoryReportAsync()
        {
            // Returns every stock item with no filter, sorted alphabetically by ItemName.
            return await _context.StockItems.AsNoTracking()
                .OrderBy(x => x.ItemName)
                .Select(x => new InventoryReportRowDto
                {
                    ItemCode = x.ItemCode,
                    ItemName = x.ItemName,
                    DisplayBuyPrice = x.DisplayBuyPrice,
                    DisplaySellPrice = x.DisplaySellPrice,
                    CurrentQuantity = x.CurrentQuantity
                })
                .ToListAsync();
        }
    }
}
