using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Microsoft.Win32;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;

namespace SyteLix.Wpf.Views.Stock;

/// <summary>
/// استيراد الأصناف من ملف Excel: اختيار الورقة، قراءة الكود والاسم والأسعار والرصيد الافتتاحي وحد الطلب،
/// عرض الصفوف بحالتها، ثم حفظها صفًا صفًا (الموجود بنفس الكود يُحدَّث والجديد يُضاف).
/// </summary>
public partial class ImportItemsWindow : Window
{
    private readonly IStockItemRepository _repository;
    private readonly Branches _branch;
    private readonly ObservableCollection<ImportRowResult> _rows = new();
    private XLWorkbook _workbook;
    private bool _busy;

    /// <summary>True once at least one item was added or updated.</summary>
    public bool AnyChangesImported { get; private set; }

    public ImportItemsWindow(IStockItemRepository repository, Branches branch)
    {
        InitializeComponent();
        _repository = repository;
        _branch = branch;
        RowsGrid.ItemsSource = _rows;
        // Closing is refused while an import is running, so the window cannot go away mid-save.
        Closing += (_, e) => e.Cancel = _busy;
        // The workbook is held open for sheet switching and is released only when the window
        // closes.
        Closed += (_, _) => _workbook?.Dispose();
    }

    private void PickFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "اختيار ملف الأصناف", Filter = "ملفات Excel (*.xlsx)|*.xlsx" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            _workbook?.Dispose();
            // Read from a copy of the bytes, so a file still open in Excel can be read.
            _workbook = new XLWorkbook(new MemoryStream(File.ReadAllBytes(dialog.FileName)));
            FileText.Text = dialog.FileName;
            SheetCombo.ItemsSource = _workbook.Worksheets.Select(w => w.Name).ToList();
            // Selecting the first sheet raises SelectionChanged, which reads that sheet into the
            // grid.
            SheetCombo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "تعذر فتح الملف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SheetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The grid is cleared first, so a missing workbook or selection leaves it empty.
        _rows.Clear();
        if (_workbook == null || SheetCombo.SelectedItem is not string name) return;
        foreach (var row in ItemsExcelImport.ReadRows(_workbook.Worksheet(name)))
            _rows.Add(row);
        UpdateSummary();
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        // Only Ready rows are sent. Invalid and duplicate rows keep their status and stay in the
        // grid.
        var ready = _rows.Where(r => r.Kind == ImportRowKind.Ready).ToList();
        if (ready.Count == 0) return;

        SetBusy(true);
        Progress.Maximum = ready.Count;
        Progress.Value = 0;
        // The Progress is created on the UI thread, so each report runs there and can update the
        // row, the bar and the summary.
        var progress = new Progress<ImportStep>(step =>
        {
            step.Row.Kind = step.Kind;
            step.Row.Message = step.Message;
            Progress.Value = step.Done;
            RowsGrid.ScrollIntoView(step.Row);
            UpdateSummary();
        });
        try
        {
            // OR-ing keeps a true from an earlier import when a later one changes nothing.
            AnyChangesImported |= await ItemsExcelImport.ImportAsync(_repository, _branch, ready, progress);
        }
        finally
        {
            // In finally, so the buttons and closing come back even if the import throws.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BtnPick.IsEnabled = !busy;
        SheetCombo.IsEnabled = !busy;
        BtnClose.IsEnabled = !busy;
        BtnImport.IsEnabled = !busy && _rows.Any(r => r.Kind == ImportRowKind.Ready);
    }

    private void UpdateSummary()
    {
        BtnImport.IsEnabled = !_busy && _rows.Any(r => r.Kind == ImportRowKind.Ready);
        SummaryText.Text = $"الصفوف: {_rows.Count} — جاهز: {_rows.Count(r => r.Kind == ImportRowKind.Ready)}" +
                           $" — أُضيف: {_rows.Count(r => r.Kind == ImportRowKind.Added)}" +
                           $" — تحدّث: {_rows.Count(r => r.Kind == ImportRowKind.Updated)}" +
                           $" — مشاكل: {_rows.Count(r => r.IsProblem)}";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
