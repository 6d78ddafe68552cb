using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using SyteLix.Data.Repositories;
using SyteLix.Data.Repositories.Local;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The returns and purchase screens' jobs, through the repository calls their view models make
/// (both view models touch WPF-side types on these paths).
/// </summary>
public class ReturnAndPurchaseScreenTests
{
    [Fact]
    public async Task Second_return_on_a_sell_bill_is_limited_to_what_the_first_left()
    {
        using var t = new TestDb();
        var a = t.AddItem("00001", 10);
        var b = t.AddItem("00002", 10);
        using var db = t.Open();
        var sale = TestDb.Sale(a.Id, 4);
        // A second item on the same bill: 2 units at 11.5, tax included.
        sale.SellBillDetailDtos.Add(new() { ItemId = b.Id, ItemName = "صنف", Quantity = 2, PriceNoTax = 10, ItemDisplayPrice = 11.5,
                                            IsSellTaxApplied = true, IsSellTaxIncluded = true });
        await new SellBillRepository(db).SaveNewBillAsync(sale, 1);
        var returns = new ReturnSellBillRepository(db);

        // As SearchSellBillCommand loads the bill: its lines, less what earlier returns took back.
        async Task<ReturnSellBillDto> LoadForReturnAsync()
        {
            var sell = await returns.GetSellBillForReturnAsync(sale.BillNumber);
            var returned = await returns.GetReturnedQuantitiesForSellBillAsync(sell!.Id);
            var bill = new ReturnSellBillDto { SellBillId = sell.Id, BillNumber = sell.BillNumber, EmpId = 1, PayMethodId = "Cash" };
            foreach (var d in sell.SellBillDetailDtos)
                bill.Details.Add(new ReturnSellBillDetailDto { ItemId = d.ItemId, ItemName = d.ItemName, OriginalQuantity = d.Quantity,
                                                               PreviousReturnedQuantity = returned.GetValueOrDefault(d.ItemId),
                                                               ItemDisplayPrice = d.ItemDisplayPrice });
            return bill;
        }

        var first = await LoadForReturnAsync();
        // Returns 1 of item a's 4 units.
        first.Details[0].ReturnQuantity = 1;
        await returns.SaveReturnSellBillAsync(first, 1);

        var second = await LoadForReturnAsync();
        // Item a allows 4 − 1 = 3. Item b is untouched at 2.
        Assert.Equal(new[] { 3d, 2d }, second.Details.Select(d => d.MaxReturnableQuantity));
        foreach (var d in second.Details)
            d.ReturnQuantity = d.MaxReturnableQuantity; // ReturnAllCommand
        await returns.SaveReturnSellBillAsync(second, 1);

        // The second return on this sale is numbered 2.
        Assert.Equal(2, second.ReturnBillNumber);
        // Both returns together take back every unit sold, so nothing is left to return.
        Assert.All((await LoadForReturnAsync()).Details, d => Assert.Equal(0, d.MaxReturnableQuantity));
        // Item a: 10 − 4 + 1 + 3 = 10. Item b: 10 − 2 + 2 = 10.
        Assert.All(await db.StockItems.AsNoTracking().ToListAsync(), s => Assert.Equal(10, s.CurrentQuantity));
    }

    [Fact]
    public async Task Purchase_with_a_supplier_added_in_the_search_window_reopens_with_that_supplier()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 0);
        using var db = t.Open();
        var setup = new SetupRepository(db);

        // SaveSupplierCommand: the duplicate check, then the new supplier from the window's form.
        Assert.Null(await setup.FindDuplicateSupplierAsync("مورد الخضار", "0550000001", ""));
        var supplier = await setup.CreateSupplierAsync(new Suppliers
        {
            GId = Guid.NewGuid(), SupplierName = "مورد الخضار", Phone = "0550000001", TaxNumber = "", Address = "الرياض",
            BranchId = 7, Year = DateTime.Now.Year, AddedBy = "1", ModifiedBy = "1", DeletedBy = ""
        });
        // The name alone, with phone and tax number blank, finds the new supplier.
        Assert.NotNull(await setup.FindDuplicateSupplierAsync("مورد الخضار", "", ""));

        // A credit bill (it needs its supplier), saved with no server number (Sync:Work off).
        var repo = new BuyBillRepository(db);
        var bill = new BuyBillDto
        {
            EmpId = 1, SupplierId = supplier.Id, PayMethodId = "Installments", TotalBeforTax = 40, Tax = 6, Total = 46, RemainAmount = 46,
            BuyBillDetailDtos = { new() { ItemId = item.Id, ItemName = "صنف", Quantity = 4, ItemDisplayPrice = 10, PriceNoTax = 10,
                                          IsBuyTaxApplied = true, Tax = 6, SubTotal = 46 } }
        };
        await repo.SaveNewBillAsync(bill, 0, null);

        // SearchSelectedBill: the bill by its number, then the audit CheckPurchaseBillOnOpenAsync reads.
        var reopened = await repo.GetByBillNumberAsync(bill.BillNumber);
        // Supplier name and phone are read back through SupplierId, not stored on the bill.
        Assert.Equal(("مورد الخضار", "0550000001", "Installments"), (reopened!.SupplierName, reopened.SupplierPhone, reopened.PayMethodId));
        Assert.Equal((4d, 10d), (Assert.Single(reopened.BuyBillDetailDtos).Quantity, reopened.BuyBillDetailDtos[0].ItemDisplayPrice));
        var audit = await BillInspector.GetPurchaseBillAsync(db, reopened.Id);
        // The audit reads the supplier as PartyName.
        Assert.Equal(("مورد الخضار", 46d), (audit!.PartyName, audit.Total));
    }

    [Fact]
    public async Task A_saved_return_reopened_shows_its_own_sale()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();
        var sales = new SellBillRepository(db);
        // A first sale of 1 unit takes number 1, so the sale being returned is number 2.
        await sales.SaveNewBillAsync(TestDb.Sale(item.Id, 1), 1);
        var sale = TestDb.Sale(item.Id, 3);
        await sales.SaveNewBillAsync(sale, 1);
        var returns = new ReturnSellBillRepository(db);
        var ret = new ReturnSellBillDto
        {
            SellBillId = sale.Id, BillNumber = sale.BillNumber, EmpId = 1, PayMethodId = "Cash", Total = 11.5,
            Details = { new ReturnSellBillDetailDto { ItemId = item.Id, ItemName = "صنف", Quantity = 3, ReturnQuantity = 1, ItemDisplayPrice = 11.5 } }
        };
        await returns.SaveReturnSellBillAsync(ret, 1);

        // OpenSavedReturnBillAsync: the return, then the sale by the number it shows.
        var saved = await returns.GetReturnBillByIdAsync(ret.Id);
        var original = await returns.GetSellBillForReturnAsync(saved!.BillNumber);
        // The return shows the sale's number, 2. The sale found by it totals 3 × 11.5 = 34.5, not
        // the first sale's 11.5.
        Assert.Equal((2L, 34.5), (saved.BillNumber, original!.Total));
    }
}
