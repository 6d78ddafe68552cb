/*
 * Drives an accounting screen with five views chosen by SelectedMenu: customer receipts, supplier
 * payments, expenses, and customer and supplier statements. LoadDataAsync must run first. It fills
 * the customer and supplier lists used to name parties, loads the branch stamped on saved
 * vouchers, resets the three entry forms and loads the voucher lists. Receipts and payments share
 * one cycle: the form is created fresh or cloned from a list selection, then validated and saved
 * through the accounting repository, after which the form resets and the list and party balances
 * reload. Statements reload whenever the chosen party changes, and messages reach the view through
 * MvvmLight's messenger.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Enums;
using SyteLix.Data.Repositories;
using SyteLix.Data.Repositories.Local;
using SyteLix.Wpf.Helpers;

namespace SyteLix.Wpf.ViewModel;

/// <summary>
/// Exposes every form, list and total as a bindable property, and raises change notifications by
/// hand for derived properties such as IsEditingReceipt and the Is...View flags.
/// </summary>
public class AccountingVM : ViewModelBase
{
    private readonly IAccountingRepository _accountingRepository;
    private readonly ISetupRepository _setupRepository;
    /// <summary>
    /// Read in LoadDataAsync and null until then; while it is null, ApplyBranch leaves vouchers
    /// unstamped.
    /// </summary>
    private Branches _branch;

    // قائمة طرق الدفع المتاحة في سندات القبض والصرف
    public List<VoucherPayOption> VoucherPaymentMethods { get; } = BuildVoucherPaymentMethods();

    /// <summary>
    /// Default payment method id, the text "1", in the same integer-as-text form as
    /// VoucherPayOption.Id. New forms use it, and so does any form whose method is blank at save.
    /// </summary>
    private static readonly string DefaultVoucherPayMethod = 1.ToString();

    /// <summary>
    /// Builds the picker list from the PayMethods enum, keeping only Cash and Transfer sorted by
    /// integer value. Each Id is that integer as text, so it compares directly with the string
    /// PaymentMethod on a voucher.
    /// </summary>
    private static List<VoucherPayOption> BuildVoucherPaymentMethods() =>
        Enum.GetValues(typeof(PayMethods)).Cast<PayMethods>()
            .Where(m => m == PayMethods.Cash || m == PayMethods.Transfer)
            .OrderBy(m => (int)m)
            .Select(m => new VoucherPayOption { Id = ((int)m).ToString(), Name = PayMethodName(m) })
            .ToList();

    /// <summary>
    /// Uses the name from the enum member's DisplayAttribute when there is one, otherwise the
    /// member name itself. The pattern test also falls back when GetName returns null, and the
    /// result is trimmed.
    /// </summary>
    private static string PayMethodName(PayMethods m)
    {
        string txt = m.ToString();
        if (typeof(PayMethods).GetMember(m.ToString())
                .FirstOrDefault()?.GetCustomAttributes(typeof(DisplayAttribute), false)
                .OfType<DisplayAttribute>().FirstOrDefault()?.GetName() is string dn)
        {
            txt = dn;
        }
        return txt.Trim();
    }

    /// <summary>نسخ بيانات الفرع إلى السند قبل الحفظ.</summary>
    private void ApplyBranch(Voucher v)
    {
        // Does nothing before LoadDataAsync has read a branch, so a voucher saved then keeps
        // whatever branch fields it already had.
        if (v == null || _branch == null) return;
        v.BranchId = _branch.Id;
        v.BranchName = _branch.BranchName;
    }

    public AccountingVM(IAccountingRepository accountingRepository,ISetupRepository setupRepository)
    {
        // Both repositories are required; a null one throws here instead of at the first command
        // that uses it.
        _accountingRepository = accountingRepository ?? throw new ArgumentNullException(nameof(accountingRepository));
        _setupRepository = setupRepository ?? throw new ArgumentNullException(nameof(setupRepository));

        
        // Each list is given its selection handler, which clones the chosen voucher into the
        // matching form. The lists exist before LoadDataAsync so the refreshes can fill them.
        ReceiptList = new VoucherListState(OnReceiptSelected);
        PaymentList = new VoucherListState(OnPaymentSelected);
    }

    /// <summary>
    /// Zero when no user is signed in. New vouchers record this id and the name below, which falls
    /// back from full name to user name to an empty string.
    /// </summary>
    public long CurrentUserId => SessionService.CurrentUser?.Id ?? 0;
    public string CurrentUserName => SessionService.CurrentUser?.FullName ?? SessionService.CurrentUser?.UserName ?? "";

    // تحميل البيانات
    public async Task LoadDataAsync()
    {
        // One try block covers every step, so a failure stops the rest. For example, if suppliers
        // fail to load, the branch is not read and the forms and lists are not reset.
        try
        {
            // Customers and suppliers load before the refreshes below because FillPartyNames names
            // vouchers from them; a null result becomes an empty list.
            var customers = await _setupRepository.GetAllCustomersAsync();
            Customers = customers ?? new List<Customers>();

            
            var suppliers = await _setupRepository.GetSuppliers();
            Suppliers = suppliers ?? new List<Suppliers>();

            ExpenseCategories = ExpenseCategoryItem.All;
            // Must be loaded before any save so that ApplyBranch has a branch to stamp.
            _branch = await _setupRepository.GetBranchAsync();

            // سند جديد دائماً عند الفتح
            NewReceiptCommand.Execute(null);
            NewPaymentCommand.Execute(null);
            NewExpenseCommand.Execute(null);

            await RefreshReceiptsAsync();
            await RefreshPaymentsAsync();

            // Expenses load here only when the expenses view is already selected; otherwise
            // SelectExpensesCommand loads them on entry.
            if (IsExpensesView)
                await LoadExpensesAsync();
        }
        catch (Exception ex)
        {
            ShowMessage(GetErrorMessage(ex));
        }
    }

    // Menu
    public GalaSoft.MvvmLight.CommandWpf.RelayCommand SelectReceiptCommand => _selectReceiptCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(() =>
    {
        // Setting SelectedMenu raises all five Is...View flags, and the view uses them to show one
        // panel.
        SelectedMenu = AccountingMenu.ReceiptVoucher;
    });

    public GalaSoft.MvvmLight.CommandWpf.RelayCommand SelectPaymentCommand => _selectPaymentCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(() =>
    {
        SelectedMenu = AccountingMenu.PaymentVoucher;
    });

    public GalaSoft.MvvmLight.CommandWpf.RelayCommand SelectCustomerStatementCommand => _selectCustomerStatementCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(() =>
    {
        SelectedMenu = AccountingMenu.CustomerStatement;
    });

    public GalaSoft.MvvmLight.CommandWpf.RelayCommand SelectSupplierStatementCommand => _selectSupplierStatementCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(() =>
    {
        SelectedMenu = AccountingMenu.SupplierStatement;
    });

    public GalaSoft.MvvmLight.CommandWpf.RelayCommand SelectExpensesCommand => _selectExpensesCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(async () =>
    {
        SelectedMenu = AccountingMenu.Expenses;
        // Unlike the other menu commands, this one refetches the expense list and total every time
        // the view is chosen.
        await LoadExpensesAsync();
    });

    // سند القبض الجديد
    public GalaSoft.MvvmLight.CommandWpf.RelayCommand NewReceiptCommand => _newReceiptCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(() =>
    {
        // Replaces the form object instead of clearing its fields, so the setter raises
        // IsEditingReceipt and ReceiptFormTitle. Id stays 0, which marks the voucher as unsaved.
        NewReceipt = new Voucher
        {
            Type = VoucherType.Receipt,
            VoucherDate = DateTime.Now,
            EmpId = CurrentUserId, EmpName = CurrentUserName,
            PaymentMethod = DefaultVoucherPayMethod
        };
        // Clears the list selection so that no row appears to be under edit while the form holds a
        // new voucher.
        ReceiptList?.ClearSelection();
    });

    public VoucherListState ReceiptList { get; }

    /// <summary>
    /// Receives the voucher chosen in ReceiptList. The form gets a copy, so typing in it leaves the
    /// listed object unchanged until a save and refresh.
    /// </summary>
    private void OnReceiptSelected(Voucher v)
    {
        NewReceipt = CloneVoucher(v);
    }

    /// <summary>
    /// A saved voucher has a positive Id, and the property pattern is also false when NewReceipt is
    /// null. For example, a clone of voucher Id 12 gives true, and a fresh form with Id 0 gives
    /// false.
    /// </summary>
    public bool IsEditingReceipt => NewReceipt is { Id: > 0 };

    public string ReceiptFormTitle => IsEditingReceipt
        ? $"تعديل سند القبض رقم {NewReceipt.VoucherNumber}"
        : "سند قبض جديد";

    /// <summary>
    /// Shared by receipt save and receipt delete, so neither can start while the other, or a second
    /// click, is still awaiting the repository.
    /// </summary>
    private bool _isSavingReceipt = false;

    public GalaSoft.MvvmLight.CommandWpf.RelayCommand SaveReceiptCommand => _saveReceiptCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(async () =>
    {
        // Validation returns before the flag is set, so a rejected form never leaves the command
        // blocked.
        if (_isSavingReceipt || NewReceipt is null) return;

        if (NewReceipt.PartyId <= 0) { ShowMessageWarning("يجب اختيار العميل"); return; }

        if (NewReceipt.Amount <= 0) { ShowMessageWarning("يجب إدخال مبلغ أكبر من صفر"); return; }

        // A blank method falls back to the default id instead of being saved empty.
        if (string.IsNullOrWhiteSpace(NewReceipt.PaymentMethod))
            NewReceipt.PaymentMethod = DefaultVoucherPayMethod;

        // اسم العميل للعرض
        NewReceipt.PartyName = Customers?.FirstOrDefault(c => c.Id == NewReceipt.PartyId)?.CustomerName;

        // تصنيف السند بالفرع
        ApplyBranch(NewReceipt);

        // Set before the first await, so a click arriving during the awaits below returns at the
        // guard.
        _isSavingReceipt = true;
        try
        {
            // An edit keeps its existing number. Only a new voucher asks the repository for the
            // next receipt number, just before it is added.
            bool isEdit = NewReceipt.Id > 0;

            if (isEdit)
            {
                await _accountingRepository.UpdateVoucherAsync(NewReceipt);
            }
            else
            {
                NewReceipt.VoucherNumber = await _accountingRepository.GetNextVoucherNumberAsync(VoucherType.Receipt);
                await _accountingRepository.AddVoucherAsync(NewReceipt);
            }

            // Neither the update nor the add is persisted until SaveAsync. The success message and
            // the reset only run if it completes.
            await _accountingRepository.SaveAsync();

            ShowMessageSuccess(isEdit
                ? $"تم تعديل سند القبض رقم {NewReceipt.VoucherNumber}"
                : $"تم حفظ سند القبض رقم {NewReceipt.VoucherNumber} بنجاح");

            // Resets to a blank receipt and clears the list selection, then reloads the list and
            // customer balances so the saved voucher and its effect appear.
            NewReceiptCommand.Execute(null);
            await RefreshReceiptsAsync();
        }
        catch (Exception ex)
        {
            // Shows the innermost exception's message and keeps the form as entered, so the user
            // can correct it and save again.
            ShowMessageWarning(GetErrorMessage(ex));
        }
        finally
        {
            _isSavingReceipt = false;
        }
    });

    /// <summary>
    /// Enabled only while the form holds a saved receipt, that is, Id &gt; 0. It uses the receipt
    /// save flag, so it is ignored while a save is running, and the reverse holds too.
    /// </summary>
    public GalaSoft.MvvmLight.CommandWpf.RelayCommand DeleteReceiptCommand => _deleteReceiptCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(async () =>
    {
        if (_isSavingReceipt) return;
        _isSavingReceipt = true;
        try
        {
            // A false result covers an unsaved form, a declined prompt and a failed delete; in
            // each case the form and list stay as they are. The finally block still clears the
            // flag on this early return.
            if (!await ConfirmAndDeleteAsync(NewReceipt, "سند القبض")) return;
            NewReceiptCommand.Execute(null);
            await RefreshReceiptsAsync();
        }
        finally
        {
            _isSavingReceipt = false;
        }
    }, () => IsEditingReceipt);

    // تحصيل دين من عميل مدين — يفتح سند قبض جديد مُعبّأ
    public GalaSoft.MvvmLight.CommandWpf.RelayCommand<PartyBalanceDto> CollectFromDebtorCommand => _collectFromDebtorCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand<PartyBalanceDto>(d =>
    {
        // Ignores a null row. Running NewReceiptCommand first clears the receipt list selection
        // before the prefilled form replaces the blank one.
        if (d == null) return;
        NewReceiptCommand.Execute(null);
        // Amount is the positive balance rounded to 2 places, and a zero or negative balance gives
        // 0, which the save check rejects until an amount is typed. For example, balance 125.456
        // becomes 125.46, and balance -40 becomes 0.
        NewReceipt = new Voucher
        {
            Type = VoucherType.Receipt,
            VoucherDate = DateTime.Now,
            EmpId = CurrentUserId, EmpName = CurrentUserName,
            PaymentMethod = DefaultVoucherPayMethod,
            PartyId = d.PartyId,
            PartyName = d.PartyName,
            // الرصيد للعميل موجب عند الدين
            Amount = Math.Round(Math.Max(d.Balance, 0), 2),
            Notes = "سداد مديونية",
        };
    });

    // تعبئة اسم الطرف (عميلاً/مورداً) للسندات التي ليس لها اسم
    private static void FillPartyNames(List<Voucher> list, IEnumerable<(long Id, string Name)> parties)
    {
        // A null party list, such as when Customers has not loaded yet, leaves every name
        // untouched.
        if (parties is null) return;
        // GroupBy keeps the first name for a repeated Id, because ToDictionary alone throws on
        // duplicate keys. For example, parties (5,"A") and (5,"B") map 5 to "A".
        var map = parties.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First().Name);
        foreach (var v in list)
        {
            // Only blank names are filled, so a name already stored on the voucher wins over the
            // current party list. A PartyId missing from the map stays blank.
            if (string.IsNullOrWhiteSpace(v.PartyName) && map.TryGetValue(v.PartyId, out var name))
                v.PartyName = name;
        }
    }

    // تحديث البيانات
    private async Task RefreshReceiptsAsync()
    {
        try
        {
            // A null result becomes an empty list, so FillPartyNames and SetSource always get a
            // list.
            var list = await _accountingRepository.GetVouchersAsync(VoucherType.Receipt) ?? new List<Voucher>();

            // اسم العميل للعرض
            FillPartyNames(list, Customers?.Select(c => (c.Id, c.CustomerName)));

            ReceiptList.SetSource(list);
            // Customer balances reload together with receipts because saving or deleting a receipt
            // changes them. If this call fails, the receipt list has already been updated.
            CustomerDebts.Load(await _accountingRepository.GetCustomerBalancesAsync());
        }
        catch (Exception ex)
        {
            ShowMessage(GetErrorMessage(ex));
        }
    }
    /// <summary>
    /// The payment side mirrors the receipt side member for member, with suppliers in place of
    /// customers and SupplierDebts in place of CustomerDebts.
    /// </summary>
    public VoucherListState PaymentList { get; }

    public bool IsEditingPayment => NewPayment is { Id: > 0 };

    public string PaymentFormTitle => IsEditingPayment
        ? $"تعديل سند الصرف رقم {NewPayment.VoucherNumber}"
        : "سند صرف جديد";

    /// <summary>
    /// Same reset as NewReceiptCommand but typed Payment. Each form is its own object, so switching
    /// views keeps unsaved input in the other forms.
    /// </summary>
    public GalaSoft.MvvmLight.CommandWpf.RelayCommand NewPaymentCommand => _newPaymentCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(() =>
    {
        NewPayment = new Voucher
        {
            Type = VoucherType.Payment,
            VoucherDate = DateTime.Now,
            EmpId = CurrentUserId, EmpName = CurrentUserName,
            PaymentMethod = DefaultVoucherPayMethod
        };
        PaymentList?.ClearSelection();
    });

    /// <summary>
    /// Clones the chosen payment into the form, as OnReceiptSelected does for receipts.
    /// </summary>
    private void OnPaymentSelected(Voucher v)
    {
        NewPayment = CloneVoucher(v);
    }

    /// <summary>
    /// Shared by payment save and delete, and separate from the receipt flag, so a receipt save
    /// does not block a payment save.
    /// </summary>
    private bool _isSavingPayment = false;

    public GalaSoft.MvvmLight.CommandWpf.RelayCommand SavePaymentCommand => _savePaymentCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(async () =>
    {
        if (_isSavingPayment || NewPayment is null) return;

        // Checks the supplier first, then the amount. The first failure shows its warning and
        // stops, before the flag is set.
        if (NewPayment.PartyId <= 0) { ShowMessageWarning("يجب اختيار المورد"); return; }

        if (NewPayment.Amount <= 0) { ShowMessageWarning("يجب إدخال مبلغ أكبر من صفر"); return; }

        if (string.IsNullOrWhiteSpace(NewPayment.PaymentMethod))
            NewPayment.PaymentMethod = DefaultVoucherPayMethod;

        // اسم المورد للعرض
        NewPayment.PartyName = Suppliers?.FirstOrDefault(x => x.Id == NewPayment.PartyId)?.SupplierName;

        // تصنيف السند بالفرع
        ApplyBranch(NewPayment);

        _isSavingPayment = true;
        try
        {
            bool isEdit = NewPayment.Id > 0;

            if (isEdit)
            {
                await _accountingRepository.UpdateVoucherAsync(NewPayment);
            }
            else
            {
                // A new payment takes the next number for VoucherType.Payment right before it is
                // added; an edit keeps its number.
                NewPayment.VoucherNumber = await _accountingRepository.GetNextVoucherNumberAsync(VoucherType.Payment);
                await _accountingRepository.AddVoucherAsync(NewPayment);
            }
            await _accountingRepository.SaveAsync();

            ShowMessageSuccess(isEdit
                ? $"تم تعديل سند الصرف رقم {NewPayment.VoucherNumber}"
                : $"تم حفظ سند الصرف رقم {NewPayment.VoucherNumber} بنجاح");

            NewPaymentCommand.Execute(null);
            await RefreshPaymentsAsync();
        }
        catch (Exception ex)
        {
            ShowMessageWarning(GetErrorMessage(ex));
        }
        finally
        {
            _isSavingPayment = false;
        }
    });

    /// <summary>
    /// Enabled only while the form holds a saved payment. Confirmation, deletion and error display
    /// all happen in ConfirmAndDeleteAsync.
    /// </summary>
    public GalaSoft.MvvmLight.CommandWpf.RelayCommand DeletePaymentCommand => _deletePaymentCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(async () =>
    {
        if (_isSavingPayment) return;
        _isSavingPayment = true;
        try
        {
            if (!await ConfirmAndDeleteAsync(NewPayment, "سند الصرف")) return;
            NewPaymentCommand.Execute(null);
            await RefreshPaymentsAsync();
        }
        finally
        {
            _isSavingPayment = false;
        }
    }, () => IsEditingPayment);

    // سداد مستحقات لمورد دائن — يفتح سند صرف جديد مُعبّأ
    public GalaSoft.MvvmLight.CommandWpf.RelayCommand<PartyBalanceDto> PayToSupplierCommand => _payToSupplierCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand<PartyBalanceDto>(d =>
    {
        // Same prefill as CollectFromDebtorCommand: the supplier's positive balance, rounded to 2
        // places, becomes the amount, and a balance at or below zero gives 0.
        if (d == null) return;
        NewPaymentCommand.Execute(null);
        NewPayment = new Voucher
        {
            Type = VoucherType.Payment,
            VoucherDate = DateTime.Now,
            EmpId = CurrentUserId, EmpName = CurrentUserName,
            PaymentMethod = DefaultVoucherPayMethod,
            PartyId = d.PartyId,
            PartyName = d.PartyName,
            Amount = Math.Round(Math.Max(d.Balance, 0), 2),
            Notes = "سداد مستحقات",
        };
    });

    private async Task RefreshPaymentsAsync()
    {
        try
        {
            var list = await _accountingRepository.GetVouchersAsync(VoucherType.Payment) ?? new List<Voucher>();

            // اسم المورد للعرض
            FillPartyNames(list, Suppliers?.Select(x => (x.Id, x.SupplierName)));

            PaymentList.SetSource(list);
            // Supplier balances reload alongside the payment list because payments change them. A
            // failure here is shown after the list has already been set.
            SupplierDebts.Load(await _accountingRepository.GetSupplierBalancesAsync());
        }
        catch (Exception ex)
        {
            ShowMessage(GetErrorMessage(ex));
        }
    }

    /// <summary>
    /// Copies each listed field into a new Voucher so the form edits a separate object. GId and the
    /// branch fields carry over, though ApplyBranch overwrites the branch at save once a branch is
    /// loaded.
    /// </summary>
    private static Voucher CloneVoucher(Voucher v) => new()
    {
        Id = v.Id,
        GId = v.GId,
        Type = v.Type,
        VoucherNumber = v.VoucherNumber,
        VoucherDate = v.VoucherDate,
        PartyId = v.PartyId,
        PartyName = v.PartyName,
        Category = v.Category,
        Amount = v.Amount,
        PaymentMethod = v.PaymentMethod,
        Notes = v.Notes,
        EmpId = v.EmpId, EmpName = v.EmpName,
        BranchId = v.BranchId, BranchName = v.BranchName
    };

    private async Task<bool> ConfirmAndDeleteAsync(Voucher v, string title)
    {
        // Returns false at once, with no prompt, for a null or unsaved voucher.
        if (v is null || v.Id <= 0) return false;

        // The prompt shows the number, the party and the amount to two decimals; for example, 1500
        // appears as 1,500.00 under an English culture.
        string detail = $"هل تريد حذف {title} رقم {v.VoucherNumber}؟\n{v.PartyName}\nالمبلغ: {v.Amount:N2}\n\nلا يمكن التراجع عن الحذف.";

        // النافذة الفعالة مع احتياطي النافذة الرئيسية
        Window owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? Application.Current?.MainWindow;
        // Owning the box to the active window, or else the main window, keeps it in front of that
        // window; with neither it is shown unowned. No is the default button, so pressing Enter
        // does not delete.
        var r = owner != null
            ? MessageBox.Show(owner, detail, "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            : MessageBox.Show(detail, "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        // Any answer other than Yes cancels, including closing the box.
        if (r != MessageBoxResult.Yes) return false;

        try
        {
            // The delete only takes effect after SaveAsync. An exception from either call is shown
            // and returned as false, so the caller leaves the form in place.
            await _accountingRepository.DeleteVoucherAsync(v.Id);
            await _accountingRepository.SaveAsync();
            ShowMessageSuccess($"تم حذف {title} رقم {v.VoucherNumber}");
            return true;
        }
        catch (Exception ex)
        {
            ShowMessageWarning(GetErrorMessage(ex));
            return false;
        }
    }

    /// <summary>
    /// An expense form starts with the Other category and, unlike receipts and payments, has no
    /// party and no list selection to clear.
    /// </summary>
    public GalaSoft.MvvmLight.CommandWpf.RelayCommand NewExpenseCommand => _newExpenseCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(() =>
    {
        NewExpense = new Voucher
        {
            Type = VoucherType.Expense,
            VoucherDate = DateTime.Now,
            Category = ExpenseCategory.Other,
            EmpId = CurrentUserId, EmpName = CurrentUserName,
            PaymentMethod = DefaultVoucherPayMethod
        };
    });

    /// <summary>
    /// Blocks a second expense save while one is still awaiting the repository.
    /// </summary>
    private bool _isSavingExpense = false;

    public GalaSoft.MvvmLight.CommandWpf.RelayCommand SaveExpenseCommand => _saveExpenseCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(async () =>
    {
        // Only the amount is validated here; an expense carries no party.
        if (_isSavingExpense || NewExpense == null) return;

        if (NewExpense.Amount <= 0)
        {
            ShowMessageWarning("يجب إدخال مبلغ أكبر من صفر");
            return;
        }

        // تصنيف المصروف بالفرع
        ApplyBranch(NewExpense);

        _isSavingExpense = true;
        try
        {
            // Each save takes the next expense number and adds the form as a new voucher.
            NewExpense.VoucherNumber = await _accountingRepository.GetNextVoucherNumberAsync(VoucherType.Expense);
            await _accountingRepository.AddVoucherAsync(NewExpense);
            await _accountingRepository.SaveAsync();

            ShowMessageSuccess("تم حفظ المصروف بنجاح");

            // After success the form resets and the expense list and total reload.
            NewExpenseCommand.Execute(null);
            await LoadExpensesAsync();
        }
        catch (Exception ex)
        {
            ShowMessageWarning(GetErrorMessage(ex));
        }
        finally
        {
            _isSavingExpense = false;
        }
    });

    private async Task LoadExpensesAsync()
    {
        try
        {
            // The collection is replaced, not refilled, so the Expenses setter raises its
            // notification. The total is summed from the same list, and an empty list gives 0.
            var list = await _accountingRepository.GetExpensesAsync() ?? new List<Voucher>();
            Expenses = new ObservableCollection<Voucher>(list);
            ExpensesTotal = list.Sum(x => x.Amount);
        }
        catch (Exception ex)
        {
            ShowMessage(GetErrorMessage(ex));
        }
    }

    // كشف الحساب
    public GalaSoft.MvvmLight.CommandWpf.RelayCommand LoadCustomerStatementCommand => _loadCustomerStatementCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(async () =>
    {
        // The button passes true so that a missing customer warns. The selection setter passes
        // false so that clearing the selection stays silent.
        await LoadCustomerStatementAsync(true);
    });

    private async Task LoadCustomerStatementAsync(bool showWarning)
    {
        // A null customer or one with Id 0 means there is nothing to load.
        if (SelectedStatementCustomer == null || SelectedStatementCustomer.Id == 0)
        {
            if (showWarning)
                ShowMessageWarning("يجب اختيار العميل");

            return;
        }

        // Runs after the customer check, so with no customer chosen a reversed range is not
        // reported. This check warns even when showWarning is false.
        if (!ValidateStatementDates())
            return;

        try
        {
            // Captured before the await because the property can change while the query runs; the
            // comparison below uses this copy.
            var customer = SelectedStatementCustomer;
            var list = await _accountingRepository.GetCustomerStatementAsync(customer.Id, StatementFromDate, StatementToDate) ?? new List<AccountStatementRowDto>();
            // A customer chosen while this query ran owns the statement now.
            if (!ReferenceEquals(customer, SelectedStatementCustomer)) return;

            CustomerStatement = new ObservableCollection<AccountStatementRowDto>(list);

            // Debit and credit are summed over the rows, but the balance is the last row's Balance
            // rather than debit minus credit, so it depends on the row order returned. For
            // example, rows with balances 100 then 60 give 60, and no rows give 0.
            CustomerStatementDebit = list.Sum(x => x.Debit);
            CustomerStatementCredit = list.Sum(x => x.Credit);
            CustomerStatementBalance = list.Any() ? list.Last().Balance : 0;
        }
        catch (Exception ex)
        {
            ShowMessage(GetErrorMessage(ex));
        }
    }

    public GalaSoft.MvvmLight.CommandWpf.RelayCommand LoadSupplierStatementCommand => _loadSupplierStatementCommand ??= new GalaSoft.MvvmLight.CommandWpf.RelayCommand(async () =>
    {
        await LoadSupplierStatementAsync(true);
    });

    /// <summary>
    /// Supplier counterpart of LoadCustomerStatementAsync, with the same silent mode, date check
    /// and stale-result check.
    /// </summary>
    private async Task LoadSupplierStatementAsync(bool showWarning)
    {
        if (SelectedStatementSupplier == null || SelectedStatementSupplier.Id == 0)
        {
            if (showWarning)
                ShowMessageWarning("يجب اختيار المورد");

            return;
        }

        if (!ValidateStatementDates())
            return;

        try
        {
            var supplier = SelectedStatementSupplier;
            var list = await _accountingRepository.GetSupplierStatementAsync(supplier.Id, StatementFromDate, StatementToDate) ?? new List<AccountStatementRowDto>();
            // A supplier chosen while this query ran owns the statement now.
            if (!ReferenceEquals(supplier, SelectedStatementSupplier)) return;

            SupplierStatement = new ObservableCollection<AccountStatementRowDto>(list);

            SupplierStatementDebit = list.Sum(x => x.Debit);
            SupplierStatementCredit = list.Sum(x => x.Credit);
            SupplierStatementBalance = list.Any() ? list.Last().Balance : 0;
        }
        catch (Exception ex)
        {
            ShowMessage(GetErrorMessage(ex));
        }
    }

    /// <summary>
    /// Compares dates only, so a same-day range passes even when From's time is later, and a
    /// missing bound always passes. For example, From day 10 at 15:00 and To day 10 at 09:00 is
    /// accepted.
    /// </summary>
    private bool ValidateStatementDates()
    {
        if (StatementFromDate.HasValue && StatementToDate.HasValue &&
            StatementFromDate.Value.Date > StatementToDate.Value.Date)
        {
            ShowMessageWarning("تاريخ البداية بعد تاريخ النهاية");
            return false;
        }

        return true;
    }

    // مسح
    private void ClearCustomerStatement()
    {
        // Called from the customer setter before the new load starts, so the old customer's rows
        // and totals disappear even if that load fails or is skipped.
        CustomerStatement = new ObservableCollection<AccountStatementRowDto>();

        CustomerStatementDebit = 0;
        CustomerStatementCredit = 0;
        CustomerStatementBalance = 0;
    }

    private void ClearSupplierStatement()
    {
        // Supplier twin of ClearCustomerStatement, run from the supplier setter.
        SupplierStatement = new ObservableCollection<AccountStatementRowDto>();

        SupplierStatementDebit = 0;
        SupplierStatementCredit = 0;
        SupplierStatementBalance = 0;
    }

    // رسائل
    private void ShowMessage(string msg)
        => Messenger.Default.Send(msg, "ShowMessage");
    /// <summary>
    /// Each of the three helpers sends the text through MvvmLight's default messenger with its own
    /// token, and only recipients registered for that token receive it.
    /// </summary>
    private void ShowMessageWarning(string msg)
        => Messenger.Default.Send(msg, "ShowMessageWarning");

    private void ShowMessageSuccess(string msg)
        => Messenger.Default.Send(msg, "ShowMessageSuccess");

    /// <summary>
    /// Walks the InnerException chain to its end and returns that message, so a wrapped error shows
    /// the message of the exception that started it. With no inner exception, the message is ex's
    /// own.
    /// </summary>
    private static string GetErrorMessage(Exception ex)
    {
        while (ex.InnerException != null)
            ex = ex.InnerException;

        return ex.Message;
    }
    // Private Fields
    private AccountingMenu _selectedMenu;

    // فئات المصروفات تُؤخذ من المودل (ExpenseCategoryItem.All)
    private List<ExpenseCategoryItem> _expenseCategories;

    /// <summary>
    /// Sum of Amount over the loaded expenses; only LoadExpensesAsync sets it.
    /// </summary>
    private double _expensesTotal;

    /// <summary>
    /// Optional bounds passed to both statement queries. Changing them does not reload a statement;
    /// only the load commands or a new party selection do.
    /// </summary>
    private DateTime? _statementFromDate;
    private DateTime? _statementToDate;

    // Customer Statement Fields
    private Customers _selectedStatementCustomer;
    private double _customerStatementDebit;
    private double _customerStatementCredit;
    private double _customerStatementBalance;

    // Supplier Statement Fields
    private Suppliers _selectedStatementSupplier;
    private double _supplierStatementDebit;
    private double _supplierStatementCredit;
    private double _supplierStatementBalance;
    // Commands
    private RelayCommand _selectReceiptCommand;
    private RelayCommand _selectPaymentCommand;
    private RelayCommand _selectCustomerStatementCommand;
    private RelayCommand _selectSupplierStatementCommand;
    private RelayCommand _selectExpensesCommand;
    private RelayCommand _newReceiptCommand;
    private RelayCommand _saveReceiptCommand;
    private RelayCommand _deleteReceiptCommand;
    private RelayCommand<PartyBalanceDto> _collectFromDebtorCommand;
    private RelayCommand _newPaymentCommand;
    private RelayCommand _savePaymentCommand;
    private RelayCommand _deletePaymentCommand;
    private RelayCommand<PartyBalanceDto> _payToSupplierCommand;
    private RelayCommand _newExpenseCommand;
    private RelayCommand _saveExpenseCommand;
    private RelayCommand _loadCustomerStatementCommand;
    private RelayCommand _loadSupplierStatementCommand;
    // Public Properties
    public AccountingMenu SelectedMenu
    {
        get => _selectedMenu;
        set
        {
            // An unchanged value returns without notifying. A change raises all five Is...View
            // flags because each one is derived from this value.
            if (_selectedMenu == value)
                return;

            _selectedMenu = value;

            RaisePropertyChanged(nameof(SelectedMenu));
            RaisePropertyChanged(nameof(IsReceiptView));
            RaisePropertyChanged(nameof(IsPaymentView));
            RaisePropertyChanged(nameof(IsCustomerStatementView));
            RaisePropertyChanged(nameof(IsSupplierStatementView));
            RaisePropertyChanged(nameof(IsExpensesView));
        }
    }

    public bool IsReceiptView => SelectedMenu == AccountingMenu.ReceiptVoucher;
    public bool IsPaymentView => SelectedMenu == AccountingMenu.PaymentVoucher;
    public bool IsCustomerStatementView => SelectedMenu == AccountingMenu.CustomerStatement;
    public bool IsSupplierStatementView => SelectedMenu == AccountingMenu.SupplierStatement;
    public bool IsExpensesView => SelectedMenu == AccountingMenu.Expenses;

    /// <summary>
    /// Replaced as a whole by LoadDataAsync. FillPartyNames and the receipt save read customer
    /// names from it.
    /// </summary>
    public List<Customers> Customers
    {
        get => _customers;
        set { _customers = value; RaisePropertyChanged(nameof(Customers)); }
    }

    public List<Suppliers> Suppliers
    {
        get => _suppliers;
        set { _suppliers = value; RaisePropertyChanged(nameof(Suppliers)); }
    }


    public List<ExpenseCategoryItem> ExpenseCategories
    {
        get => _expenseCategories;
        set { _expenseCategories = value; RaisePropertyChanged(nameof(ExpenseCategories)); }
    }

    public Voucher NewReceipt
    {
        get => _newReceipt;
        set
        {
            // IsEditingReceipt and ReceiptFormTitle derive from this object, so they are raised
            // here. Edits to fields inside the voucher raise nothing from this class.
            _newReceipt = value;
            RaisePropertyChanged(nameof(NewReceipt));
            RaisePropertyChanged(nameof(IsEditingReceipt));
            RaisePropertyChanged(nameof(ReceiptFormTitle));
        }
    }

    public Voucher NewPayment
    {
        get => _newPayment;
        set
        {
            // Raises IsEditingPayment and PaymentFormTitle for the same reason as the NewReceipt
            // setter.
            _newPayment = value;
            RaisePropertyChanged(nameof(NewPayment));
            RaisePropertyChanged(nameof(IsEditingPayment));
            RaisePropertyChanged(nameof(PaymentFormTitle));
        }
    }

    public Voucher NewExpense
    {
        get => _newExpense;
        set { _newExpense = value; RaisePropertyChanged(nameof(NewExpense)); }
    }

    public ObservableCollection<Voucher> Expenses
    {
        get => _expenses;
        set { _expenses = value; RaisePropertyChanged(nameof(Expenses)); }
    }
    /// <summary>
    /// Fixed instances that the refresh methods reload through Load, so these properties never
    /// change.
    /// </summary>
    public PartyDebtAnalysis CustomerDebts { get; } = new();
    public PartyDebtAnalysis SupplierDebts { get; } = new();

    public double ExpensesTotal
    {
        get => _expensesTotal;
        set { _expensesTotal = value; RaisePropertyChanged(nameof(ExpensesTotal)); }
    }

    public DateTime? StatementFromDate
    {
        get => _statementFromDate;
        set
        {
            _statementFromDate = value;
            RaisePropertyChanged(nameof(StatementFromDate));
        }
    }

    public DateTime? StatementToDate
    {
        get => _statementToDate;
        set
        {
            _statementToDate = value;
            RaisePropertyChanged(nameof(StatementToDate));
        }
    }

    public Customers SelectedStatementCustomer
    {
        get => _selectedStatementCustomer;
        set
        {
            // Compares references, so re-selecting the same object does nothing, while a different
            // object with the same Id still triggers a reload.
            if (ReferenceEquals(_selectedStatementCustomer, value))
                return;

            _selectedStatementCustomer = value;

            RaisePropertyChanged(nameof(SelectedStatementCustomer));

            // Clears the old statement synchronously, then starts the load without awaiting it;
            // query errors are caught and shown inside LoadCustomerStatementAsync. Passing false
            // keeps a cleared selection silent.
            ClearCustomerStatement();
            _ = LoadCustomerStatementAsync(false);
        }
    }

    public ObservableCollection<AccountStatementRowDto> CustomerStatement
    {
        get => _customerStatement;
        set
        {
            _customerStatement = value;
            RaisePropertyChanged(nameof(CustomerStatement));
        }
    }

    public double CustomerStatementDebit
    {
        get => _customerStatementDebit;
        set
        {
            _customerStatementDebit = value;
            RaisePropertyChanged(nameof(CustomerStatementDebit));
        }
    }

    public double CustomerStatementCredit
    {
        get => _customerStatementCredit;
        set
        {
            _customerStatementCredit = value;
            RaisePropertyChanged(nameof(CustomerStatementCredit));
        }
    }

    public double CustomerStatementBalance
    {
        get => _customerStatementBalance;
        set
        {
            _customerStatementBalance = value;
            RaisePropertyChanged(nameof(CustomerStatementBalance));
        }
    }

    public Suppliers SelectedStatementSupplier
    {
        get => _selectedStatementSupplier;
        set
        {
            // Same reference check, synchronous clear and unawaited reload as
            // SelectedStatementCustomer.
            if (ReferenceEquals(_selectedStatementSupplier, value))
                return;

            _selectedStatementSupplier = value;

            RaisePropertyChanged(nameof(SelectedStatementSupplier));

            ClearSupplierStatement();
            _ = LoadSupplierStatementAsync(false);
        }
    }

    public ObservableCollection<AccountStatementRowDto> SupplierStatement
    {
        get => _supplierStatement;
        set
        {
            _supplierStatement = value;
            RaisePropertyChanged(nameof(SupplierStatement));
        }
    }

    public double SupplierStatementDebit
    {
        get => _supplierStatementDebit;
        set
        {
            _supplierStatementDebit = value;
            RaisePropertyChanged(nameof(SupplierStatementDebit));
        }
    }

    public double SupplierStatementCredit
    {
        get => _supplierStatementCredit;
        set
        {
            _supplierStatementCredit = value;
            RaisePropertyChanged(nameof(SupplierStatementCredit));
        }
    }

    public double SupplierStatementBalance
    {
        get => _supplierStatementBalance;
        set
        {
            _supplierStatementBalance = value;
            RaisePropertyChanged(nameof(SupplierStatementBalance));
        }
    }
    /// <summary>
    /// The forms start as empty vouchers so bindings have an object before LoadDataAsync replaces
    /// them with typed ones.
    /// </summary>
    private Voucher _newReceipt = new();

    // بيانات مستقلة لكل نوع سند
    private Voucher _newPayment = new();

    private Voucher _newExpense = new();
    private ObservableCollection<Voucher> _expenses = new();

    /// <summary>
    /// Start empty so the statement views bind to an empty collection before any party is chosen.
    /// </summary>
    private ObservableCollection<AccountStatementRowDto> _customerStatement = new();
    private ObservableCollection<AccountStatementRowDto> _supplierStatement = new();
    // Customers List
    private List<Customers> _customers;

    /// <summary>
    /// Null until LoadDataAsync runs, which is why readers reach Customers and Suppliers through ?.
    /// </summary>
    private List<Suppliers> _suppliers;
}
