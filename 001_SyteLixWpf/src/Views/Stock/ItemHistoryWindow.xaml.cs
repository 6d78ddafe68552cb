/*
 * Shows the stock movement history of one item in a grid, with totals, and lets the user filter it
 * by date range. When the window loads, LoadAsync asks the repository for the item's movements and
 * turns each one into an ItemHistoryRow. ItemHistoryRow adds a row number, a type label, a
 * reference text and colours that are cached per hex string. The rows are bound to the grid, and
 * UpdateTotals fills the summary boxes. The filter buttons call LoadAsync again; the end date
 * passed is the day after the picked date, so the picked day is included. If loading fails, the
 * grid and totals are cleared and the message shown includes the current connection string.
 */
using SyteLix.Data.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace SyteLix.Wpf.Views.Stock
{
    public partial class ItemHistoryWindow : Window
    {
        private readonly IStockItemRepository _repository;
        private readonly long _itemId;

        public ItemHistoryWindow(
            IStockItemRepository repository,
            long itemId,
            string itemCode,
            string itemName,
            double currentQuantity)
        {
            InitializeComponent();

            // A null repository fails here at construction, not later when loading.
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _itemId = itemId;

            Title = "حركة الصنف - " + itemName;
            TxtItemName.Text = itemName ?? "";
            RunItemCode.Text = itemCode ?? "";
            // The "0.##" format gives at most two decimals and drops trailing zeros: 12.50 shows
            // as "12.5" and 3.0 shows as "3".
            TxtCurrentQty.Text = currentQuantity.ToString("0.##");

            // The first load has no range, so it asks for the item's whole history.
            Loaded += async (_, _) => await LoadAsync();
        }

        // =========================================================
        // تحميل الحركات من السيرفر (الجدول الموحد StockMovements)
        // from/to يمكن تكونان null = كل الحركات منذ بداية السجل.
        // =========================================================
        private async Task LoadAsync(DateTime? from = null, DateTime? to = null)
        {
            // The status is reset and the empty-message box hidden before the query, so a message
            // from an earlier load doesn't stay on screen.
            TxtStatus.Text = "جار تحميل الحركات...";
            TxtEmpty.Visibility = Visibility.Collapsed;

            try
            {
                var movements = await _repository.GetItemHistoryAsync(_itemId, from, to);

                // Row numbers start at 1 and follow the order the repository returns.
                var rows = movements
                    .Select((m, i) => ItemHistoryRow.From(m, i + 1))
                    .ToList();

                // A new list replaces the previous ItemsSource, and the totals are recomputed from
                // these same rows.
                HistoryGrid.ItemsSource = rows;
                UpdateTotals(rows);

                if (rows.Count == 0)
                {
                    // When the grid is empty, the message depends on whether any date bound was
                    // given.
                    TxtEmpty.Text = (from.HasValue || to.HasValue)
                        ? "لا توجد حركات على الصنف في هذه الفترة"
                        : "لا توجد حركات مسجّلة على هذا الصنف بعد";
                    TxtEmpty.Visibility = Visibility.Visible;
                    TxtStatus.Text = "";
                }
                else
                {
                    TxtStatus.Text = (!from.HasValue && !to.HasValue)
                        ? "كل الحركات من بداية السجل"
                        : $"الحركات من {from:yyyy/MM/dd} إلى {to?.AddDays(-1):yyyy/MM/dd}";
                    // Brings the last returned row into view.
                    HistoryGrid.ScrollIntoView(rows[rows.Count - 1]);
                }
            }
            catch (Exception ex)
            {
                HistoryGrid.ItemsSource = null;
                UpdateTotals(new List<ItemHistoryRow>());
                // Goes to the innermost exception, because the database message sits inside
                // wrapper exceptions. Both known wordings for a missing table are checked: "no
                // such table" and "Invalid object name".
                Exception inner = ex;
                while (inner.InnerException != null) inner = inner.InnerException;
                string msg = inner.Message;
                bool tableMissing =
                    msg.Contains("no such table", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("Invalid object name", StringComparison.OrdinalIgnoreCase);
                string connInfo = SyteLix.WPF.App.CurrentConnectionString;
                // A missing movements table gets its own message that names the active connection.
                // Any other error shows the raw message together with the connection.
                TxtEmpty.Text = tableMissing
                    ? "جدول سجل الحركة (StockMovements) غير موجود في القاعدة اللي البرنامج شغّال عليها:\n"
                        + connInfo
                        + "\n\nشغّل سكربت التحديث على نفس هذي القاعدة ثم افتح الشاشة مرة ثانية."
                    : "تعذر تحميل حركة الصنف:\n" + msg + "\n\nالقاعدة: " + connInfo;
                TxtEmpty.Visibility = Visibility.Visible;
                TxtStatus.Text = "";
            }
        }

        // إجماليات آمنة (حتى لو القائمة فاضية نعرض شرطة بدل ما ينهار التطبيق)
        private void UpdateTotals(List<ItemHistoryRow> rows)
        {
            // Safe on an empty list: the count and sums come out as 0, and the last balance shows
            // "-".
            TxtCount.Text = rows.Count.ToString();
            TxtTotalIn.Text = rows.Sum(r => r.QtyIn).ToString("0.##");
            TxtTotalOut.Text = rows.Sum(r => r.QtyOut).ToString("0.##");
            // ^1 is the last row, so the balance shown is the BalanceAfter of the last row as
            // returned.
            TxtLastBalance.Text = rows.Count > 0
                ? rows[^1].BalanceAfter.ToString("0.##")
                : "-";
        }

        private async void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            DateTime? from = DpFrom.SelectedDate?.Date;
            // The end bound is exclusive: picking day D as "to" sends D+1, so all of day D is
            // included. Times are dropped with .Date.
            DateTime? to = DpTo.SelectedDate?.Date.AddDays(1);

            // Picking the same day for both dates is allowed, because from = D is less than to =
            // D+1. A start of D+1 with an end of D gives from = to = D+1, which is rejected.
            if (from.HasValue && to.HasValue && from >= to)
            {
                MessageBox.Show("تاريخ البداية لازم يكون قبل تاريخ النهاية",
                    "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await LoadAsync(from, to);
        }

        private async void BtnAll_Click(object sender, RoutedEventArgs e)
        {
            // The pickers are cleared so that a later filter click doesn't reuse old dates.
            DpFrom.SelectedDate = null;
            DpTo.SelectedDate = null;
            await LoadAsync();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }

    /// <summary>
    /// Display model for one grid row, built only through From. The Text properties show zero as a
    /// blank cell.
    /// </summary>
    public sealed class ItemHistoryRow
    {
        public int RowNo { get; set; }
        public DateTime MoveDate { get; set; }
        public string MoveTypeName { get; set; } = "";
        public Brush TypeBackground { get; set; } = Brushes.Transparent;
        public Brush TypeForeground { get; set; } = Brushes.Black;
        public string RefDisplay { get; set; } = "";
        public double QtyIn { get; set; }
        public double QtyOut { get; set; }
        public double BalanceBefore { get; set; }
        public double BalanceAfter { get; set; }
        public double UnitPrice { get; set; }
        public string Notes { get; set; } = "";
        public string CreatedBy { get; set; } = "";

        // في السيرفر/الجدول الموحد الخلية الفارغة تعني ضمنياً صفر
        public string QtyInText => QtyIn == 0 ? "" : QtyIn.ToString("0.##");
        public string QtyOutText => QtyOut == 0 ? "" : QtyOut.ToString("0.##");
        public string UnitPriceText => UnitPrice == 0 ? "" : UnitPrice.ToString("0.##");

        // تحويل السطر الخام من الجدول الموحد
        public static ItemHistoryRow From(StockMovementDto m, int rowNo)
        {
            (Brush bg, Brush fg) = TypeColors((StockMoveType)m.MoveType);
            // If the server sends no type name, a name is taken from StockHistory for the numeric
            // MoveType.
            return new ItemHistoryRow
            {
                RowNo = rowNo,
                MoveDate = m.MoveDate,
                MoveTypeName = string.IsNullOrWhiteSpace(m.MoveTypeName)
                    ? StockHistory.GetMoveTypeName((StockMoveType)m.MoveType)
                    : m.MoveTypeName,
                TypeBackground = bg,
                TypeForeground = fg,
                RefDisplay = RefText(m.RefType, m.RefNumber),
                QtyIn = m.QtyIn,
                QtyOut = m.QtyOut,
                BalanceBefore = m.BalanceBefore,
                BalanceAfter = m.BalanceAfter,
                UnitPrice = m.UnitPrice,
                Notes = m.Notes ?? "",
                CreatedBy = m.CreatedBy ?? ""
            };
        }

        /// <summary>
        /// Known reference types get a fixed label. Any other value passes through as it is, and
        /// null becomes "".
        /// </summary>
        private static string RefText(string refType, long refNumber)
        {
            string name = refType switch
            {
                "SellBill" => "فاتورة بيع",
                "ReturnSellBill" => "مرتجع مبيعات",
                "BuyBill" => "فاتورة شراء",
                "StockItem" => "بطاقة الصنف",
                _ => refType ?? ""
            };
            // The number is appended only when it is positive. A zero or negative refNumber shows
            // the label alone.
            return refNumber > 0 ? $"{name} رقم {refNumber}" : name;
        }

        // مفاتيح الخلايا الملونة حسب نوع الحركة
        private static (Brush bg, Brush fg) TypeColors(StockMoveType type) =>
            type switch
            {
                StockMoveType.Sale
                    => (Hex("#D7F4EE"), Hex("#0F766E")), // مبيعات → خروج للصنف
                StockMoveType.Purchase or StockMoveType.SaleReturn
                    => (Hex("#FFE2E2"), Hex("#B91C1C")), // شراء/مرتجع مبيعات → دخول للصنف
                StockMoveType.HistoryStart or StockMoveType.ItemCreated
                    => (Hex("#DCEBFF"), Hex("#0B3D7A")), // رصيد أول/إضافة رصيد
                StockMoveType.ManualAdjust
                    => (Hex("#FFF1CC"), Hex("#B45309")), // جرد
                StockMoveType.ItemEdited or StockMoveType.CostChange
                    => (Hex("#EEF2F6"), Hex("#475569")), // تعديل رصيد
                StockMoveType.SaleEditReverse or StockMoveType.PurchaseEditReverse or StockMoveType.ItemDeleted
                    => (Hex("#7F1D1D"), Brushes.White), // إلغاء الحركة
                _ => (Hex("#EEF2F6"), Hex("#475569"))
            };

        // فرشات مجمدة قابلة للإعادة (كاش) بدل إنشاء Brush لكل خلية في الجدول
        private static readonly Dictionary<string, SolidColorBrush> _brushCache
            = new Dictionary<string, SolidColorBrush>();
        /// <summary>
        /// Returns one frozen brush per hex string and reuses it for every row of that type.
        /// Freezing makes the brush read-only, so one instance can be shared by all cells. The key
        /// is the exact string, so the same colour written another way gets its own entry.
        /// </summary>
        private static SolidColorBrush Hex(string hex)
        {
            if (_brushCache.TryGetValue(hex, out var cached)) return cached;
            // ConvertFromString throws on a string it can't parse; all callers pass fixed
            // literals.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            _brushCache[hex] = brush;
            return brush;
        }
    }
}
