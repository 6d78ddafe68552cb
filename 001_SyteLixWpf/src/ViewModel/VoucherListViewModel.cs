/*
 * Holds view-model state for a voucher list. SetSource keeps the full list sorted newest first.
 * Any change to the source, SearchText or Period reruns ApplyFilter, which replaces Items with a
 * new collection and recomputes the count, totals and average over the filtered rows. Picking a
 * voucher calls the callback given to the constructor, and ClearSelection resets the pick without
 * calling it. PartyDebtAnalysis separately turns party balances into debtor and advance totals and
 * a short list of the largest debtors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;

namespace SyteLix.Wpf.ViewModel;

public class VoucherPayOption
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class PeriodOption
{
    public VoucherPeriod Value { get; set; }
    public string Name { get; set; } = "";
}

public class VoucherListState : ObservableObject
{
    /// <summary>قيم طريقة الدفع المحفوظة (1 نقدي، 5 تحويل) منسوخة هنا لتجنب الربط مع هذه المرحلة.</summary>
    private static readonly string CashId = 1.ToString();
    /// <summary>
    /// Payment methods are compared as strings, so only an exact "1" or "5" counts toward the cash
    /// or transfer totals.
    /// </summary>
    private static readonly string TransferId = 5.ToString();

    /// <summary>
    /// Each option pairs a VoucherPeriod value with its display name for the Period filter.
    /// </summary>
    public List<PeriodOption> Periods { get; } = new()
    {
        new PeriodOption { Value = VoucherPeriod.All, Name = "كل الفترات" },
        new PeriodOption { Value = VoucherPeriod.Today, Name = "اليوم" },
        new PeriodOption { Value = VoucherPeriod.Week, Name = "آخر 7 أيام" },
        new PeriodOption { Value = VoucherPeriod.Month, Name = "هذا الشهر" }
    };

    private readonly Action<Voucher>? _onSelected;
    /// <summary>
    /// _all holds the full sorted source; Items only ever holds the filtered view of it.
    /// </summary>
    private List<Voucher> _all = new();
    private ObservableCollection<Voucher> _items = new();
    public ObservableCollection<Voucher> Items
    {
        get => _items;
        // The whole collection is replaced rather than edited, so bindings get one change notice
        // per filter run.
        private set { _items = value; RaisePropertyChanged(); }  // قائمة جديدة → تجديد الواجهة
    }

    private Voucher? _selectedItem;
    public Voucher? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // إعادة تعيين نفس القيمة لا تطلق الحدث
            if (ReferenceEquals(_selectedItem, value)) return;
            // Reselecting the same reference returns early, so clicking the current voucher again
            // does not rerun the callback.
            _selectedItem = value;
            RaisePropertyChanged();

            // Only a non-null selection reaches the callback.
            if (value is not null)
                _onSelected?.Invoke(value);
        }
    }

    /// <summary>
    /// إفراغ التحديد بأمان عند إعادة تحميل القائمة:
    /// يمنع الكائن القديم من إعادة إطلاق الاختيار (تحميل بند محذوف).
    /// </summary>
    public void ClearSelection()
    {
        // The setter is bypassed, so the callback does not run. Picking the same voucher
        // afterwards counts as a change again.
        _selectedItem = null;
        RaisePropertyChanged(nameof(SelectedItem));
    }

    private string _searchText = "";
    /// <summary>نص البحث — مرتبط بنص الواجهة.</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value) return;
            _searchText = value;
            RaisePropertyChanged();
            // Each text change refilters the full list.
            ApplyFilter();
        }
    }

    private VoucherPeriod _period;
    public VoucherPeriod Period
    {
        get => _period;
        set
        {
            if (_period == value) return;
            _period = value;
            RaisePropertyChanged();
            ApplyFilter();
        }
    }

    /// <summary>ملخصات المعروض بعد الفلترة (رقم، إجمالي، نقدي، تحويل، متوسط) + حالة فارغة.</summary>
    public int Count { get; private set; }
    public double Total { get; private set; }
    public double CashTotal { get; private set; }
    public double TransferTotal { get; private set; }
    public double Average { get; private set; }
    /// <summary>
    /// IsEmpty has no setter, so ApplyFilter raises its change notice by name.
    /// </summary>
    public bool IsEmpty => Count == 0;

    public VoucherListState(Action<Voucher>? onSelected) => _onSelected = onSelected;

    /// <summary>مصدر البيانات الكلي: يحدث الفلترة والعدادات وبطاقة الملخص معاً.</summary>
    public void SetSource(IEnumerable<Voucher> vouchers)
    {
        // A null source counts as empty; vouchers on the same date are ordered by number, highest
        // first.
        _all = (vouchers ?? Enumerable.Empty<Voucher>())
            .OrderByDescending(v => v.VoucherDate)
            .ThenByDescending(v => v.VoucherNumber)
            .ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        IEnumerable<Voucher> q = _all;

        // Today is read on each run, so the periods follow the current date.
        var today = DateTime.Today;
        switch (Period)
        {
            case VoucherPeriod.Today:
                q = q.Where(v => v.VoucherDate.Date == today); break;
            case VoucherPeriod.Week:
                // Seven days including today, e.g. today the 10th keeps dates from the 4th; there
                // is no upper bound.
                q = q.Where(v => v.VoucherDate.Date >= today.AddDays(-6)); break;
            case VoucherPeriod.Month:
                q = q.Where(v => v.VoucherDate.Year == today.Year && v.VoucherDate.Month == today.Month); break;
        }

        var kw = SearchText?.Trim() ?? "";
        if (kw.Length > 0)
        {
            // The voucher number match is case-sensitive on its text form, while party name and
            // notes ignore case.
            q = q.Where(v =>
                v.VoucherNumber.ToString().Contains(kw) ||
                (v.PartyName?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (v.Notes?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        var results = q.ToList();
        Items = new ObservableCollection<Voucher>(results);

        Count = results.Count;
        // Average uses the rounded total, e.g. 10.01 over 3 vouchers gives 3.34.
        Total = Math.Round(results.Sum(v => v.Amount), 2);
        // Other payment methods count in Total but in neither split, so cash plus transfer can be
        // less than Total.
        CashTotal = Math.Round(results.Where(v => v.PaymentMethod == CashId).Sum(v => v.Amount), 2);
        TransferTotal = Math.Round(results.Where(v => v.PaymentMethod == TransferId).Sum(v => v.Amount), 2);
        Average = Count > 0 ? Math.Round(Total / Count, 2) : 0;

        RaisePropertyChanged(nameof(Count)); RaisePropertyChanged(nameof(Total));
        RaisePropertyChanged(nameof(CashTotal)); RaisePropertyChanged(nameof(TransferTotal));
        RaisePropertyChanged(nameof(Average)); RaisePropertyChanged(nameof(IsEmpty));
    }
}

/// <summary>
/// ملخص أرصدة العملاء المحسوبة من القيود (عميل.js renderSummaryPills).
/// </summary>
public class PartyDebtAnalysis : ObservableObject
{
    private const int TopCount = 5;   // عدد الصفوف المعروضة من أعلى المديونين

    public double TotalOutstanding { get; private set; }
    public int DebtorsCount { get; private set; }
    public double TotalAdvance { get; private set; }
    public int AdvanceCount { get; private set; }
    public double LargestDebt { get; private set; }
    public string LargestDebtorName { get; private set; } = "-";
    public List<PartyBalanceDto> TopDebtors { get; private set; } = new();
    public bool HasDebtors => DebtorsCount > 0;

    public void Load(IEnumerable<PartyBalanceDto>? balances)
    {
        var all = balances?.ToList() ?? new List<PartyBalanceDto>();
        // Balances under 0.01 in size fall in neither group; a positive balance is a debt and a
        // negative one an advance.
        var debtors = all.Where(b => b.Balance >= 0.01)
                         .OrderByDescending(b => b.Balance)
                         .ToList();
        var creditors = all.Where(b => b.Balance <= -0.01).ToList();

        TotalOutstanding = Math.Round(debtors.Sum(b => b.Balance), 2);
        DebtorsCount = debtors.Count;

        // The sum of negative balances is negated, e.g. -20 and -5.5 give an advance of 25.5.
        TotalAdvance = Math.Round(-creditors.Sum(b => b.Balance), 2);
        AdvanceCount = creditors.Count;

        // Debtors are sorted highest first, so the first entry is the largest; with none, the
        // values fall back to 0 and "-".
        LargestDebt = debtors.FirstOrDefault()?.Balance ?? 0;
        LargestDebtorName = debtors.FirstOrDefault()?.PartyName ?? "-";
        // Keeps at most the first TopCount debtors, in a new list on each load.
        TopDebtors = debtors.Take(TopCount).ToList();

        // The properties have private setters, so each change notice is raised here after all
        // values are set.
        RaisePropertyChanged(nameof(TotalOutstanding));
        RaisePropertyChanged(nameof(DebtorsCount));
        RaisePropertyChanged(nameof(TotalAdvance));
        RaisePropertyChanged(nameof(AdvanceCount));
        RaisePropertyChanged(nameof(LargestDebt));
        RaisePropertyChanged(nameof(LargestDebtorName));
        RaisePropertyChanged(nameof(TopDebtors));
        RaisePropertyChanged(nameof(HasDebtors));
    }
}
