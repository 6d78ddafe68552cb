using System.Collections.ObjectModel;
using Microsoft.Data.Sqlite;
using SyteLix.Data.Context;
using SyteLix.Data.Database;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;

namespace SyteLix.Tests;

/// <summary>
/// A fresh SQLite database file made from the program's create.sql, with one branch row, as the
/// program opens it.
/// </summary>
public sealed class TestDb : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"sytelix-{Guid.NewGuid():N}.db");
    public string ConnectionString => $"Data Source={Path}";

    public TestDb(bool withBranch = true)
    {
        using (var conn = new SqliteConnection(ConnectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "create.sql"));
            cmd.ExecuteNonQuery();
        }
        if (withBranch)
        {
            using var db = Open();
            db.Branches.Add(new Branches { Id = 7, StoreId = 3, BranchName = "الفرع الرئيسي", StoreName = "المتجر", enableVat = true, CurrentYear = 2026 });
            db.SaveChangesAsync().GetAwaiter().GetResult();
        }
    }

    public SyteLixContext Open() => new DatabaseProvider().Create(DatabaseType.Sqlite, ConnectionString);

    /// <summary>
    /// Adds a stock item with the given quantity and sell price (tax included) and returns it.
    /// </summary>
    public StockItem AddItem(string code, double quantity, double sellPrice = 11.5, bool stockRequired = true)
    {
        using var db = Open();
        var item = new StockItem
        {
            GId = Guid.NewGuid(), ItemCode = code, ItemName = "صنف " + code, PackageName = "حبة",
            CurrentQuantity = quantity, OpeningQuantity = quantity, IsStockRequired = stockRequired,
            DisplaySellPrice = sellPrice, SellPriceWithTax = sellPrice, SellPriceNoTax = Math.Round(sellPrice / 1.15, 4),
            IsSellTaxApplied = true, IsSellTaxIncluded = true, DisplayBuyPrice = 5, BuyPriceNoTax = 5,
            AddDate = DateTime.Now, ModifyDate = DateTime.Now
        };
        db.StockItems.Add(item);
        db.SaveChangesAsync().GetAwaiter().GetResult();
        return item;
    }

    /// <summary>
    /// A sale of one line at 11.50 a unit (10.00 + 15% tax) as the sale screen sends it; payType
    /// is the PayMethods number (1 cash, 2 on account, 3 card).
    /// </summary>
    public static SellBillDto Sale(long itemId, double qty, int payType = 1, bool suspended = false, long? shiftId = null) => new()
    {
        PaymentTypeID = payType,
        EmpId = 1,
        EmpName = "admin",
        IsSusbend = suspended,
        ShiftSessionId = shiftId,
        Total = Math.Round(qty * 11.5, 2),
        RemainAmount = payType == 2 ? Math.Round(qty * 11.5, 2) : 0,
        SellBillDetailDtos = new ObservableCollection<SellBillDetailDto>
        {
            new() { ItemId = itemId, ItemName = "صنف", Quantity = qty, PriceNoTax = 10, ItemDisplayPrice = 11.5,
                    IsSellTaxApplied = true, IsSellTaxIncluded = true }
        }
    };

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { File.Delete(Path); } catch (IOException) { }
    }
}
