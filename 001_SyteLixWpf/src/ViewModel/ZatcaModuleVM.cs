/*
 * Drives a WPF screen that lists bills from IZatcaRepository, filtered by date range, invoice
 * type, status and keyword, and posts them one at a time through ZatcaService. LoadDataAsync must
 * run first: it reloads the settings, sets IsZatcaConfigured and the filter defaults, and then
 * loads the grid. The load and send commands can run only while IsZatcaConfigured is true and
 * IsBusy is false. The send commands each build a list of ZatcaBillDto rows and pass it to
 * SendBillsAsync, which stores every result through the repository, updates the row in place and
 * refreshes the counters and progress. Messages and the JSON preview go out through the MvvmLight
 * Messenger under string tokens that the view has to listen for.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using SyteLix.Data.Dto;
using SyteLix.Data.Repositories;
using SyteLix.Wpf.Helpers;
using SyteLix.Wpf.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace SyteLix.Wpf.ViewModel;

public class ZatcaModuleVM : ViewModelBase
{
    #region Fields

    private readonly IZatcaRepository _zatcaRepository;
    private readonly ZatcaService _zatcaService;

    #endregion

    #region Propertes

    private RelayCommand _loadBillsCommand;
    private RelayCommand _sendSelectedCommand;
    private RelayCommand _sendAllCommand;
    private RelayCommand _retryFailedCommand;
    private RelayCommand _stopCommand;
    /// <summary>
    /// Set by StopCommand and cleared at the start of each SendBillsAsync run. The loop checks it
    /// only before each bill, so the bill being sent always finishes.
    /// </summary>
    private bool _stopRequested;

    private RelayCommand _selectNotSentCommand;
    private RelayCommand _selectFailedCommand;
    private RelayCommand _clearSelectionCommand;
    private RelayCommand _copyResultCommand;
    private RelayCommand _showJsonCommand;

    /// <summary>
    /// Enables the load and send commands; its setter re-raises CanExecute for them.
    /// </summary>
    private bool _isZatcaConfigured;
    private string _connectionText = "";

    /// <summary>
    /// The earliest date that can be loaded or sent. LoadDataAsync sets it from the settings, and
    /// it stays at today when the configuration is invalid.
    /// </summary>
    public DateTime ZatcaStartDate { get; private set; } = DateTime.Today;
    public string ZatcaUserName { get; private set; } = "";

    private DateTime? _fromDate;
    private DateTime? _toDate;
    private string _searchKeyword;
    private ListOption<ZatcaInvoiceType> _selectedType;
    private ListOption<ZatcaStatus> _selectedStatus;

    private ObservableCollection<ZatcaBillDto> _bills = new();
    private ZatcaBillDto _selectedBill;

    private int _pendingCount;
    private int _failedCount;
    private int _sentCount;
    private int _selectedCount;

    private bool _isBusy;
    private bool _isSending;
    private int _progressValue;
    /// <summary>
    /// Starts at 1, and the setter keeps it at 1 or more, so the progress bar never has a zero
    /// maximum, even for an empty list.
    /// </summary>
    private int _progressMax = 1;
    private string _statusText = "جاهز";

    /// <summary>
    /// LoadDataAsync selects the first entry (All) by default. ListOption.ToString returns the
    /// display name.
    /// </summary>
    public List<ListOption<ZatcaInvoiceType>> Types { get; } = new()
    {
        new("كل الأنواع", ZatcaInvoiceType.All),
        new("فاتورة مبسطة", ZatcaInvoiceType.Simplified),
        new("فاتورة ضريبية", ZatcaInvoiceType.Standard),
        new("مرتجع مبسط", ZatcaInvoiceType.SimplifiedReturn),
        new("مرتجع ضريبي", ZatcaInvoiceType.StandardReturn),
    };

    public List<ListOption<ZatcaStatus>> Statuses { get; } = new()
    {
        new("كل الحالات", ZatcaStatus.All),
        new("غير مرحّلة", ZatcaStatus.NotSent),
        new("بانتظار الترحيل", ZatcaStatus.Pending),
        new("فشل", ZatcaStatus.Failed),
        new("مرحّلة", ZatcaStatus.Sent),
    };

    #endregion

    #region Constructor

    public ZatcaModuleVM(IZatcaRepository zatcaRepository, ZatcaService zatcaService)
    {
        _zatcaRepository = zatcaRepository ?? throw new ArgumentNullException(nameof(zatcaRepository));
        _zatcaService = zatcaService ?? throw new ArgumentNullException(nameof(zatcaService));
    }

    #endregion

    #region Functions

    /// <summary>
    /// Falls back from the full name to the user name and then to an empty string. The result goes
    /// into the sentBy text stored with each send result.
    /// </summary>
    public string CurrentUserName => SessionService.CurrentUser?.FullName ?? SessionService.CurrentUser?.UserName ?? "";

    public async Task LoadDataAsync()
    {
        // Settings are reloaded before they are read, so changes made since the last call take
        // effect here.
        _zatcaService.ReloadSettings();

        var config = _zatcaService.Settings;
        IsZatcaConfigured = config.IsValid;
        ZatcaUserName = config.ZatcaUserName;

        // On invalid settings the grid and counters are cleared and a warning is shown. Because
        // IsZatcaConfigured is now false, every load and send command stays disabled.
        if (!config.IsValid)
        {
            ConnectionText = "✖ " + config.ValidationError;
            Bills = new();
            RefreshCounters();

            StatusText = config.ValidationError ?? "";

            ShowMessageWarning(config.ValidationError ?? "يوجد خطاء في اعدادات الربط مع هيئة الزكاه والدخل");
            return;
        }

        ZatcaStartDate = config.ZatcaDateStart!.Value.Date;
        ConnectionText = $"✔ الربط مفعّل منذ {ZatcaStartDate:yyyy/MM/dd} — {config.ZatcaUserName}";

        // Every call resets the filters to the full range and the All options, so any filters the
        // user set before are lost.
        FromDate = ZatcaStartDate;
        ToDate = DateTime.Today;
        SelectedType = Types[0];
        SelectedStatus = Statuses[0];

        await LoadBillsAsync();
    }

    // ==========================================
    //      load bills
    // ==========================================

    private async Task LoadBillsAsync()
    {
        // Silent re-entry guard: a second load while one is running, or while unconfigured, does
        // nothing.
        if (IsBusy || !IsZatcaConfigured) return;
        IsBusy = true;
        StatusText = "جاري التحميل...";
        try
        {
            // A from-date earlier than ZatcaStartDate is moved up to it and written back to
            // FromDate. For example, a from-date one month before the start date becomes the start
            // date, and the filter box shows that clamped date.
            var from = FromDate ?? ZatcaStartDate;
            if (from < ZatcaStartDate) from = ZatcaStartDate;

            FromDate = from;
            // Null filters fall back to All, a null to-date falls back to today, and the keyword
            // is passed through as it is.
            var rows = await _zatcaRepository.GetBillsAsync(from, ToDate ?? DateTime.Today, SelectedType?.Value ?? ZatcaInvoiceType.All, SelectedStatus?.Value ?? ZatcaStatus.All, SearchKeyword);
            // The collection is replaced rather than refilled, and RefreshCounters then counts
            // over the new collection.
            Bills = new ObservableCollection<ZatcaBillDto>(rows);
            RefreshCounters();

            StatusText = rows.Count == 0 ? "لا توجد فواتير في هذه الفترة" : $"{rows.Count} فاتورة";
        }
        catch (Exception ex)
        {
            StatusText = "خطأ في التحميل";
            ShowMessageError(ex.Message);
        }
        finally
        {
            // Clearing IsBusy also re-raises CanExecute, which re-enables the commands.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Created on first access. Its CanExecute matches the guard at the top of LoadBillsAsync.
    /// </summary>
    public RelayCommand LoadBillsCommand => _loadBillsCommand ??= new RelayCommand(async () => await LoadBillsAsync(), () => !IsBusy && IsZatcaConfigured);

    // ==========================================
    //      Send / retry
    // ==========================================

    public RelayCommand SendSelectedCommand => _sendSelectedCommand ??= new RelayCommand(async () =>
    {
        // Rows that are already Sent are left out even when they are ticked.
        var selected = Bills.Where(x => x.IsSelected && x.Status != ZatcaStatus.Sent).ToList();
        if (!selected.Any())
        {
            ShowMessageWarning("حدد فواتير غير مرحّلة أولاً");
            return;
        }

        await SendBillsAsync(selected);
    }, () => !IsBusy && IsZatcaConfigured);

    public RelayCommand SendAllCommand => _sendAllCommand ??= new RelayCommand(async () =>
    {
        // The confirmation goes straight to MessageBox, not through the Messenger tokens the other
        // messages use.
        if (MessageBox.Show($"سيتم ترحيل كل الفواتير والمرتجعات غير المرحّلة من {ZatcaStartDate:yyyy/MM/dd}.\nمتابعة؟", "ترحيل الكل", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // IsBusy covers only the fetch. The finally clears it even when the catch returns, and
        // SendBillsAsync sets it again afterwards.
        IsBusy = true;
        List<ZatcaBillDto> all;
        try
        {
            // Ignores the on-screen filters: it fetches from ZatcaStartDate to today, all types,
            // NotSent status only, with no keyword.
            all = await _zatcaRepository.GetBillsAsync(ZatcaStartDate, DateTime.Today, ZatcaInvoiceType.All, ZatcaStatus.NotSent, null);
        }
        catch (Exception ex)
        {
            ShowMessageError(ex.Message);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        if (!all.Any())
        {
            ShowMessage("لا توجد فواتير بانتظار الترحيل");
            return;
        }

        // The grid is replaced by the rows about to be sent, so their status changes show live.
        // The rows the filters had loaded are dropped.
        Bills = new ObservableCollection<ZatcaBillDto>(all); // عرضها أثناء الترحيل
        RefreshCounters();
        await SendBillsAsync(all);
    }, () => !IsBusy && IsZatcaConfigured);

    public RelayCommand RetryFailedCommand => _retryFailedCommand ??= new RelayCommand(async () =>
    {
        // Retries every Failed row in the current grid, whether or not it is selected.
        var failed = Bills.Where(x => x.Status == ZatcaStatus.Failed).ToList();
        if (!failed.Any())
        {
            ShowMessage("لا توجد فواتير فاشلة");
            return;
        }

        await SendBillsAsync(failed);
    }, () => !IsBusy && IsZatcaConfigured);

    /// <summary>
    /// Can execute only while IsSending is true.
    /// </summary>
    public RelayCommand StopCommand => _stopCommand ??= new RelayCommand(() =>
    {
        _stopRequested = true; // يتوقف في الفاتورة التالية
        StatusText = "جاري الإيقاف بعد الفاتورة الحالية...";
    }, () => IsSending);

    // ==========================================
    //      The core loop  —  one bill at a time
    // ==========================================

    private async Task SendBillsAsync(List<ZatcaBillDto> list)
    {
        // Re-checks the cached Settings without reloading them, so a send can still be refused
        // after a successful load.
        if (!_zatcaService.Settings.IsValid)
        {
            ShowMessageWarning(_zatcaService.Settings.ValidationError ?? "يوجد خطاء في اعدادات الربط");
            return;
        }

        // Setting both flags disables the load and send commands and enables Stop, through
        // RefreshCommands.
        IsBusy = IsSending = true;
        _stopRequested = false;

        ProgressMax = list.Count;
        ProgressValue = 0;

        int sent = 0, failed = 0, skipped = 0, connectionErrors = 0;
        var errors = new StringBuilder();
        // Stored with every result, and on success shown in the row's Result column.
        var sentBy = "Send By " + CurrentUserName + " (Desktop)";

        try
        {
            // Sends one Kind at a time, oldest bill first within each Kind. The rows are the same
            // objects held in Bills for every caller, so changing a row updates the grid.
            foreach (var row in list.OrderBy(x => x.Kind).ThenBy(x => x.BillDate))
            {
                if (_stopRequested) break;

                // Counts every bill reached, skipped ones included, so the progress bar reaches
                // ProgressMax when the loop runs to the end.
                ProgressValue++;
                StatusText = $"{ProgressValue} / {ProgressMax} — {row.TypeName} رقم {row.BillNumber}";

                // لا ترسل الفواتير مرتين
                if (await _zatcaRepository.IsSentAsync(row.Id, row.Kind))
                {
                    // The store already marks this bill as sent. It is marked Sent locally and
                    // counted as skipped, nothing is sent, and nothing is written back.
                    row.Status = ZatcaStatus.Sent;
                    row.IsSelected = false;
                    skipped++;
                    continue;
                }

                var invoice = await _zatcaRepository.GetInvoiceAsync(row.Id, row.InvoiceType);
                // A missing invoice becomes a failed result from ZatcaService.Fail instead of a
                // send, so it is still stored and counted as a failure.
                var result = invoice == null ? ZatcaService.Fail(row.BillNumber.ToString(), "الفاتورة غير موجودة", false) : await _zatcaService.SendAsync(invoice);

                // The result is stored before the row changes, on success and on failure alike.
                await _zatcaRepository.UpdateZatcaResultAsync(row.Id, row.Kind, result, sentBy);

                if (result.IsSuccess)
                {
                    sent++;
                    // A success resets the run of consecutive connection errors.
                    connectionErrors = 0;

                    row.Status = ZatcaStatus.Sent;
                    row.Result = sentBy;
                    row.UUID = result.UUID;
                    row.SendDate = DateTime.Now;
                    row.IsSelected = false;
                }
                else
                {
                    failed++;
                    row.Status = ZatcaStatus.Failed;
                    row.Result = result.Error;
                    // Each failure adds the error line, the serialized invoice and a separator
                    // line to the text used for the alert email.
                    errors.AppendLine($"{row.TypeName} رقم {row.BillNumber}: {result.Error}");
                    errors.AppendLine(JsonConvert.SerializeObject(invoice));
                    errors.AppendLine(new('-', 40));

                    // 5 أخطاء اتصال متتالية ⇒ يوقف نفسه
                    if (ZatcaService.IsConnectionError(result) && ++connectionErrors >= 5)
                    {
                        // The count goes up only when IsConnectionError is true, because && skips
                        // the ++ otherwise, and only a success resets it. For example, four
                        // connection errors, then some other failure, then one more connection
                        // error makes five and stops the loop.
                        ShowMessageError("توقف الترحيل: لا يوجد اتصال بخادم الربط");
                        break;
                    }
                }

                RefreshCounters();
            }
        }
        catch (Exception ex)
        {
            // An exception ends the loop, but the summary and messages below still run.
            ShowMessageError(ex.Message);
        }
        finally
        {
            // Clears both flags, which re-enables the load and send commands and disables Stop.
            IsBusy = IsSending = false;
            RefreshCounters();
        }

        // The stopped suffix appears because _stopRequested stays set until the next run starts.
        StatusText = $"تم: {sent} | فشل: {failed}" + (skipped > 0 ? $" | مرحّلة مسبقاً: {skipped}" : "") +
                      (_stopRequested ? " — أُوقف" : "");

        // With no failures this shows the success message even when every bill was skipped and
        // sent is 0. Text is added to errors only on failures, so the alert email that follows is
        // sent only when failed is above 0.
        if (failed == 0)
            ShowMessage($"تم ترحيل {sent} فاتورة بنجاح");
        else
            ShowMessageWarning($"تم ترحيل {sent} وفشل {failed} — راجع عمود النتيجة");

        // أي فشل يرسل إيميل تنبيهي
        if (errors.Length > 0)
            await _zatcaService.SendAlertEmailAsync(
                $" مكتبي - خطاء في الترحيل ({failed})",
                $"لشركة {ZatcaUserName} {DateTime.Now:yyyy-MM-dd HH:mm}\n\n{errors}");
    }

    // ==========================================
    //      Selection helpers
    // ==========================================

    public RelayCommand SelectNotSentCommand => _selectNotSentCommand ??= new RelayCommand(() =>
    {
        // Selects every row that is not Sent, which includes Pending rows, and clears the rest.
        foreach (var bill in Bills)
            bill.IsSelected = bill.Status != ZatcaStatus.Sent;

        RefreshCounters();
    });

    public RelayCommand SelectFailedCommand => _selectFailedCommand ??= new RelayCommand(() =>
    {
        // Replaces the current selection with the Failed rows.
        foreach (var bill in Bills)
            bill.IsSelected = bill.Status == ZatcaStatus.Failed;

        RefreshCounters();
    });

    public RelayCommand ClearSelectionCommand => _clearSelectionCommand ??= new RelayCommand(() =>
    {
        foreach (var bill in Bills)
            bill.IsSelected = false;

        RefreshCounters();
    });

    public RelayCommand CopyResultCommand => _copyResultCommand ??= new RelayCommand(() =>
    {
        // Does nothing when no row is selected or its Result is blank.
        if (!string.IsNullOrWhiteSpace(SelectedBill?.Result))
        {
            Clipboard.SetText(SelectedBill.Result);
            ShowMessage("تم النسخ");
        }
    });

    public RelayCommand ShowJsonCommand => _showJsonCommand ??= new RelayCommand(async () =>
    {
        // Fetches the invoice again from the repository rather than using the grid row. It adds
        // header lines with the type, number and last result, then sends the text under the
        // ShowZatcaJson token.
        if (SelectedBill == null) return;
        try
        {
            var invoice = await _zatcaRepository.GetInvoiceAsync(SelectedBill.Id, SelectedBill.InvoiceType);
            var json = JsonConvert.SerializeObject(invoice, Formatting.Indented);
            var note = $"// {SelectedBill.TypeName} رقم {SelectedBill.BillNumber}";
            if (!string.IsNullOrWhiteSpace(SelectedBill.Result))
                note += "\n// آخر نتيجة: " + SelectedBill.Result;

            Messenger.Default.Send(note + "\n\n" + json, "ShowZatcaJson");
        }
        catch (Exception ex)
        {
           ShowMessageError(ex.Message);
        }
    }); 

    private void RefreshCounters()
    {
        // Each count is a full scan of Bills. NotSent rows are not counted separately.
        PendingCount = Bills.Count(x => x.Status == ZatcaStatus.Pending);
        FailedCount = Bills.Count(x => x.Status == ZatcaStatus.Failed);
        SentCount = Bills.Count(x => x.Status == ZatcaStatus.Sent);
        SelectedCount = Bills.Count(x => x.IsSelected);
    }

    public void OnSelectionChanged()
    {
        // Recounts only the selection, leaving the status counters as they are.
        SelectedCount = Bills.Count(x => x.IsSelected);
    }

    // ==========================================
    //   Services
    // ==========================================

    private void ShowMessage(string msg) { Messenger.Default.Send(msg, "ShowMessage"); }
    /// <summary>
    /// These tokens must match the ones the view registers for, or the messages are never shown.
    /// </summary>
    private void ShowMessageWarning(string msg) { Messenger.Default.Send(msg, "ShowMessageWarning"); }
    private void ShowMessageError(string msg) { Messenger.Default.Send(msg, "ShowMessageError"); }

    #endregion

    #region Props

    // --- Zatca status

    public bool IsZatcaConfigured
    {
        get => _isZatcaConfigured;
        set
        {
            // The setter raises the change and refreshes the commands even when the value has not
            // changed.
            _isZatcaConfigured = value;
            RaisePropertyChanged(nameof(IsZatcaConfigured));
            RefreshCommands();
        }
    }

    public string ConnectionText
    {
        get => _connectionText;
        set { _connectionText = value; RaisePropertyChanged(nameof(ConnectionText)); }
    }

    // --- Filters

    public DateTime? FromDate
    {
        get => _fromDate;
        set { _fromDate = value; RaisePropertyChanged(nameof(FromDate)); }
    }

    public DateTime? ToDate
    {
        get => _toDate;
        set { _toDate = value; RaisePropertyChanged(nameof(ToDate)); }
    }

    public string SearchKeyword
    {
        get => _searchKeyword;
        set { _searchKeyword = value; RaisePropertyChanged(nameof(SearchKeyword)); }
    }

    public ListOption<ZatcaInvoiceType> SelectedType
    {
        get => _selectedType;
        set { _selectedType = value; RaisePropertyChanged(nameof(SelectedType)); }
    }

    public ListOption<ZatcaStatus> SelectedStatus
    {
        get => _selectedStatus;
        set { _selectedStatus = value; RaisePropertyChanged(nameof(SelectedStatus)); }
    }

    // --- Grid

    public ObservableCollection<ZatcaBillDto> Bills
    {
        get => _bills;
        set { _bills = value; RaisePropertyChanged(nameof(Bills)); }
    }

    public ZatcaBillDto SelectedBill
    {
        get => _selectedBill;
        set { _selectedBill = value; RaisePropertyChanged(nameof(SelectedBill)); }
    }

    // --- Counters

    public int PendingCount
    {
        get => _pendingCount;
        set { _pendingCount = value; RaisePropertyChanged(nameof(PendingCount)); }
    }

    public int FailedCount
    {
        get => _failedCount;
        set { _failedCount = value; RaisePropertyChanged(nameof(FailedCount)); }
    }

    public int SentCount
    {
        get => _sentCount;
        set { _sentCount = value; RaisePropertyChanged(nameof(SentCount)); }
    }

    public int SelectedCount
    {
        get => _selectedCount;
        set { _selectedCount = value; RaisePropertyChanged(nameof(SelectedCount)); }
    }

    // --- Progress

    public bool IsBusy
    {
        get => _isBusy;
        set { _isBusy = value; RaisePropertyChanged(nameof(IsBusy)); RefreshCommands(); }
    }

    public bool IsSending
    {
        get => _isSending;
        set { _isSending = value; RaisePropertyChanged(nameof(IsSending)); RefreshCommands(); }
    }

    public int ProgressValue
    {
        get => _progressValue;
        set { _progressValue = value; RaisePropertyChanged(nameof(ProgressValue)); }
    }

    public int ProgressMax
    {
        get => _progressMax;
        // Values below 1 are raised to 1; for example, an empty list gives a maximum of 1.
        set { _progressMax = Math.Max(value, 1); RaisePropertyChanged(nameof(ProgressMax)); }
    }

    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; RaisePropertyChanged(nameof(StatusText)); }
    }


    private void RefreshCommands()
    {
        // Re-raises CanExecute for the five commands whose state depends on IsBusy, IsSending or
        // IsZatcaConfigured. Each getter creates its command if it does not exist yet. The
        // selection, copy and JSON commands have no CanExecute and are not listed.
        LoadBillsCommand.RaiseCanExecuteChanged();
        SendSelectedCommand.RaiseCanExecuteChanged();
        SendAllCommand.RaiseCanExecuteChanged();
        RetryFailedCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
    }


    #endregion
}

/// <summary>
/// Pairs a display name with a value for the filter combo boxes. ToString returns the name, so it
/// shows without a display path.
/// </summary>
public class ListOption<T>
{
    public ListOption(string name, T value) { Name = name; Value = value; }
    public string Name { get; }
    public T Value { get; }
    public override string ToString() => Name;
}
