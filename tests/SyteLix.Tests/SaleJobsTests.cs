using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Helpers;
using SyteLix.Data.Repositories;
using SyteLix.Wpf.ViewModel;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// The sale screen's jobs. NewSalesModuleVM can't be built off WPF, so each test makes the
/// repository calls the view model makes for the job, in its order, with the fields it sets.
/// </summary>
public class SaleJobsTests
{
    [Fact]
    public async Task Suspended_bills_are_listed_deleted_and_restored_into_a_numbered_sale()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();
        ISellBillRepository repo = new SellBillRepository(db);

        // SusbendCommand → SaveBill(false, true), with the branch's last number (0 here).
        foreach (var qty in new[] { 3d, 1d })
            await repo.SaveNewBillAsync(TestDb.Sale(item.Id, qty, suspended: true));
        Assert.Empty(await repo.GetSellbillNumbersAsync());

        // LoadSuspendedBillsCommand, then DeleteSuspendedBillCommand on the newest.
        var suspended = await repo.GetSuspendedBillsAsync();
        Assert.Equal(2, suspended.Count);
        Assert.True(await repo.DeleteSuspendedBillAsync(suspended[0].Id, 1));

        // RestoreSuspendedBill, then paying it saves the same row as a sale.
        var kept = Assert.Single(await repo.GetSuspendedBillsAsync());
        var bill = await repo.GetByBillIdAsync(kept.Id);
        bill!.IsSusbend = false;
        Assert.Equal(kept.Id, await repo.SaveNewBillAsync(bill));

        Assert.Empty(await repo.GetSuspendedBillsAsync());
        Assert.Equal(1, Assert.Single(await repo.GetSellbillNumbersAsync()).BillNumber);
        Assert.Equal(7, (await db.StockItems.AsNoTracking().SingleAsync()).CurrentQuantity);
        Assert.Equal(StockMoveType.Sale, (await db.StockMovements.AsNoTracking().SingleAsync()).MoveType);

