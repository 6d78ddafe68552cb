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
    private const double VatRate = 0.15;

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
        Closing += (_, e) => e.Cancel = _busy;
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
            SheetCombo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "تعذر فتح الملف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SheetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _rows.Clear();
        if (_workbook == null || SheetCombo.SelectedItem is not string name) return;
        foreach (var row in ReadRows(_workbook.Worksheet(name)))
            _rows.Add(row);
        UpdateSummary();
    }

    /// <summary>
    /// Rows after the header row: code, name, buy price, sell price, opening quantity, minimum
    /// stock. Empty rows are skipped; a code seen earlier in the sheet is a duplicate.
    /// </summary>
    private static List<ImportRowResult> ReadRows(IXLWorksheet sheet)
    {
        var result = new List<ImportRowResult>();
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in sheet.RowsUsed().Skip(1))
        {
            string Text(int col) => r.Cell(col).GetFormattedString().Trim();
            if (Enumerable.Range(1, 6).All(c => Text(c).Length == 0)) continue;

            var row = new ImportRowResult { RowNumber = r.RowNumber(), ItemCode = Text(1), ItemName = Text(2) };
            var bad = new List<string>();
            row.BuyPrice = Number(Text(3), "سعر الشراء", bad);
            row.SellPrice = Number(Text(4), "سعر البيع", bad);
            row.OpeningQuantity = Number(Text(5), "الرصيد الافتتاحي", bad);
            row.MinStock = Number(Text(6), "حد الطلب", bad);
            if (row.ItemCode.Length == 0) bad.Insert(0, "الكود فارغ");
            if (row.ItemName.Length == 0) bad.Insert(0, "الاسم فارغ");

            if (bad.Count > 0)
            {
                row.Kind = ImportRowKind.Invalid;
                row.Message = string.Join("، ", bad);
            }
            else if (!codes.Add(row.ItemCode))
            {
                row.Kind = ImportRowKind.Duplicate;
                row.Message = "الكود مكرر في الملف";
            }
            result.Add(row);
        }
        return result;
    }

    /// <summary>An empty cell is 0; anything else must be a number of zero or more.</summary>
    private static double Number(string text, string field, List<string> bad)
    {
        if (text.Length == 0) return 0;
        if (double.TryParse(text.Replace('٫', '.').Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0)
            return v;
        bad.Add(field + " غير صحيح");
        return 0;
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var ready = _rows.Where(r => r.Kind == ImportRowKind.Ready).ToList();
        if (ready.Count == 0) return;

        SetBusy(true);
        Progress.Maximum = ready.Count;
        Progress.Value = 0;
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
            await ImportAsync(ready, progress);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task ImportAsync(List<ImportRowResult> rows, IProgress<ImportStep> progress)
    {
        int done = 0;
        foreach (var row in rows)
        {
            progress.Report(new ImportStep { Row = row, Kind = ImportRowKind.Processing, Done = done });
            ImportRowKind kind;
            string message = null;
            try
            {
                var item = await _repository.GetLocalItemByCodeAsync(row.ItemCode);
                kind = item == null ? ImportRowKind.Added : ImportRowKind.Updated;
                item ??= NewItem(row);
                item.ItemName = row.ItemName;
                item.DisplayBuyPrice = row.BuyPrice;
                ApplyBuyPriceTax(item);
                item.DisplaySellPrice = row.SellPrice;
                item.OpeningQuantity = row.OpeningQuantity;
                item.MinStock = row.MinStock;
                if (!await _repository.SaveLocalItemAsync(item))
                {
                    kind = ImportRowKind.Failed;
                    message = "لم يُحفظ الصنف";
                }
                else
                {
                    AnyChangesImported = true;
                }
            }
            catch (Exception ex)
            {
                kind = ImportRowKind.Failed;
                message = ex.GetBaseException().Message;
            }
            progress.Report(new ImportStep { Row = row, Kind = kind, Message = message, Done = ++done });
        }
    }

    /// <summary>A new item as the items screen makes one: taxed, tax included, stock kept.</summary>
    private LocalStockItemDto NewItem(ImportRowResult row) => new()
    {
        GId = Guid.NewGuid(),
        ItemCode = row.ItemCode,
        IsSellTaxApplied = true,
        IsSellTaxIncluded = true,
        IsBuyTaxApplied = true,
        IsBuyTaxIncluded = true,
        IsStockRequired = true,
        DefaultQuantityInSell = 1,
        PackagePieces = 1,
        CurrentQuantity = row.OpeningQuantity,
        CreatedAt = DateTime.Now,
        BranchId = _branch?.Id ?? 0,
        StoreId = _branch?.StoreId ?? 0,
        BranchName = _branch?.BranchName ?? string.Empty,
        StoreName = _branch?.StoreName ?? string.Empty,
        Year = _branch?.CurrentYear ?? DateTime.Now.Year
    };

    /// <summary>The buy price with and without tax, by the item's buy-tax flags.</summary>
    private static void ApplyBuyPriceTax(LocalStockItemDto item)
    {
        double price = item.DisplayBuyPrice;
        item.BuyPriceNoTax = !item.IsBuyTaxApplied || !item.IsBuyTaxIncluded ? price : Math.Round(price / (1 + VatRate), 4);
        item.BuyPriceWithTax = item.IsBuyTaxApplied && !item.IsBuyTaxIncluded ? Math.Round(price * (1 + VatRate), 4) : price;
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
