using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Dto;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SyteLix.Data.Repositories;

public class HomeRepository : IHomeRepository
{
    private readonly SyteLixContext _context;

    public HomeRepository(SyteLixContext context)
    {
        _context = context;
    }
    /// <summary>
    /// The queries run one after another because a DbContext does not allow overlapping operations.
    /// </summary>
    public async Task<DashboardStatsDto> GetDashboardAsync()
    {
        // The range [today, tomorrow) in local time counts bills from any time of today.
        var today    = DateTime.Today;
        var tomorrow = today.AddDays(1);

        // Summing as double? lets a day with no bills yield 0. Low stock means a quantity of 10 or
        // under. Customers are counted without a deleted filter.
        return new DashboardStatsDto
        {
            TodaySalesTotal  = await _context.SellBills
                                .Where(x => !x.IsDeleted && x.BillDate >= today && x.BillDate < tomorrow)
                                .SumAsync(x => (double?)x.Total) ?? 0,

            TodayBillsCount  = await _context.SellBills
                                .CountAsync(x => !x.IsDeleted && x.BillDate >= today && x.BillDate < tomorrow),

            ItemsCount       = await _context.StockItems
                                .CountAsync(x => !x.IsDeleted),

            CustomersCount   = await _context.Customers
                                .CountAsync(),

            LowStockCount    = await _context.StockItems
                                .CountAsync(x => !x.IsDeleted && x.CurrentQuantity <= 10),
        };
    }
}
