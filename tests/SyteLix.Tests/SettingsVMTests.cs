using GalaSoft.MvvmLight.Messaging;
using SyteLix.Data.Repositories;
using SyteLix.Data.Repositories.Local;
using SyteLix.Wpf.ViewModel;
using Xunit;
using static SyteLix.Tests.SalesReportVMTests;

namespace SyteLix.Tests;

/// <summary>
/// The settings screen's view model, built as SalesVMLocator builds it (each repository on its own
/// context), running its save commands. After a save of an employee or a supplier the view model
/// reselects the saved row, which raises CanExecuteChanged, a WPF call that fails here; the tests
/// check what was saved before it.
/// </summary>
public class SettingsVMTests
{
    /// <summary>
    /// Each repository gets its own context, so anything one save writes is seen by the others only
    /// through the database.
    /// </summary>
    private static SettingsVM NewVm(TestDb t) =>
        new(new SetupRepository(t.Open()), new PermissionRepository(t.Open()), new SellBillRepository(t.Open()));

    [Fact]
    public async Task Branch_save_checks_the_discount_keeps_the_logo_and_the_name_locks_once_a_bill_exists()
    {
        using var t = new TestDb();
        var vm = NewVm(t);
        await vm.LoadDataAsync();
        Assert.True(vm.CanEditBranchName);
        Assert.Equal(vm.PaymentMethods[0].Id, vm.Branch.DefaultPayedMethod);

        var item = t.AddItem("00001", 10);
        using (var db = t.Open())
            await new SellBillRepository(db).SaveNewBillAsync(TestDb.Sale(item.Id, 1), 1);
        // A freshly loaded view model is needed here: CanEditBranchName is checked after
        // LoadDataAsync, and it turns false once a bill exists.
        vm = NewVm(t);
        await vm.LoadDataAsync();
        Assert.False(vm.CanEditBranchName);

        var messages = new List<string>();
        var updated = false;
        var me = new object();
        Messenger.Default.Register<string>(me, "ShowMessageWarning", m => messages.Add(m));
        Messenger.Default.Register<string>(me, "ShowMessageSuccess", m => messages.Add(m));
        Messenger.Default.Register<bool>(me, "BranchUpdated", b => updated = b);
        var logo = Path.GetTempFileName();
        try
        {
            // Two saves that must be refused: 101 is above the 0 to 100 range, and 0 is refused
            // while IsActivDiscount is on. Neither posts the success message or BranchUpdated, so
            // the list holds just the two warnings, in order.
            vm.Branch.DiscountAvg = 101;
            vm.SaveBranchCommand.Execute(null);
            vm.Branch.DiscountAvg = 0;
            vm.Branch.IsActivDiscount = true;
            vm.SaveBranchCommand.Execute(null);
            Assert.Equal(new[] { "نسبة الخصم لازم تكون بين 0 و 100", "أدخل نسبة الخصم أو ألغِ تفعيل الخصم التلقائي" }, messages);
            Assert.False(updated);

            File.WriteAllBytes(logo, new byte[] { 1, 2, 3 });
            vm.Branch.DiscountAvg = 5;
            // The path is padded with spaces, yet the saved ImgUrl equals the bare path and
            // LogoImage holds the file's three bytes. So the path is trimmed before the file is
            // read.
            vm.Branch.ImgUrl = " " + logo + " ";
            vm.SaveBranchCommand.Execute(null);
            // The command returns before its save finishes; the third message marks the end of it.
            await UntilAsync(() => messages.Count == 3);
            Assert.Equal("تم حفظ بيانات المنشأة", messages[2]);
            Assert.True(updated);
            var saved = await new SetupRepository(t.Open()).GetBranchAsync();
            Assert.Equal((5d, true, logo), (saved!.DiscountAvg, saved.IsActivDiscount, saved.ImgUrl));
            Assert.Equal(new byte[] { 1, 2, 3 }, saved.LogoImage);
        }
        finally
        {
            // Messenger.Default is shared by the whole process. Without this, later tests would
            // keep adding to these lists.
            Messenger.Default.Unregister(me);
            File.Delete(logo);
        }
    }

    [Fact]
    public async Task New_employee_starts_with_no_permissions_and_is_saved_with_the_chosen_ones()
    {
        using var t = new TestDb();
        var vm = NewVm(t);
        await vm.LoadDataAsync();
        vm.NewEmployeeCommand.Execute(null);
        // The 17 permission rows load asynchronously after NewEmployeeCommand. Waiting on the
        // count keeps the IsAllowed check from running on an empty list.
        await UntilAsync(() => vm.EmployeePermissions.Count == 17);
        Assert.DoesNotContain(vm.EmployeePermissions, p => p.IsAllowed);

        vm.SelectAllPermissionsCommand.Execute(null);
        Assert.All(vm.EmployeePermissions, p => Assert.True(p.IsAllowed));
        vm.ClearAllPermissionsCommand.Execute(null);
        vm.EmployeePermissions.Single(p => p.PermissionKey == "Sales").IsAllowed = true;
        vm.SelectedEmployee.EmpName = "سارة";
        vm.SelectedEmployee.UserName = "sara";
        vm.SelectedEmployee.Password = "1234";
        vm.SaveEmployeeCommand.Execute(null);
        // The list reloading to one employee is the sign that the save reached the database.
        await UntilAsync(() => vm.Employee.Count == 1);

        using var db = t.Open();
        var emp = Assert.Single(await new SetupRepository(db).GetAllEmployeesAsync());
        Assert.Equal(new[] { "Sales" }, await new PermissionRepository(db).GetAllowedPermissionKeysAsync(emp.Id));
        var login = new EmployeeRepository(db);
        // The login matches with spaces around the user name, and the wrong password returns
        // nothing.
        Assert.Equal("سارة", Assert.Single(await login.CheckEmployee(" sara ", "1234")).EmpName);
        Assert.Empty(await login.CheckEmployee("sara", "4321"));
    }

    [Fact]
    public async Task Supplier_is_added_then_the_reselected_row_is_updated_not_added_again()
    {
        using var t = new TestDb();
        var vm = NewVm(t);
        await vm.LoadDataAsync();
        vm.NewSupplierCommand.Execute(null);
        vm.SelectedSupplier.SupplierName = "مورد";
        vm.SelectedSupplier.TaxNumber = "300000000000003";
        vm.SaveSupplierCommand.Execute(null);
        await UntilAsync(() => vm.Supplier.Count == 1);
        Assert.True(vm.SelectedSupplier.Id > 0);

        // The save replaces the Supplier collection. Waiting for a different reference means the
        // second save's reload is done. The single row read below shows that the save updated the
        // reselected supplier in place.
        var first = vm.Supplier;
        vm.SelectedSupplier.SupplierName = "مورد الشمال";
        vm.SaveSupplierCommand.Execute(null);
        await UntilAsync(() => vm.Supplier != first);

        var saved = Assert.Single(await new SetupRepository(t.Open()).GetSuppliers());
        Assert.Equal(("مورد الشمال", "300000000000003"), (saved.SupplierName, saved.TaxNumber));
    }
}
