/*
 * A settings screen view model that loads one branch record and the employee, customer, category
 * and supplier lists through the setup repository. It switches between six panels through a single
 * SelectedMenu value. Each kind of record is saved by an add-or-update call followed by SaveAsync,
 * after which the list is reloaded and the saved item is reselected by Id. LoadDataAsync is
 * expected to run first, to fill Branch and the lists. Choosing an employee starts a permission
 * load guarded by a version counter, so late results for an earlier choice are dropped. User
 * messages and the branch-updated notice go out through the default Messenger under string tokens.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Enums;
using SyteLix.Data.Repositories;
using SyteLix.Data.Repositories.Local;
using SyteLix.Wpf.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace SyteLix.Wpf.ViewModel;

public class SettingsVM : ViewModelBase
{
  /// <summary>
  /// The constructor null-checks all three repositories, so methods use them without further
  /// checks.
  /// </summary>
  private readonly ISetupRepository _setupRepository;
  private readonly IPermissionRepository _permissionRepository;
  private readonly ISellBillRepository _sellBillRepository;

  /// <summary>
  /// Stays false until LoadDataAsync finds that no sales bills exist.
  /// </summary>
  private bool _canEditBranchName;

  /// <summary>
  /// Built once per instance. Each Id is the enum member's integer value as a string, which is the
  /// form DefaultPayedMethod is normalized to and validated against.
  /// </summary>
  public List<PaymentMethodOption> PaymentMethods { get; } = BuildPaymentMethods();

  private static List<PaymentMethodOption> BuildPaymentMethods()
  {
    // The options are sorted by numeric value, so the fallback default in LoadDataAsync is the
    // member with the smallest integer value.
    return Enum.GetValues(typeof(PayMethods)).Cast<PayMethods>()
      .OrderBy(m => (int)m)
      .Select(m => new PaymentMethodOption
      {
        Id = ((int)m).ToString(),
        Name = GetPayMethodName(m),
        Icon = PaymentIcon(m),
        Description = PaymentDescription(m)
      })
      .ToList();
  }

  private static string GetPayMethodName(PayMethods m)
  {
    // Finds the enum field by name and reads its DisplayAttribute. The enum name is used when
    // there is no attribute or the attribute has no name. The result is trimmed so
    // NormalizePaymentValue compares trimmed text.
    MemberInfo? mi = typeof(PayMethods).GetMember(m.ToString()).FirstOrDefault();
    DisplayAttribute? attr = mi?.GetCustomAttributes(typeof(DisplayAttribute), false)
      .OfType<DisplayAttribute>()
      .FirstOrDefault();
    string name = attr?.GetName() ?? m.ToString();
    return name.Trim();
  }

  /// <summary>
  /// Members not listed get the same icon as Mada.
  /// </summary>
  private static string PaymentIcon(PayMethods m) => m switch
  {
    PayMethods.Cash => "💵",
    PayMethods.Mada => "\uE8C7",
    PayMethods.Installments => "\uE823",
    PayMethods.CashMada => "💳",
    PayMethods.Transfer => "\uE825",
    _ => "\uE8C7"
  };

  /// <summary>
  /// Members not listed get an empty description.
  /// </summary>
  private static string PaymentDescription(PayMethods m) => m switch
  {
    PayMethods.Cash => "الدفع كاش عند الاستلام",
    PayMethods.Mada => "مدى / فيزا / ماستركارد",
    PayMethods.Installments => "يُسجّل على حساب العميل",
    PayMethods.CashMada => "جزء شبكة والباقي نقدًا",
    PayMethods.Transfer => "تحويل على حساب المنشأة",
    _ => ""
  };

  /// <summary>
  /// Accepts either a stored Id or a display name. For example, " 2 " trims to "2" and is returned
  /// as-is if an option has that Id. A value equal to an option's Name, ignoring case, returns that
  /// option's Id. Blank or unmatched input gives null, so the caller can apply its own default.
  /// </summary>
  private string? NormalizePaymentValue(string? raw)
  {
    raw = raw?.Trim();
    if (string.IsNullOrEmpty(raw)) return null;
    if (PaymentMethods.Any(p => p.Id == raw)) return raw;
    return PaymentMethods.FirstOrDefault(p => string.Equals(p.Name?.Trim(), raw, StringComparison.OrdinalIgnoreCase))?.Id;
  }

  /// <summary>
  /// Read from PrintTemplates.Options on each access; nothing is cached here.
  /// </summary>
  public List<PrintTypeOption> PrintTypeOptions => PrintTemplates.Options;

  public SettingsVM(ISetupRepository setupRepository, IPermissionRepository permissionRepository, ISellBillRepository sellBillRepository)
  {
    _setupRepository = setupRepository ?? throw new ArgumentNullException(nameof(setupRepository));
    _permissionRepository = permissionRepository ?? throw new ArgumentNullException(nameof(permissionRepository));
    _sellBillRepository = sellBillRepository ?? throw new ArgumentNullException(nameof(sellBillRepository));
  }


  /// <summary>
  /// A missing branch becomes a new Branches with Id 0, so SaveBranchCommand adds it instead of
  /// updating. The loads run one after another. If one throws, the later ones are skipped, earlier
  /// assignments are kept, and only the innermost error message is shown.
  /// </summary>
  public async Task LoadDataAsync()
  {
    try
    {
      Branches branch = (await _setupRepository.GetBranchAsync()) ?? new Branches();
      // The payment value is normalized and then defaulted to the first option, so a branch loaded
      // with an old or blank value can still pass the payment check on save.
      branch.DefaultPayedMethod = NormalizePaymentValue(branch.DefaultPayedMethod)
        ?? PaymentMethods.FirstOrDefault()?.Id;
      branch.DefaultPrinterType = PrintTemplates.Normalize(branch.DefaultPrinterType);
      Branch = branch;
      Employee = await _setupRepository.GetAllEmployeesAsync();
      Customer = await _setupRepository.GetAllCustomersAsync();
      Category = await _setupRepository.GetAllCategoriesAsync();
      Supplier = await _setupRepository.GetSuppliers();
      // The branch name stays editable only while no sales bill exists. An earlier failure leaves
      // the flag at its previous value.
      bool hasSales = await _sellBillRepository.HasAnyBillsAsync();
      CanEditBranchName = !hasSales;
    }
    catch (Exception ex)
    {
      ShowMessage(GetErrorMessage(ex));
    }
  }

  public bool CanEditBranchName
  {
    get => _canEditBranchName;
    // Notifies only on a real change.
    set { if (_canEditBranchName != value) { _canEditBranchName = value; RaisePropertyChanged(nameof(CanEditBranchName)); } }
  }

  private RelayCommand? _selectBranchCommand;
  /// <summary>
  /// Each Select command only sets SelectedMenu, whose setter refreshes all six Is*View flags.
  /// Every command is created lazily on first access and then reused.
  /// </summary>
  public RelayCommand SelectBranchCommand => _selectBranchCommand ??= new(() =>
  {
    SelectedMenu = SettingsMenu.Branch;
  });

  private RelayCommand? _selectEmployeesCommand;
  public RelayCommand SelectEmployeesCommand => _selectEmployeesCommand ??= new(() =>
  {
    SelectedMenu = SettingsMenu.Employees;
  });

  private RelayCommand? _selectCustomersCommand;
  public RelayCommand SelectCustomersCommand => _selectCustomersCommand ??= new(() =>
  {
    SelectedMenu = SettingsMenu.Customers;
  });

  private RelayCommand? _selectCategoriesCommand;
  public RelayCommand SelectCategoriesCommand => _selectCategoriesCommand ??= new(() =>
  {
    SelectedMenu = SettingsMenu.Categories;
  });

  private RelayCommand? _selectSuppliersCommand;

  public RelayCommand SelectSuppliersCommand => _selectSuppliersCommand ??= new(() =>
  {
    SelectedMenu = SettingsMenu.Suppliers;
  });

  private RelayCommand? _selectLabelsCommand;

  public RelayCommand SelectLabelsCommand => _selectLabelsCommand ??= new(() =>
  {
    SelectedMenu = SettingsMenu.Labels;
  });

  /// <summary>
  /// The async lambda runs as a fire-and-forget handler, so this flag is what stops a second click
  /// from starting an overlapping save while the first one awaits.
  /// </summary>
  private bool _isSavingBranch;
  private RelayCommand? _saveBranchCommand;

  public RelayCommand SaveBranchCommand => _saveBranchCommand ??= new(async () =>
  {
    // Checks run in order: busy, no branch, discount outside 0 to 100 inclusive, active discount
    // with a rate of 0 or less, then payment Id not in PaymentMethods. For example,
    // IsActivDiscount true with DiscountAvg 0 passes the range check but fails the next one.
    if (_isSavingBranch) { ShowMessageWarning("جاري الحفظ، انتظر لحظة"); return; }
    if (Branch == null) { ShowMessageWarning("لا توجد بيانات منشأة للحفظ"); return; }

    if (Branch.DiscountAvg < 0 || Branch.DiscountAvg > 100)
    {
      ShowMessageWarning("نسبة الخصم لازم تكون بين 0 و 100");
      return;
    }
    if (Branch.IsActivDiscount && Branch.DiscountAvg <= 0)
    {
      ShowMessageWarning("أدخل نسبة الخصم أو ألغِ تفعيل الخصم التلقائي");
      return;
    }
    if (!PaymentMethods.Any(p => p.Id == Branch.DefaultPayedMethod))
    {
      ShowMessageWarning("اختر طريقة الدفع الافتراضية");
      return;
    }
    // Normalized again because the user may have changed the printer type since the load.
    Branch.DefaultPrinterType = PrintTemplates.Normalize(Branch.DefaultPrinterType);

    // Set only after validation, so the early returns above never leave the flag stuck at true.
    _isSavingBranch = true;
    try
    {
      // حماية من قيمة مسار غير صالحة — لو الصورة مش موجودة نسيب الشعار بدون تغيير (مش نمسحه)
      Branch.ImgUrl = Branch.ImgUrl?.Trim();
      // A blank or whitespace path clears the stored logo bytes.
      if (string.IsNullOrWhiteSpace(Branch.ImgUrl))
      {
        Branch.LogoImage = null;
      }
      else
      {
        var bytes = BranchLogoHelper.ReadLogoFile(Branch.ImgUrl);
        if (bytes != null) Branch.LogoImage = bytes;
      }

      // Id 0 marks a branch not yet stored. Both paths are committed by the SaveAsync that
      // follows.
      if (Branch.Id == 0)
        await _setupRepository.AddBranchAsync(Branch);
      else
        await _setupRepository.UpdateBranchAsync(Branch);
      await _setupRepository.SaveAsync();
      // Sends true under the "BranchUpdated" token only after a successful save, so other
      // subscribers can refresh their branch data.
      Messenger.Default.Send(true, "BranchUpdated");
      ShowMessageSuccess("تم حفظ بيانات المنشأة");
    }
    catch (Exception ex)
    {
      ShowMessage(GetErrorMessage(ex));
    }
    finally
    {
      _isSavingBranch = false;
    }
  });

  private RelayCommand? _newEmployeeCommand;
  public RelayCommand NewEmployeeCommand => _newEmployeeCommand ??= new(() =>
  {
    // The new employee has Id 0. Assigning it runs the setter, which loads permissions with every
    // entry set to not allowed.
    SelectedEmployee = new Employees();
  });

  private bool _isSavingEmployee;
  private RelayCommand? _saveEmployeeCommand;
  public RelayCommand SaveEmployeeCommand => _saveEmployeeCommand ??= new(async () =>
  {
    // CanExecute also requires a selected employee. The SelectedEmployee setter calls
    // RaiseCanExecuteChanged to keep the button state current.
    if (_isSavingEmployee || SelectedEmployee == null) return;
    _isSavingEmployee = true;
    try
    {
      bool isNew = SelectedEmployee.Id == 0;
      // Takes a snapshot before any await, because reselecting the employee later replaces
      // EmployeePermissions with a freshly loaded collection.
      var permissionsToSave = EmployeePermissions?.ToList();
      if (isNew)
        await _setupRepository.AddEmployeeAsync(SelectedEmployee);
      else
        await _setupRepository.UpdateEmployeeAsync(SelectedEmployee);
      await _setupRepository.SaveAsync();
      // The Id is read only after SaveAsync, so the permission save and the reselection use
      // whatever Id the save left on the entity.
      long savedId = SelectedEmployee.Id;
      // A null or empty permission list skips the permission save, leaving stored permissions
      // untouched.
      if (permissionsToSave?.Count > 0)
        await _permissionRepository.SaveEmployeePermissionsAsync(savedId, permissionsToSave);
      Employee = await _setupRepository.GetAllEmployeesAsync();
      // This reassignment runs the setter when the reference differs, which reloads permissions
      // from storage. The result is null if the saved Id is not in the reloaded list.
      SelectedEmployee = Employee.FirstOrDefault(x => x.Id == savedId);
      ShowMessageSuccess(isNew ? "تم إضافة الموظف بنجاح" : "تم حفظ بيانات الموظف");
    }
    catch (Exception ex)
    {
      ShowMessage(GetErrorMessage(ex));
    }
    finally
    {
      _isSavingEmployee = false;
    }
  }, () => SelectedEmployee != null);

  /// <summary>
  /// The setter below always notifies and does no equality check.
  /// </summary>
  private ObservableCollection<PermissionCheckboxDto> _employeePermissions = new();
  public ObservableCollection<PermissionCheckboxDto> EmployeePermissions
  {
    get => _employeePermissions;
    set
    {
      _employeePermissions = value;
      RaisePropertyChanged(nameof(EmployeePermissions));
    }
  }

  private RelayCommand? _selectAllPermissionsCommand;
  public RelayCommand SelectAllPermissionsCommand => _selectAllPermissionsCommand ??= new(() =>
  {
    SetAllPermissions(true);
  });

  private RelayCommand? _clearAllPermissionsCommand;
  public RelayCommand ClearAllPermissionsCommand => _clearAllPermissionsCommand ??= new(() =>
  {
    SetAllPermissions(false);
  });

  /// <summary>
  /// Sets every flag, then wraps the same items in a new collection. The property change makes
  /// bindings read every IsAllowed again. A null or empty list returns without raising any change.
  /// </summary>
  private void SetAllPermissions(bool allowed)
  {
    var items = EmployeePermissions?.ToList();
    if (items == null || items.Count == 0) return;
    foreach (var p in items) p.IsAllowed = allowed;
    EmployeePermissions = new ObservableCollection<PermissionCheckboxDto>(items);
  }

  /// <summary>
  /// Permissions للموظف المحدد — يُعرض قبل الضغط على حفظ.
  /// لو المستخدم بدّل الموظف والاستعلام القديم رجع لاحقًا، ما ننقلش
  /// الصلاحيات لموظف تاني.
  /// </summary>
  private int _permLoadVersion;
  private async Task LoadEmployeePermissionsAsync()
  {
    // Each call takes a new version number, and only the latest call may assign results or show
    // errors. For example, selecting A (version 1) and then B (version 2) means A's late result
    // sees 1 ≠ 2 and is dropped. The employee is captured before the await so the query and the
    // isNew test refer to the same object.
    int version = ++_permLoadVersion;
    var emp = SelectedEmployee;
    try
    {
      if (emp == null)
      {
        EmployeePermissions = new ObservableCollection<PermissionCheckboxDto>();
        return;
      }

      // Any Id of 0 or less counts as unsaved, and the query is sent with 0 instead of the
      // entity's own Id.
      bool isNew = emp.Id <= 0;
      var list = await _permissionRepository.GetPermissionsForEmployeeAsync(isNew ? 0 : emp.Id);

      // لو اتبدّل الموظف/الطلب أثناء التحميل، نتجاهل النتيجة دي
      if (version != _permLoadVersion) return;

      var list2 = list?.ToList() ?? new List<PermissionCheckboxDto>();
      if (isNew)
      {
        foreach (var p in list2)
          p.IsAllowed = false; // موظف جديد: كل الصلاحيات تبدأ ممنوعة
      }

      EmployeePermissions = new ObservableCollection<PermissionCheckboxDto>(list2);
    }
    catch (Exception ex)
    {
      // لو حصل بينما اتبدّل الموظف، مفيش لازمة نعرض رسالة
      if (version == _permLoadVersion)
      {
        EmployeePermissions = new ObservableCollection<PermissionCheckboxDto>();
        ShowMessage(GetErrorMessage(ex));
      }
    }
  }

  private RelayCommand? _newCustomerCommand;
  public RelayCommand NewCustomerCommand => _newCustomerCommand ??= new(() =>
  {
    SelectedCustomer = new Customers();
  });

  private bool _isSavingCustomer;
  private RelayCommand? _saveCustomerCommand;
  public RelayCommand SaveCustomerCommand => _saveCustomerCommand ??= new(async () =>
  {
    // Follows the same guard, save, reload and reselect steps as the employee save, without
    // permissions.
    if (_isSavingCustomer || SelectedCustomer == null) return;
    _isSavingCustomer = true;
    try
    {
      bool isNew = SelectedCustomer.Id == 0;
      if (isNew)
        await _setupRepository.AddCustomerAsync(SelectedCustomer);
      else
        await _setupRepository.UpdateCustomerAsync(SelectedCustomer);
      await _setupRepository.SaveAsync();
      // Read after SaveAsync so a newly added customer is reselected by the Id it holds after
      // saving.
      long savedId = SelectedCustomer.Id;
      Customer = await _setupRepository.GetAllCustomersAsync();
      SelectedCustomer = Customer.FirstOrDefault(x => x.Id == savedId);
      ShowMessageSuccess(isNew ? "تم إضافة العميل بنجاح" : "تم حفظ بيانات العميل");
    }
    catch (Exception ex)
    {
      ShowMessage(GetErrorMessage(ex));
    }
    finally
    {
      _isSavingCustomer = false;
    }
  }, () => SelectedCustomer != null);

  private RelayCommand? _newCategoryCommand;
  public RelayCommand NewCategoryCommand => _newCategoryCommand ??= new(() =>
  {
    SelectedCategory = new MainCategories();
  });

  private bool _isSavingCategory;

  private RelayCommand? _saveCategoryCommand;
  public RelayCommand SaveCategoryCommand => _saveCategoryCommand ??= new(async () =>
  {
    // Follows the same guard, save, reload and reselect steps as the customer save, for
    // categories.
    if (_isSavingCategory || SelectedCategory == null) return;
    _isSavingCategory = true;
    try
    {
      bool isNew = SelectedCategory.Id == 0;
      if (isNew)
        await _setupRepository.AddCategoryAsync(SelectedCategory);
      else
        await _setupRepository.UpdateCategoryAsync(SelectedCategory);
      await _setupRepository.SaveAsync();
      // Read after SaveAsync. The reselection gives null if the reloaded list lacks this Id.
      long savedId = SelectedCategory.Id;
      Category = await _setupRepository.GetAllCategoriesAsync();
      SelectedCategory = Category.FirstOrDefault(x => x.Id == savedId);
      ShowMessageSuccess(isNew ? "تم إضافة التصنيف بنجاح" : "تم حفظ التصنيف");
    }
    catch (Exception ex)
    {
      ShowMessage(GetErrorMessage(ex));
    }
    finally
    {
      _isSavingCategory = false;
    }
  }, () => SelectedCategory != null);

  private RelayCommand? _newSupplierCommand;
  public RelayCommand NewSupplierCommand => _newSupplierCommand ??= new(() =>
  {
    SelectedSupplier = new Suppliers();
  });

  private bool _isSavingSupplier;
  private RelayCommand? _saveSupplierCommand;
  public RelayCommand SaveSupplierCommand => _saveSupplierCommand ??= new(async () =>
  {
    // Follows the same guard, save, reload and reselect steps, reloading suppliers with
    // GetSuppliers.
    if (_isSavingSupplier || SelectedSupplier == null) return;
    _isSavingSupplier = true;
    try
    {
      bool isNew = SelectedSupplier.Id == 0;
      if (isNew)
        await _setupRepository.AddSupplierAsync(SelectedSupplier);
      else
        await _setupRepository.UpdateSupplierAsync(SelectedSupplier);
      await _setupRepository.SaveAsync();
      long savedId = SelectedSupplier.Id;
      Supplier = await _setupRepository.GetSuppliers();
      SelectedSupplier = Supplier.FirstOrDefault(x => x.Id == savedId);
      ShowMessageSuccess(isNew ? "تم إضافة المورد بنجاح" : "تم حفظ بيانات المورد");
    }
    catch (Exception ex)
    {
      ShowMessage(GetErrorMessage(ex));
    }
    finally
    {
      _isSavingSupplier = false;
    }
  }, () => SelectedSupplier != null);

  /// <summary>
  /// Three tokens separate plain, warning and success messages. Whichever subscriber registered for
  /// a token decides how to display it.
  /// </summary>
  private void ShowMessage(string msg) => Messenger.Default.Send(msg, "ShowMessage");
  private void ShowMessageWarning(string msg) => Messenger.Default.Send(msg, "ShowMessageWarning");
  private void ShowMessageSuccess(string msg) => Messenger.Default.Send(msg, "ShowMessageSuccess");

  /// <summary>
  /// Walks to the deepest InnerException, so for wrapped exceptions the user sees the innermost
  /// message rather than the wrapper's.
  /// </summary>
  private static string GetErrorMessage(Exception ex)
  {
    while (ex.InnerException != null) ex = ex.InnerException;
    return ex.Message;
  }

  private SettingsMenu _selectedMenu;
  /// <summary>
  /// The setter raises all six Is*View flags, because each of them is computed from this value.
  /// </summary>
  public SettingsMenu SelectedMenu
  {
    get => _selectedMenu;
    set
    {
      if (_selectedMenu != value)
      {
        _selectedMenu = value;
        RaisePropertyChanged(nameof(SelectedMenu));
        RaisePropertyChanged(nameof(IsBranchView));
        RaisePropertyChanged(nameof(IsEmployeesView));
        RaisePropertyChanged(nameof(IsCustomersView));
        RaisePropertyChanged(nameof(IsCategoriesView));
        RaisePropertyChanged(nameof(IsSuppliersView));
        RaisePropertyChanged(nameof(IsLabelsView));
      }
    }
  }

  public bool IsBranchView => SelectedMenu is SettingsMenu.Branch;
  public bool IsEmployeesView => SelectedMenu is SettingsMenu.Employees;
  public bool IsCustomersView => SelectedMenu is SettingsMenu.Customers;
  public bool IsCategoriesView => SelectedMenu is SettingsMenu.Categories;
  public bool IsSuppliersView => SelectedMenu is SettingsMenu.Suppliers;
  public bool IsLabelsView => SelectedMenu is SettingsMenu.Labels;

  /// <summary>
  /// Holds the branch being edited. Save validation, the logo handling and the choice between add
  /// and update all read and change this same object.
  /// </summary>
  private Branches _branch;
  public Branches Branch
  {
    get => _branch;
    set
    {
      // This is a reference comparison, so assigning the same instance again raises nothing.
      if (_branch != value)
      {
        _branch = value;
        RaisePropertyChanged(nameof(Branch));
      }
    }
  }

  private List<Employees> _employee;
  public List<Employees> Employee
  {
    get => _employee;
    set
    {
      if (_employee != value)
      {
        _employee = value;
        RaisePropertyChanged(nameof(Employee));
      }
    }
  }

  private Employees _selectedEmployee;
  public Employees SelectedEmployee
  {
    get => _selectedEmployee;
    set
    {
      if (_selectedEmployee != value)
      {
        // Order in the setter: notify, refresh the save command's CanExecute, then start the
        // permission load without awaiting it. That load catches its own exceptions.
        _selectedEmployee = value;
        RaisePropertyChanged(nameof(SelectedEmployee));
        _saveEmployeeCommand?.RaiseCanExecuteChanged();
        _ = LoadEmployeePermissionsAsync();
      }
    }
  }

  private List<Customers> _customer;
  public List<Customers> Customer
  {
    get => _customer;
    set
    {
      if (_customer != value)
      {
        _customer = value;
        RaisePropertyChanged(nameof(Customer));
      }
    }
  }

  private Customers _selectedCustomer;
  public Customers SelectedCustomer
  {
    get => _selectedCustomer;
    set
    {
      if (_selectedCustomer != value)
      {
        // Also refreshes SaveCustomerCommand's CanExecute, which depends on this selection being
        // non-null.
        _selectedCustomer = value;
        RaisePropertyChanged(nameof(SelectedCustomer));
        _saveCustomerCommand?.RaiseCanExecuteChanged();
      }
    }
  }

  private List<MainCategories> _category;
  public List<MainCategories> Category
  {
    get => _category;
    set
    {
      if (_category != value)
      {
        _category = value;
        RaisePropertyChanged(nameof(Category));
      }
    }
  }

  private MainCategories _selectedCategory;
  public MainCategories SelectedCategory
  {
    get => _selectedCategory;
    set
    {
      if (_selectedCategory != value)
      {
        // Also refreshes SaveCategoryCommand's CanExecute, which depends on this selection being
        // non-null.
        _selectedCategory = value;
        RaisePropertyChanged(nameof(SelectedCategory));
        _saveCategoryCommand?.RaiseCanExecuteChanged();
      }
    }
  }

  private List<Suppliers> _supplier;
  public List<Suppliers> Supplier
  {
    get => _supplier;
    set
    {
      if (_supplier != value)
      {
        _supplier = value;
        RaisePropertyChanged(nameof(Supplier));
      }
    }
  }

  private Suppliers _selectedSupplier;
  public Suppliers SelectedSupplier
  {
    get => _selectedSupplier;
    set
    {
      if (_selectedSupplier != value)
      {
        // Also refreshes SaveSupplierCommand's CanExecute. Unlike employees, nothing else is
        // loaded on selection.
        _selectedSupplier = value;
        RaisePropertyChanged(nameof(SelectedSupplier));
        _saveSupplierCommand?.RaiseCanExecuteChanged();
      }
    }
  }
}
