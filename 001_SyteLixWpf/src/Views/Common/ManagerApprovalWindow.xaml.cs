/*
 * A modal dialog takes a supervisor password and passes it to a caller-supplied async check. When
 * the check succeeds, it copies the approver's id and name into its properties and closes with
 * DialogResult true. Failed or throwing checks count toward MaxAttempts, and reaching that limit
 * shows a warning and closes with DialogResult false. While a check runs, the busy state disables
 * the inputs and blocks closing. ApprovalRequest and ApprovalRow supply the title, hint, detail
 * rows and optional total shown, and ApproverCheckResult carries each check's outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace SyteLix.Wpf.Views.Common;

/// <summary>
/// Asks a supervisor for their password to approve an operation; the
/// operation is cancelled after too many failed attempts.
/// </summary>
public partial class ManagerApprovalWindow : Window
{
    /// <summary>
    /// Failures allowed before the dialog gives up: with 3, the first failure reports 2 remaining,
    /// the second 1, and the third closes the dialog.
    /// </summary>
    public const int MaxAttempts = 3;

    private readonly Func<string, Task<ApproverCheckResult>> _verify;
    private int _failedAttempts;
    /// <summary>
    /// True only while _verify is being awaited, so a second click cannot start a parallel check
    /// and the Closing handler can refuse to close mid-check.
    /// </summary>
    private bool _isBusy;

    /// <summary>Id of the supervisor who approved.</summary>
    public long ApproverId { get; private set; }

    /// <summary>Name of the supervisor who approved.</summary>
    public string? ApproverName { get; private set; }

    public ManagerApprovalWindow(ApprovalRequest? request, Func<string, Task<ApproverCheckResult>> verify)
    {
        InitializeComponent();
        // Without a verifier approval could never succeed, so a null one fails at construction.
        _verify = verify ?? throw new ArgumentNullException(nameof(verify));
        // A null request becomes an empty one, so the default title and hint appear and the rows
        // list is empty.
        request ??= new ApprovalRequest();

        txtTitle.Text = string.IsNullOrWhiteSpace(request.Title) ? "هذه العملية تحتاج موافقة مشرف" : request.Title;
        txtHint.Text = string.IsNullOrWhiteSpace(request.Hint) ? "يُدخل المشرف كلمة السر الخاصة به لاعتماد العملية." : request.Hint;
        rowsList.ItemsSource = request.Rows;

        if (request.Total.HasValue)
        {
            txtTotalLabel.Text = request.TotalLabel ?? "الإجمالي";
            // Formats with two decimals and group separators of the current culture, e.g. 1234.5
            // becomes "1,234.50" before the currency sign.
            txtTotal.Text = $"{request.Total.Value:N2} ﷼";
        }
        else
        {
            totalBox.Visibility = Visibility.Collapsed;
        }

        Loaded += (_, _) => txtPass.Focus();
        Closing += (_, e) =>
        {
            // Cancels any close, including the title-bar button, while a check is pending, so its
            // result never arrives after the window is gone.
            if (_isBusy) e.Cancel = true;
        };
    }

    private async void BtnApprove_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy) return;

        var password = txtPass.Password ?? "";
        if (password.Length == 0)
        {
            ShowError("أدخل كلمة سر المشرف");
            txtPass.Focus();
            return;
        }

        SetBusy(true);
        ApproverCheckResult? result;
        try
        {
            result = await _verify(password);
        }
        catch (Exception ex)
        {
            // An exception from the check becomes a failed result, so it uses up an attempt and
            // its message is shown like any other error.
            result = ApproverCheckResult.Fail("تعذّر التحقق: " + ex.Message);
        }
        finally
        {
            // Runs whether the check returned or threw, so the controls are re-enabled before the
            // result is handled.
            SetBusy(false);
        }

        // A null result from the verifier falls through and counts as a failure.
        if (result != null && result.Success)
        {
            ApproverId = result.ApproverId;
            ApproverName = result.ApproverName;
            // Setting DialogResult on a window opened with ShowDialog closes it and returns true
            // to the caller.
            DialogResult = true;
            return;
        }

        _failedAttempts++;
        // The password is cleared after every failure, so each attempt is typed fresh.
        txtPass.Clear();
        if (_failedAttempts >= MaxAttempts)
        {
            MessageBox.Show(this, "تم تجاوز عدد المحاولات المسموح، وأُلغيت العملية.", "تم الإلغاء",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            DialogResult = false;
            return;
        }

        // Shows the check's own error if it gave one, otherwise the default message, followed by
        // the attempts still left.
        ShowError($"{result?.Error ?? "كلمة السر غير صحيحة"} — المحاولات المتبقية: {MaxAttempts - _failedAttempts}");
        txtPass.Focus();
    }

    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        btnApprove.IsEnabled = !busy;
        btnCancel.IsEnabled = !busy;
        txtPass.IsEnabled = !busy;
        btnApprove.Content = busy ? "جارٍ التحقق..." : "✔  اعتماد";
    }

    private void ShowError(string message)
    {
        txtError.Text = message;
        errorBox.Visibility = Visibility.Visible;
    }
}

/// <summary>What the approval dialog shows: title, hint, detail rows and an optional total.</summary>
public class ApprovalRequest
{
    public string? Title { get; set; }
    public string? Hint { get; set; }
    public string? TotalLabel { get; set; }
    public double? Total { get; set; }
    public List<ApprovalRow> Rows { get; set; } = new List<ApprovalRow>();
}

/// <summary>One label/value line in the approval dialog.</summary>
public class ApprovalRow
{
    public ApprovalRow(string label, string value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }
    public string Value { get; }
}

/// <summary>Summary of a return awaiting supervisor approval.</summary>
public class ReturnApprovalSummary
{
    public string? ReturnType { get; set; }
    public int ItemsCount { get; set; }
    public double Quantity { get; set; }
    public double Discount { get; set; }
    public double Total { get; set; }
    public string? RefundMethod { get; set; }
}

/// <summary>Outcome of checking a supervisor's password.</summary>
public class ApproverCheckResult
{
    public bool Success { get; private set; }
    public long ApproverId { get; private set; }
    public string? ApproverName { get; private set; }
    public string? Error { get; private set; }

    public static ApproverCheckResult Ok(long id, string name) =>
        new ApproverCheckResult { Success = true, ApproverId = id, ApproverName = name };

    public static ApproverCheckResult Fail(string error) =>
        new ApproverCheckResult { Success = false, Error = error };
}
