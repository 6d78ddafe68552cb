using SyteLix.Data.Entities;
using SyteLix.Data.Repositories;
using SyteLix.Data.Repositories.Local;
using Xunit;

namespace SyteLix.Tests;

/// <summary>
/// Vouchers and statements, and the setup screens' saves.
/// </summary>
public class AccountsAndSetupTests
{
    [Fact]
    public async Task Vouchers_are_numbered_per_type_and_a_receipt_lowers_the_customer_balance()
    {
        using var t = new TestDb();
        var item = t.AddItem("00001", 10);
        using var db = t.Open();
        var setup = new SetupRepository(db);
        var customer = new Customers { CustomerName = "عميل آجل", Phone = "0500000001" };
        await setup.AddCustomerAsync(customer);
        await setup.SaveAsync();
        var sale = TestDb.Sale(item.Id, 2, payType: 2);
        sale.CustomerId = customer.Id;
        await new SellBillRepository(db).SaveNewBillAsync(sale, 1);

        IAccountingRepository acc = new AccountingRepository(db);
        // Each voucher takes its number before it is saved, so the save inside the loop is what
        // gives the second receipt number 2.
        foreach (var (type, amount) in new[] { (VoucherType.Receipt, 5d), (VoucherType.Receipt, 3d), (VoucherType.Payment, 7d), (VoucherType.Expense, 2d) })
        {
            await acc.AddVoucherAsync(new Voucher
            {
                Type = type, VoucherNumber = await acc.GetNextVoucherNumberAsync(type), Amount = amount,
                PartyId = type == VoucherType.Receipt ? customer.Id : 0, Category = type == VoucherType.Expense ? ExpenseCategory.Rent : null
            });
            await acc.SaveAsync();
        }

        // Receipts come back with the highest number first.
        Assert.Equal(new long[] { 2, 1 }, (await acc.GetVouchersAsync(VoucherType.Receipt)).Select(v => v.VoucherNumber));
        // Numbering is per type: the two receipts don't advance it, so after one payment the next
        // payment number is 2.
        Assert.Equal(2, await acc.GetNextVoucherNumberAsync(VoucherType.Payment));
        Assert.Equal(2, Assert.Single(await acc.GetExpensesAsync()).Amount);

        var statement = await acc.GetCustomerStatementAsync(customer.Id, null, null);
        Assert.Equal(3, statement.Count);
        Assert.Equal(15, statement[^1].Balance, 2);
        var balance = Assert.Single(await acc.GetCustomerBalancesAsync());
        // The balance is a double, so it is rounded to 2 places before it is compared.
        Assert.Equal((customer.Id, 15d), (balance.PartyId, Math.Round(balance.Balance, 2)));
    }

    [Fact]
    public async Task Setup_saves_customer_category_supplier_and_branch_and_finds_a_duplicate_supplier()
    {
        using var t = new TestDb();
        using var db = t.Open();
        var setup = new SetupRepository(db);
        await setup.AddCustomerAsync(new Customers { CustomerName = "عميل", Phone = "0551" });
        // The categories are added out of DisplayOrder, so the check below shows they come back
        // sorted by it.
        await setup.AddCategoryAsync(new MainCategories { CategryName = "مشروبات", DisplayOrder = 2 });
        await setup.AddCategoryAsync(new MainCategories { CategryName = "حلويات", DisplayOrder = 1 });
        await setup.SaveAsync();
        // No SaveAsync follows, so CreateSupplierAsync saves the supplier itself, as the Id > 0
        // check shows.
        var supplier = await setup.CreateSupplierAsync(new Suppliers { SupplierName = "مورد", Phone = "0112", TaxNumber = "300000000000003" });

        Assert.Equal("عميل", Assert.Single(await setup.GetAllCustomersAsync()).CustomerName);
        Assert.Equal(new[] { "حلويات", "مشروبات" }, (await setup.GetAllCategoriesAsync()).Select(c => c.CategryName));
        Assert.True(supplier.Id > 0);
        // A matching tax number alone makes a duplicate, even with another name and an empty
        // phone.
        Assert.Equal(supplier.Id, (await setup.FindDuplicateSupplierAsync("غيره", "", "300000000000003"))?.Id);
        // The last argument leaves the supplier itself out, so resaving it unchanged is not a
        // duplicate.
        Assert.Null(await setup.FindDuplicateSupplierAsync("مورد", "0112", "", supplier.Id));
        Assert.Single(await setup.SearchSuppliersAsync("011"));

        var branch = await setup.GetBranchAsync();
        branch!.BranchName = "فرع الشمال";
        await setup.UpdateBranchAsync(branch);
        await setup.SaveAsync();
        // A new context reads from the file, so this shows the branch name was written and not
        // only tracked.
        using var again = t.Open();
        Assert.Equal("فرع الشمال", (await new SetupRepository(again).GetBranchAsync())!.BranchName);
    }
}
