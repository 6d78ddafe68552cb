using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Repositories;
using SyteLix.Data.Repositories.Local;
using SyteLix.Wpf.ViewModel;
using Xunit;
using static SyteLix.Tests.SalesReportVMTests;

namespace SyteLix.Tests;

/// <summary>
/// The accounting screen's voucher jobs through AccountingVM, on the repositories the locator binds.
/// </summary>
public class AccountingVMTests
{
    [Fact]
    public async Task Receipt_chosen_from_the_list_is_edited_under_its_number_and_deleted()
    {
        using var t = new TestDb();
        using var db = t.Open();
        var setup = new SetupRepository(db);
        var customer = new Customers { CustomerName = "عميل", Phone = "0500000001" };
        await setup.AddCustomerAsync(customer);
        await setup.SaveAsync();
        var acc = new AccountingRepository(db);
        await acc.AddVoucherAsync(new Voucher { Type = VoucherType.Receipt, VoucherNumber = 1, PartyId = customer.Id, Amount = 50, PaymentMethod = "1" });
        await acc.SaveAsync();
        var vm = new AccountingVM(acc, setup);
        await vm.LoadDataAsync();

        vm.ReceiptList.SelectedItem = Assert.Single(vm.ReceiptList.Items);
        Assert.True(vm.IsEditingReceipt);
        vm.NewReceipt.Amount = 30;
        vm.SaveReceiptCommand.Execute(null);
        // The save command is not awaited, so the test polls the reloaded totals. With no sale
        // against it the receipt counts as an advance, so editing 50 to 30 leaves 30.
        await UntilAsync(() => vm.CustomerDebts.TotalAdvance == 30);

        var edited = Assert.Single(vm.ReceiptList.Items);
        // The edit keeps voucher number 1 and does not take a new number.
        Assert.Equal((1L, "عميل", 30d), (edited.VoucherNumber, edited.PartyName, edited.Amount));
        Assert.False(vm.IsEditingReceipt);

        // What the delete button runs once the user confirms.
        await acc.DeleteVoucherAsync(edited.Id);
        await acc.SaveAsync();
        await vm.LoadDataAsync();
        Assert.True(vm.ReceiptList.IsEmpty);
        Assert.False(vm.CustomerDebts.HasDebtors);
        Assert.Equal(0, vm.CustomerDebts.TotalAdvance);
    }

    [Fact]
    public async Task Supplier_paid_from_the_balances_shows_the_rest_in_its_statement()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 0);
        using var db = t.Open();
        var setup = new SetupRepository(db);
        var supplier = await setup.CreateSupplierAsync(new Suppliers { SupplierName = "مورد", Phone = "0112" });
        // RemainAmount 100 leaves the whole bill unpaid, so the supplier is the one debtor in
        // SupplierDebts.
        await ((IBuyBillRepository)new BuyBillRepository(db)).SaveNewBillAsync(new BuyBillDto
        {
            SupplierId = supplier.Id, EmpId = 1, EmpName = "admin", Total = 100, RemainAmount = 100,
            BuyBillDetailDtos = new() { new BuyBillDetailDto { ItemId = item.Id, ItemName = "صنف", Quantity = 10, PriceNoTax = 10, SubTotal = 100 } }
        }, 0);
        var vm = new AccountingVM(new AccountingRepository(db), setup);
        await vm.LoadDataAsync();

        vm.PayToSupplierCommand.Execute(Assert.Single(vm.SupplierDebts.TopDebtors));
        // Paying from the balances fills in the debtor's whole outstanding amount, 100.
        Assert.Equal((supplier.Id, 100d), (vm.NewPayment.PartyId, vm.NewPayment.Amount));
        vm.NewPayment.Amount = 60;
        vm.SavePaymentCommand.Execute(null);
        // 100 owed minus the 60 paid leaves 40.
        await UntilAsync(() => vm.SupplierDebts.TotalOutstanding == 40);
        Assert.Equal((1L, 60d), (vm.PaymentList.Items[0].VoucherNumber, vm.PaymentList.Total));

        vm.SelectedStatementSupplier = vm.Suppliers[0];
        // The statement has two rows, the purchase (credit 100) and the payment (debit 60), so the
        // balance is 100 - 60 = 40.
        await UntilAsync(() => vm.SupplierStatement.Count == 2);
        Assert.Equal((60d, 100d, 40d), (vm.SupplierStatementDebit, vm.SupplierStatementCredit, vm.SupplierStatementBalance));
    }
}