        // A bill held now takes the branch's last number, 1; paid, it is numbered 2.
        var next = TestDb.Sale(item.Id, 1, suspended: true);
        next.LastBillNumber = 1;
        bill = await repo.GetByBillIdAsync(await repo.SaveNewBillAsync(next));
        bill!.IsSusbend = false;
        await repo.SaveNewBillAsync(bill);
        Assert.Equal(new long[] { 2, 1 }, (await repo.GetSellbillNumbersAsync()).Select(b => b.BillNumber));
    }

    [Fact]
    public async Task Searched_bill_reopens_with_its_lines_and_an_edit_rebooks_its_stock()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();
        ISellBillRepository repo = new SellBillRepository(db);
        var other = TestDb.Sale(item.Id, 1);
        await repo.SaveNewBillAsync(other);
        var sale = TestDb.Sale(item.Id, 2);
        sale.CustomerName = "سالم";
        sale.CustomerPhone = "0501234567";
        await repo.SaveNewBillAsync(sale);

        // SearchBillsCommand, then SelectSearchedBillCommand → SearchSelectedBill(number).
        var found = Assert.Single(await repo.SearchBillsAsync("12345"));
        var bill = await repo.GetByBillNumberAsync(found.BillNumber);
        Assert.Equal((sale.Id, 2L, "سالم", 23d), (bill.Id, bill.BillNumber, bill.CustomerName, bill.Total));
        var line = Assert.Single(bill.SellBillDetailDtos);
        Assert.Equal(("00001", 2d), (line.Barcode, line.Quantity));

        // Saving the reopened bill edits it in place.
        line.Quantity = 1;
        bill.Total = 11.5;
        await repo.SaveNewBillAsync(bill);
        Assert.Equal(8, (await db.StockItems.AsNoTracking().SingleAsync()).CurrentQuantity);
        Assert.Equal(1, Assert.Single((await repo.GetByBillNumberAsync(2)).SellBillDetailDtos).Quantity);
        Assert.Equal(1, await db.StockMovements.CountAsync(m => m.MoveType == StockMoveType.SaleEditReverse));
    }

    [Fact]
    public async Task Delivery_collects_the_remainder_of_a_part_paid_bill()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();
        ISellBillRepository repo = new SellBillRepository(db);

        // TryApplyInstallmentToBill: 10 paid in cash of 23, 13 left.
        var sale = TestDb.Sale(item.Id, 2);
        sale.CashPaid_AmountStr = "10";
        sale.PayedAmount = 10;
        sale.RemainAmount = 13;
        sale.IsPartialPayment = true;
        await repo.SaveNewBillAsync(sale);

        // The bill reopened, DeliverBillCommand offers its remainder, ConfirmDeliveryCommand.
        var bill = await repo.GetByBillNumberAsync(sale.BillNumber);
        Assert.Equal((10d, 13d), (bill.PayedAmount, bill.RemainAmount));
        bill.DeliveryReceivedAmountStr = bill.RemainAmount.ToString();
        Assert.True(await repo.DeliverBillAsync(bill.Id, bill.DeliveryReceivedAmount, bill.DeliveryRemainAmount));

        var saved = await db.SellBills.AsNoTracking().SingleAsync();
        Assert.Equal((23d, 0d, 0d, "تم التسليم"), (saved.PayedAmount, saved.RemainAmount, saved.Deliveryremainamount, saved.BillStateName));
        Assert.NotNull(saved.DeliveryDate);
    }

    [Fact]
    public async Task Bill_discount_comes_off_the_tax_inclusive_total_and_is_kept_on_the_bill()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();
        ISellBillRepository repo = new SellBillRepository(db);

        // DiscountValueInput = "3" → FixBill on a gross of 23.00.
        var sale = TestDb.Sale(item.Id, 2);
        var calc = NewSalesModuleVM.CalculateInclusiveDiscount(20m, 23m, 20m, 0.15m);
        sale.Discount = (double)calc.AppliedDiscount;
        sale.Tax = (double)calc.VatAmount;
        sale.Total = (double)calc.TotalAfterVat;
        await repo.SaveNewBillAsync(sale);

        var saved = await db.SellBills.AsNoTracking().SingleAsync();
        Assert.Equal((20d, 3d, 20d, 20d), (saved.Total, saved.Discount, saved.PayedAmount, saved.TotalBeforTax));
        Assert.Equal(2.609, saved.Tax, 3);
        // A reopened bill shows the discount again: GrossTotal = Total + Discount.
        var bill = await repo.GetByBillNumberAsync(1);
        Assert.Equal(23, bill.Total + bill.Discount, 2);
    }

    [Fact]
    public async Task A_cash_bill_paid_through_the_pay_window_is_stored_with_no_card_amount()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();
        ISellBillRepository repo = new SellBillRepository(db);

        // OpenPayWindow → InitMixedPayment on the screen's view model (made without its
        // constructor, which needs WPF), then the cash save.
        var sale = TestDb.Sale(item.Id, 2);
        var vm = (NewSalesModuleVM)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(NewSalesModuleVM));
        vm.Bill = sale;
        vm.InitMixedPayment();
        await repo.SaveNewBillAsync(sale);

        var saved = await db.SellBills.AsNoTracking().SingleAsync();
        Assert.Equal((23d, 0d), (saved.CashPayed, saved.Madapayed));
    }

    [Fact]
    public async Task A_part_paid_mixed_bill_stores_the_paid_cash_beside_its_card_part()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();
        ISellBillRepository repo = new SellBillRepository(db);

        // TryApplyInstallmentToBill, mixed: 30 paid of 46, 10 of it on card.
        var sale = TestDb.Sale(item.Id, 4, payType: 4);
        sale.PayedMada_AmountStr = "10";
        sale.PayedAmount = 30;
        sale.RemainAmount = 16;
        sale.IsPartialPayment = true;
        await repo.SaveNewBillAsync(sale);

        var saved = await db.SellBills.AsNoTracking().SingleAsync();
        Assert.Equal((20d, 10d, 30d, 16d), (saved.CashPayed, saved.Madapayed, saved.PayedAmount, saved.RemainAmount));
    }

    [Fact]
    public async Task A_mixed_bill_whose_total_drops_below_its_cash_keeps_no_negative_card_part()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();

        // 30 cash and 16 card on 46, then a line removed: the total falls to 23.
        var sale = TestDb.Sale(item.Id, 4, payType: 4);
        sale.Payed_AmountStr = "30";
        sale.Total = 23;
        ISellBillRepository repo = new SellBillRepository(db);
        await repo.SaveNewBillAsync(sale);

        Assert.Equal((0d, 7d), (sale.PayedMadaAmount, sale.MixedChangeDue));
        Assert.Equal(0d, (await db.SellBills.AsNoTracking().SingleAsync()).Madapayed);
    }

    [Fact]
    public void An_offer_price_holds_only_at_the_offer_quantity()
    {
        // A scanned item (FillDetailFromItem) with 3 for 10.00, then FixBill's HandleItemChange
        // as the quantity is typed.
        var vm = (NewSalesModuleVM)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(NewSalesModuleVM));
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        var line = new SyteLix.Data.Dto.SellBillDetailDto { Quantity = 1 };
        typeof(NewSalesModuleVM).GetMethod("FillDetailFromItem", flags)!.Invoke(vm, new object[] { line, new SyteLix.Data.Dto.ItemDto
        {
            ItemId = 1, DisplaySellPrice = 4, IsSellTaxApplied = true, IsSellTaxIncluded = true,
            Hasoffer = true, OfferQuantity = 3, OfferDisplaySellPrice = 10
        }, "00001" });
        var change = typeof(NewSalesModuleVM).GetMethod("HandleItemChange", flags)!;

        line.Quantity = 3;
        change.Invoke(vm, new object[] { line, true });
        Assert.Equal((3.333, 10d), (line.ItemDisplayPrice, line.SubTotal));
        line.Quantity = 4;
        change.Invoke(vm, new object[] { line, true });
        Assert.Equal((4d, 16d), (line.ItemDisplayPrice, line.SubTotal));
    }
}
