/*
 * Window that closes one given open shift and reports the cash difference. The constructor starts
 * an async load of the shift's sales summary, which fills the labels and is passed to the shift
 * DTO through ApplySummary before its ExpectedClosingCash is shown. Each edit of the counted-cash
 * box then recomputes actual minus expected and enables the confirm button only for a parseable
 * amount. Confirming asks again when the two differ, writes the count and notes onto the DTO and
 * calls CloseShiftAsync, and the window returns DialogResult true only after that call succeeds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SyteLix.Data.Dto;
using SyteLix.Data.Repositories;
using SyteLix.Data.Repositories.@interface.ReportInterface;

namespace SyteLix.Wpf.Views.Shifts;

/// <summary>
/// Screen for closing a <b>specific</b> open shift: shows the shift's sales summary, asks for
/// the physically counted cash, computes expected vs. actual and the over/short difference, then
/// closes the shift. The caller decides which shift is closed.
/// </summary>
public partial class CloseShiftWindow : Window
{
    private readonly IShiftSessionRepository _shiftRepository;
    private readonly ISalesReportRepository _salesReportRepository;
    private readonly ShiftSessionDto _shift;
    /// <summary>
    /// Stays false until the summary is applied, so TextChanged events raised before then,
    /// including clearing the box, leave the difference display alone.
    /// </summary>
    private bool _isLoaded;

    public CloseShiftWindow(
        IShiftSessionRepository shiftRepository,
        ISalesReportRepository salesReportRepository,
        ShiftSessionDto shift)
    {
        InitializeComponent();
        _shiftRepository = shiftRepository;
        _salesReportRepository = salesReportRepository;
        _shift = shift;

        // Not awaited: the window can appear before the values arrive, and load errors are shown
        // by the method itself.
        LoadShiftSummaryAsync();
    }

    /// <summary>
    /// N2 in the current culture, e.g. 1234.5 becomes "1,234.50 ريال" where the culture groups
    /// thousands with commas.
    /// </summary>
    private static string Money(double v) => $"{v:N2} ريال";

    private async void LoadShiftSummaryAsync()
    {
        try
        {
            ShiftInfoText.Text = $"وردية #{_shift.Id} - {_shift.EmpName} - فُتحت {_shift.OpenDate:yyyy-MM-dd HH:mm}";

            var summary = await _salesReportRepository.GetShiftSalesSummaryAsync(_shift.Id);
            // ApplySummary must run before ExpectedClosingCash is read below, and UpdateDifference
            // relies on that value too.
            _shift.ApplySummary(summary);

            SalesCountText.Text = summary.TotalCount.ToString();
            CashSalesText.Text = Money(summary.CashAmount);
            MadaSalesText.Text = Money(summary.MadaAmount);
            AjelSalesText.Text = Money(summary.AjelAmount);
            TotalSalesText.Text = Money(summary.TotalAmount);
            CashReturnsText.Text = $"{Money(summary.CashReturnsAmount)} ({summary.CashReturnsCount})";
            MadaReturnsText.Text = $"{Money(summary.MadaReturnsAmount)} ({summary.MadaReturnsCount})";
            AjelReturnsText.Text = $"{Money(summary.AjelReturnsAmount)} ({summary.AjelReturnsCount})";
            // The row for these returns appears only when their amount is above zero.
            AjelReturnsRow.Visibility = summary.AjelReturnsAmount > 0 ? Visibility.Visible : Visibility.Collapsed;
            NetSalesText.Text = Money(summary.NetSales);

            OpeningCashText.Text = Money(_shift.OpeningCash);
            CashInText.Text = "+ " + Money(summary.CashAmount);
            CashOutText.Text = "− " + Money(summary.CashReturnsAmount);
            ExpectedCashText.Text = Money(_shift.ExpectedClosingCash);

            ActualCashTB.Text = "";
            _isLoaded = true;
            // Called explicitly because clearing the box above happened while _isLoaded was still
            // false.
            UpdateDifference();
            ActualCashTB.Focus();
        }
        catch (Exception ex)
        {
            // After a failed load _isLoaded stays false, so typing in the box changes nothing in
            // the difference display.
            MessageBox.Show("خطأ أثناء تحميل ملخص الوردية: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ActualCashTB_TextChanged(object sender, TextChangedEventArgs e) => UpdateDifference();

    /// <summary>
    /// Shows a prompt, an invalid-number message, a match, a surplus or a shortage. For example,
    /// expected 500.00 and counted 498.5 give diff −1.50, which shows a shortage of 1.50.
    /// </summary>
    private void UpdateDifference()
    {
        if (!_isLoaded) return;

        if (string.IsNullOrWhiteSpace(ActualCashTB.Text))
        {
            SetDifference("أدخل المبلغ بعد عدّ الدرج", System.Windows.Media.Color.FromRgb(148, 163, 184));
            ConfirmButton.IsEnabled = false;
            return;
        }

        // A leading minus sign still parses here. The click handler rejects negative amounts.
        if (!TryParseMoney(ActualCashTB.Text, out double actual))
        {
            SetDifference("أدخل رقم صحيح", System.Windows.Media.Color.FromRgb(230, 64, 64));
            ConfirmButton.IsEnabled = false;
            return;
        }

        ConfirmButton.IsEnabled = true;
        double diff = Math.Round(actual - _shift.ExpectedClosingCash, 2);

        // Differences under half a cent count as an exact match, which absorbs floating-point
        // residue left after rounding.
        if (Math.Abs(diff) < 0.005)
            SetDifference("✔ مطابق تمامًا", System.Windows.Media.Color.FromRgb(31, 182, 160));
        else if (diff > 0)
            SetDifference($"زيادة {diff:N2} ريال", System.Windows.Media.Color.FromRgb(245, 158, 11));
        else
            SetDifference($"عجز {Math.Abs(diff):N2} ريال", System.Windows.Media.Color.FromRgb(230, 64, 64));
    }

    private void SetDifference(string text, System.Windows.Media.Color color)
    {
        DifferenceText.Text = text;
        DifferenceBorder.Background = new System.Windows.Media.SolidColorBrush(color);
    }

    private async void CloseShift_Click(object sender, RoutedEventArgs e)
    {
        // The amount is parsed again instead of relying on the button state, and negative counts
        // are refused.
        if (!TryParseMoney(ActualCashTB.Text, out double actual) || actual < 0)
        {
            MessageBox.Show("أدخل قيمة الكاش الفعلي بشكل صحيح", "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        double diff = Math.Round(actual - _shift.ExpectedClosingCash, 2);
        if (Math.Abs(diff) >= 0.005)
        {
            var confirm = MessageBox.Show(
                $"فيه فرق قدره {Math.Abs(diff):N2} ريال ({(diff > 0 ? "زيادة" : "عجز")}).\nهل تأكد الإغلاق؟",
                "تأكيد وجود فرق",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
        }

        // Disabled while the save is awaited so a second click can't submit the close twice; the
        // catch re-enables it.
        ConfirmButton.IsEnabled = false;
        try
        {
            // The DTO is updated before the call and keeps these values even if closing fails.
            _shift.ActualClosingCash = actual;
            _shift.Notes = NotesTB.Text;

            await _shiftRepository.CloseShiftAsync(_shift);

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ConfirmButton.IsEnabled = true;
            MessageBox.Show("خطأ أثناء إغلاق الوردية: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Parses a money string tolerant of an Arabic/Persian keyboard (Arabic-Indic «٠١٢٣…» and
    /// Eastern Arabic-Indic «۰۱۲۳…» digits, Arabic decimal separator «٫» / thousands «٬»).
    /// </summary>
    private static bool TryParseMoney(string input, out double value)
    {
        // Arabic digits and separators are mapped to ASCII, commas and grouping characters are
        // dropped, and the rest is parsed with the invariant culture. For example, "١٢٫٥" becomes
        // "12.5" and parses to 12.5, and "1,234.56" becomes "1234.56".
        value = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var sb = new System.Text.StringBuilder();
        string s = input.Trim();
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];

            if (ch >= '\u0660' && ch <= '\u0669') { sb.Append((char)('0' + (ch - '\u0660'))); continue; } // Arabic-Indic digits
            if (ch >= '\u06F0' && ch <= '\u06F9') { sb.Append((char)('0' + (ch - '\u06F0'))); continue; } // Eastern Arabic-Indic digits
            if (ch == '\u066B') { sb.Append('.'); continue; } // Arabic decimal separator «٫»

            switch (ch)
            {
                case ',':   // thousands separator — Money() formats the shown value as "1,234.56"
                case '\u066C': // Arabic thousands separator «٬» (from an Arabic keyboard)
                    continue;
                case ' ': // narrow grouping space
                    continue;
                default:
                    sb.Append(ch);
                    break;
            }
        }

        return double.TryParse(sb.ToString(),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
    }
}
