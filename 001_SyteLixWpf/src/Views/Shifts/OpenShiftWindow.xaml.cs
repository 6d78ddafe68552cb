/*
 * Dialog that opens a shift for one employee and branch. It validates the typed opening cash,
 * sends a new ShiftSessionDto to OpenShiftAsync, stores the returned id on it and exposes it as
 * NewShift, with DialogResult true only on success.
 */
using System.Windows;
using SyteLix.Data.Dto;
using SyteLix.Data.Repositories;

namespace SyteLix.Wpf.Views.Shifts;

public partial class OpenShiftWindow : Window
{
    private readonly IShiftSessionRepository _shiftRepository;
    private readonly long _empId;
    private readonly string _empName;
    private readonly long _branchId;
    private readonly string _branchName;

    /// <summary>
    /// Null until a shift has been opened, so callers read it only after ShowDialog returns true.
    /// </summary>
    public ShiftSessionDto? NewShift { get; private set; }

    public OpenShiftWindow(
        IShiftSessionRepository shiftRepository,
        long empId,
        string empName,
        long branchId,
        string branchName)
    {
        InitializeComponent();
        _shiftRepository = shiftRepository;
        _empId = empId;
        _empName = empName;
        _branchId = branchId;
        _branchName = branchName;

        EmpNameText.Text = "الموظف: " + empName;
        OpeningCashTB.Focus();
        OpeningCashTB.SelectAll();
    }

    private void NumberOnly_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Only digits and dots pass as typed text, but a value like "1.2.3" still gets through, so
        // the click handler parses again.
        e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^[0-9.]+$");
    }

    private async void OpenShift_Click(object sender, RoutedEventArgs e)
    {
        // The invariant culture makes the dot the decimal separator. Zero is accepted as an
        // opening balance.
        if (!double.TryParse(OpeningCashTB.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double openingCash) || openingCash < 0)
        {
            ErrorText.Text = "أدخل رصيد افتتاحي صحيح (رقم موجب)";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        var shift = new ShiftSessionDto
        {
            EmpId = _empId,
            EmpName = _empName,
            BranchId = _branchId,
            BranchName = _branchName,
            OpeningCash = openingCash
        };

        // An exception from OpenShiftAsync is caught here and shown in ErrorText, leaving the
        // window open.
        long newId;
        try
        {
            newId = await _shiftRepository.OpenShiftAsync(shift);
        }
        catch (System.Exception ex)
        {
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        // The id returned by the repository is copied onto the DTO, so NewShift carries the stored
        // identity.
        shift.Id = newId;
        NewShift = shift;

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
