using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;

namespace SyteLix.Wpf.Views.Stock;

/// <summary>
/// What ImportItemsWindow runs, apart from the window: reading the sheet's rows and saving them.
/// </summary>
internal static class ItemsExcelImport
{
    /// <summary>
    /// Rows after the header row: code, name, buy price, sell price, opening quantity, minimum
    /// stock. Empty rows are skipped; a code seen earlier in the sheet is a duplicate.
    /// </summary>
    public static List<ImportRowResult> ReadRows(IXLWorksheet sheet)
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
        if (double.TryParse(text.Replace('٫', '.').Replace(",", "").Replace("٬", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0)
            return v;
        bad.Add(field + " غير صحيح");
        return 0;
    }

    /// <summary>
    /// Saves the rows one by one: an item with the row's code is updated, any other is added.
    /// True once at least one item was added or updated.
    /// </summary>
    public static async Task<bool> ImportAsync(IStockItemRepository repository, Branches branch,
        List<ImportRowResult> rows, IProgress<ImportStep> progress)
    {
        int done = 0;
        bool any = false;
        foreach (var row in rows)
        {
            progress.Report(new ImportStep { Row = row, Kind = ImportRowKind.Processing, Done = done });
            ImportRowKind kind;
            string message = null;
            try
            {
                var item = await repository.GetLocalItemByCodeAsync(row.ItemCode);
                kind = item == null ? ImportRowKind.Added : ImportRowKind.Updated;
                item ??= NewItem(row);
                // The current branch's store, branch and year, as the items screen saves them.
                item.BranchId = branch?.Id ?? 0;
                item.StoreId = branch?.StoreId ?? 0;
                item.BranchName = branch?.BranchName ?? string.Empty;
                item.StoreName = branch?.StoreName ?? string.Empty;
                item.Year = branch?.CurrentYear ?? DateTime.Now.Year;
                item.ItemName = row.ItemName;
                item.DisplayBuyPrice = row.BuyPrice;
                SyteLix.Wpf.ViewModel.ItemsModuleVM.ApplyBuyPriceTax(item);
                item.DisplaySellPrice = row.SellPrice;
                item.OpeningQuantity = row.OpeningQuantity;
                item.MinStock = row.MinStock;
                if (!await repository.SaveLocalItemAsync(item))
                {
                    kind = ImportRowKind.Failed;
                    message = "لم يُحفظ الصنف";
                }
                else
                {
                    any = true;
                }
            }
            catch (Exception ex)
            {
                kind = ImportRowKind.Failed;
                message = ex.GetBaseException().Message;
            }
            progress.Report(new ImportStep { Row = row, Kind = kind, Message = message, Done = ++done });
        }
        return any;
    }

    /// <summary>A new item as the items screen makes one: taxed, tax included, stock kept.</summary>
    private static LocalStockItemDto NewItem(ImportRowResult row) => new()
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
        CreatedAt = DateTime.Now
    };
}
