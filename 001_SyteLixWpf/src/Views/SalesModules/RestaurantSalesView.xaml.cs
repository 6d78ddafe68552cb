/*
 * Code-behind for a restaurant point-of-sale screen: it lays out an item tile grid beside a bill
 * panel, filters items as the user types, steps through saved bills, and prints receipts and
 * kitchen tickets. On load it registers a messenger handler for bill printing, loads items and
 * categories through the view model, sizes the layout and then checks that the signed-in employee
 * has an open shift. ApplyLayout sets the breakpoints, panel visibility and tile column count, and
 * UpdateTileWidth turns that column count into the TileWidth dependency property. A print request
 * creates the receipt report for the default printer, then splits the bill's lines by category
 * across the configured kitchen printers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Drawing.Printing;
using DevExpress.XtraReports.UI;
using GalaSoft.MvvmLight.Messaging;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Enums;
using SyteLix.Wpf.Base;
using SyteLix.Wpf.Helpers;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.SalesModules
{
    public partial class RestaurantSalesView : ModuleViewBase
    {
        // ===== Breakpoints =====
        private const double CompactBreakpoint = 800;
        /// <summary>
        /// Widths from CompactBreakpoint up to but not including this value get the tablet layout:
        /// a 350-wide bill column and 3 tile columns; from here up the bill column is 440 wide with
        /// 5 tile columns.
        /// </summary>
        private const double WideBreakpoint = 1200;

        // Local phone-view toggle (items panel vs bill panel)
        private bool _showBillOnPhone = false;

        // Dependency properties used for adaptive sizing
        public static readonly DependencyProperty TileWidthProperty =
            DependencyProperty.Register(nameof(TileWidth), typeof(double),
                typeof(RestaurantSalesView), new PropertyMetadata(150.0));
        /// <summary>
        /// The 150 default holds only until UpdateTileWidth first runs and writes a value computed
        /// from the scroll viewport.
        /// </summary>
        public double TileWidth
        {
            get => (double)GetValue(TileWidthProperty);
            set => SetValue(TileWidthProperty, value);
        }

        public static readonly DependencyProperty TileImageHeightProperty =
            DependencyProperty.Register(nameof(TileImageHeight), typeof(double),
                typeof(RestaurantSalesView), new PropertyMetadata(100.0));
        public double TileImageHeight
        {
            get => (double)GetValue(TileImageHeightProperty);
            set => SetValue(TileImageHeightProperty, value);
        }

        public static readonly DependencyProperty ActionButtonHeightProperty =
            DependencyProperty.Register(nameof(ActionButtonHeight), typeof(double),
                typeof(RestaurantSalesView), new PropertyMetadata(84.0));
        public double ActionButtonHeight
        {
            get => (double)GetValue(ActionButtonHeightProperty);
            set => SetValue(ActionButtonHeightProperty, value);
        }

        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register(nameof(IsCompact), typeof(bool),
                typeof(RestaurantSalesView), new PropertyMetadata(false));
        public bool IsCompact
        {
            get => (bool)GetValue(IsCompactProperty);
            set => SetValue(IsCompactProperty, value);
        }

        // Tiles per row; set by ApplyLayout.
        private int _tileColumns = 5;

        public RestaurantSalesView()
        {
            InitializeComponent();
            // The print handler registered on load is removed on unload, so a view whose window
            // has closed no longer prints the next bill.
            Unloaded += (_, _) => Messenger.Default.Unregister<PrintBillPayload>(this, "PrintResturantBill");
        }
        /// <summary>
        /// Order matters here: the data loads finish before ListitemDtos is pointed at AllItemDtos,
        /// so the search handler's reference check starts from the full list. The shift prompt
        /// comes last so that the items are already showing behind it. The cast throws if the
        /// grid's DataContext is not a NewSalesModuleVM.
        /// </summary>
        private async void RestaurantSalesView_OnLoaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Register<PrintBillPayload>(this, "PrintResturantBill", p =>
            {
              // The handler passes a fixed second argument that PrintOutBillDev accepts but does
              // not read.
              PrintOutBillDev(p, "smartpos");
            });
            var vm = (NewSalesModuleVM)RootGrid.DataContext;
            await vm.LoadDataAsync();
            await vm.LoadCategoriesAsync();
            vm.ListitemDtos = vm.AllItemDtos;

            // Apply responsive layout (reflows the panels based on start-up width)
            ApplyLayout(ActualWidth);

            // Check active shift
            await CheckActiveShiftAsync(vm);
        }

        // ===== Responsive layout =====

        private void RestaurantSalesView_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyLayout(e.NewSize.Width);
        }

        /// <summary>
        /// Reflows the items panel and the bill panel based on the current width, without changing the POS logic.
        /// On phones we apply an "ItemsPanel / BillPanel" toggle through local button clicks.
        /// </summary>
        private void ApplyLayout(double width)
        {
            // Early size events can report a width of 0, and named parts may not exist yet; both
            // cases leave the layout unchanged.
            if (width <= 0 || BillPanel == null) return;

            if (width < CompactBreakpoint)
            {
                // Phones: single panel + switch button (ItemsPanel / BillPanel)
                IsCompact = true;
                // Zeroing the gap and bill columns and spanning BillPanel over columns 0 to 2 lets
                // either panel fill the full width, with _showBillOnPhone choosing which one is
                // visible.
                GapColumn.Width = new GridLength(0);
                BillColumn.Width = new GridLength(0);
                Grid.SetColumn(BillPanel, 0);
                Grid.SetColumnSpan(BillPanel, 3);
                ProductsPanel.Visibility = _showBillOnPhone ? Visibility.Collapsed : Visibility.Visible;
                BillPanel.Visibility = _showBillOnPhone ? Visibility.Visible : Visibility.Collapsed;

                ActionButtonHeight = 60;
                TileImageHeight = 80;
                _tileColumns = 2;
            }
            else
            {
                // Tablet / Desktop: two panels side by side
                bool wide = width >= WideBreakpoint;
                IsCompact = false;
                // Clearing the phone toggle means that after the window widens and then shrinks
                // again, the items panel is what shows first.
                _showBillOnPhone = false;

                GapColumn.Width = new GridLength(12);
                BillColumn.Width = new GridLength(wide ? 440 : 350);
                Grid.SetColumn(BillPanel, 2);
                Grid.SetColumnSpan(BillPanel, 1);
                ProductsPanel.Visibility = Visibility.Visible;
                BillPanel.Visibility = Visibility.Visible;

                // For example, a width of 1000 is not compact and below 1200, so this gives
                // 66-high buttons, 76-high images and 3 tile columns.
                ActionButtonHeight = wide ? 84 : 66;
                TileImageHeight = wide ? 100 : 76;
                _tileColumns = wide ? 5 : 3;
            }

            // Recalculate the tile width after any layout change
            Dispatcher.BeginInvoke(new Action(UpdateTileWidth),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Calculates the appropriate tile width so the wrap panel breaks exactly into the required number of columns,
        /// regardless of the scroll bar width or panel padding.
        /// </summary>
        private void ItemsScroll_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateTileWidth();
        }

        /// <summary>
        /// Divides the scroll viewport into _tileColumns equal slots, each tile taking its slot
        /// minus the 12 of horizontal margin. For example, a 700 viewport with 3 columns gives 712
        /// after adding 12, floor(712 / 3) = 237, and a tile width of 225. The 110 floor can make
        /// the tiles too wide for the row, so the wrap panel may then show fewer columns than asked
        /// for.
        /// </summary>
        private void UpdateTileWidth()
        {
            if (ItemsScroll == null) return;

            // ViewportWidth excludes the vertical scroll bar but stays 0 until the content is
            // measured, so ActualWidth is the fallback.
            double available = ItemsScroll.ViewportWidth > 0
                ? ItemsScroll.ViewportWidth
                : ItemsScroll.ActualWidth;
            if (available <= 0) return;

            // Add back the horizontal margin of the tiles (12)
            available += 12;

            // floor(available / N) ensures no column exceeds the available width (the remainder goes as side padding)
            double width = Math.Floor(available / _tileColumns) - 12;
            TileWidth = Math.Max(110, width);
        }

        /// <summary>
        /// Only has a visible effect in the compact layout; at wider sizes ApplyLayout clears the
        /// flag again straight away.
        /// </summary>
        private void ShowBill_Click(object sender, RoutedEventArgs e)
        {
            _showBillOnPhone = true;
            ApplyLayout(ActualWidth);
        }

        private void BackToItems_Click(object sender, RoutedEventArgs e)
        {
            _showBillOnPhone = false;
            ApplyLayout(ActualWidth);
        }

        // ===== Real search in the items panel (name + barcode) =====

        /// <summary>
        /// Real-time search on item names / barcode in the restaurant panel.
        /// Filters the current data collection (ListitemDtos) while also supporting an exact barcode match.
        /// </summary>
        private void ItemSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The handler can fire before the DataContext is set, so a missing view model is
            // ignored rather than cast.
            var vm = RootGrid.DataContext as NewSalesModuleVM;
            if (vm == null) return;

            string q = (ItemSearchBox.Text ?? string.Empty).Trim();

            // If the data source was replaced earlier, restore the full item list
            var wasNarrowed = !ReferenceEquals(vm.ListitemDtos, vm.AllItemDtos);
            // Filtering is always done on the default view of AllItemDtos. If other code swapped
            // in a narrower list, the full list is restored first.
            if (wasNarrowed)
                vm.ListitemDtos = vm.AllItemDtos; // Keep the main source in memory

            // Always filter the original source from memory (not replacing ListitemDtos permanently)
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(vm.ListitemDtos);
            if (view == null) return;

            if (string.IsNullOrEmpty(q))
            {
                // Clearing the filter on empty or whitespace input shows every item again.
                view.Filter = null;
                return;
            }

            // An item matches when its name contains the query in any case, or its barcode equals
            // the query exactly in any case. For example, "12" matches the name "Meal 12" but not
            // the barcode "1234".
            view.Filter = o =>
            {
                var name = GetStringProp(o, "ItemName");
                var bar = GetStringProp(o, "Barcode");
                return (name != null && name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (bar != null && bar.Equals(q, StringComparison.OrdinalIgnoreCase));
            };
        }
        /// <summary>
        /// Reads a property by name through reflection, so the filter works with any item type. A
        /// null object, a missing property or a null value each return null, and the filter then
        /// treats that as no match.
        /// </summary>
        private static string GetStringProp(object o, string propName)
        {
            var prop = o?.GetType().GetProperty(propName);
            return prop?.GetValue(o)?.ToString();
        }


        private async System.Threading.Tasks.Task CheckActiveShiftAsync(NewSalesModuleVM vm)
        {
            var empId = SessionService.CurrentUser?.Id ?? 0L;
            var empName = SessionService.CurrentUser?.FullName ?? "";
            // With no signed-in user, or an id of 0 or below, no shift is looked up and no prompt
            // is shown.
            if (empId <= 0)
                return;

            var active = await vm.ShiftSessionRepository.GetActiveShiftForEmployeeAsync(empId);
            if (active != null)
                return; // Active shift exists — continue normally

            // No active shift — ask to open one
            var result = MessageBox.Show(
                "ما عندك وردية مفتوحة حاليًا.\nهل تحب تفتح وردية الآن؟",
                "تنبيه - لا توجد وردية مفتوحة",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            var win = new Views.Shifts.OpenShiftWindow(
                vm.ShiftSessionRepository, empId, empName,
                vm.Bill.BranchId, vm.Bill.BranchName ?? "") { Owner = Window.GetWindow(this) };
            // The window is modal, and its result is not read here; the sale screen stays usable
            // whether or not a shift was opened.
            win.ShowDialog();
        }
        /// <summary>
        /// Moves to the next bill in CbxBills. From index -1 or 0 the selection ends on index 1;
        /// from the last index it does not move. For example, with 5 items, index 2 becomes 3.
        /// </summary>
        private void NextBill_Click(object sender, RoutedEventArgs e)
        {
            var a = CbxBills.SelectedIndex;
            if (a < CbxBills.Items.Count - 1)
            {
                CbxBills.SelectedIndex = a + 1;
            }

            if (a == -1 || a == 0)
            {
                CbxBills.SelectedIndex = 1;
            }

            // Convert.ToInt64 turns a null SelectedValue into 0, so an empty selection skips the
            // bill lookup.
            var id = Convert.ToInt64(CbxBills.SelectedValue);
            if (id > 0)
            {
                var vm = (NewSalesModuleVM)RootGrid.DataContext;
                vm.SearchSelectedBill(id);
            }
        }
        /// <summary>
        /// Moves back one bill. From -1 or 0 it jumps to index 1, and from index 1 it goes to index
        /// 0.
        /// </summary>
        private void PrevBill_Click(object sender, RoutedEventArgs e)
        {
            var a = CbxBills.SelectedIndex;
            if (a == -1 || a == 0)
            {
                CbxBills.SelectedIndex = 1;
            }

            if (a > 0)
            {
                CbxBills.SelectedIndex = a - 1;
            }

            var id = Convert.ToInt64(CbxBills.SelectedValue);
            if (id > 0)
            {
                var vm = (NewSalesModuleVM)RootGrid.DataContext;
                vm.SearchSelectedBill(id);
            }
        }
        /// <summary>
        /// Selects index 1. When the list is not empty, that index is set whatever the current
        /// selection is.
        /// </summary>
        private void FirstBill_Click(object sender, RoutedEventArgs e)
        {
            var a = CbxBills.SelectedIndex;
            if (a == -1 || a == 0)
            {
                CbxBills.SelectedIndex = 1;
            }

            if (CbxBills.Items.Count > 0)
            {
                CbxBills.SelectedIndex = 1;
            }

            var id = Convert.ToInt64(CbxBills.SelectedValue);
            if (id > 0)
            {
                var vm = (NewSalesModuleVM)RootGrid.DataContext;
                vm.SearchSelectedBill(id);
            }
        }
        /// <summary>
        /// Selects the last index when the list is not empty; from -1 or 0 it passes through index
        /// 1 first.
        /// </summary>
        private void LastBill_Click(object sender, RoutedEventArgs e)
        {
            var a = CbxBills.SelectedIndex;
            if (a == -1 || a == 0)
            {
                CbxBills.SelectedIndex = 1;
            }

            if (CbxBills.Items.Count > 0)
            {
                CbxBills.SelectedIndex = CbxBills.Items.Count - 1;
            }

            var id = Convert.ToInt64(CbxBills.SelectedValue);
            if (id > 0)
            {
                var vm = (NewSalesModuleVM)RootGrid.DataContext;
                vm.SearchSelectedBill(id);
            }
        }
        private void Search_Click(object sender, RoutedEventArgs e)
        {
            // The keyword, the results and the selected result are reset on the shared view model
            // so the dialog does not reopen with the last search. The dialog uses the same view
            // model as this screen.
            var a = (NewSalesModuleVM)RootGrid.DataContext;
            a.BillSearchDialogKeyword = string.Empty;
            a.BillSearchResults = new ObservableCollection<SellBillSearchResultDto>();
            a.SelectedBillSearchResult = null;
            var search = new SearchBillWindow
            {
                DataContext = a,
                Owner = Window.GetWindow(this)
            };
            search.ShowDialog();
        }

        private void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("هل انت متأكد أنك تريد حذف الصنف ؟", "تأكيد", MessageBoxButton.OKCancel);
            // Any result other than Cancel continues, and that includes closing the box.
            if (result != MessageBoxResult.Cancel)
            {
                // The button's CommandParameter holds the item key, which is passed on as a
                // string.
                var itemID = Convert.ToString(((Button)sender).CommandParameter);
                var a = (NewSalesModuleVM)RootGrid.DataContext;
                a.DeleteSelectedItem(itemID);
            }
        }

        private void CbxBills_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var value = Convert.ToInt64(CbxBills.SelectedValue);
                var a = (NewSalesModuleVM)RootGrid.DataContext;
                a.SearchSelectedBill(value);
            }
            catch (Exception)
            {
                // The system error sound plays before the exception is rethrown, so the error
                // still reaches the caller.
                System.Media.SystemSounds.Hand.Play();
                throw;
            }
        }
        /// <summary>
        /// The method is async void, so the caller cannot await it or catch its errors. Any
        /// exception in the receipt or kitchen steps is shown in a message box instead.
        /// </summary>
        private async void PrintOutBillDev(PrintBillPayload p, string File)
        {
            try
            {
                var converter = new NumberToWord();
                converter.ConvertToWordAr(p.Bill.Total.ToString());

                // The QR value is computed before ConvertToSellBill, which stores it on the bill
                // the report binds to.
                var qrBase64 = GenerateQrBase64(p);

                var source = new SellBillDataSource
                {
                    SellBill = await ConvertToSellBill(p.Bill, qrBase64)
                };

                source.companyInfo = await GetCompanyInfoToReport(p.Branch);

                var printItem = source;

                // The receipt layout is loaded from Reports\velrilor.repx under the application
                // folder, and it must be present at run time.
                var report = XtraReport.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports", "velrilor.repx"), true);
                report.DataSource = new List<SellBillDataSource> { printItem };
                // A new PrinterSettings refers to the system default printer; IsValid is false
                // when there is none, and the bill is then not printed at all, kitchen tickets
                // included.
                var settings = new System.Drawing.Printing.PrinterSettings();

                if (!settings.IsValid)
                {
                    MessageBox.Show("لا توجد طابعة افتراضية في النظام.");
                    return;
                }

                report.PrinterName = settings.PrinterName;
                // Roll paper with a custom 285 by 718 page and zero margins fits a receipt
                // printer. The margin warning is turned off so printing does not stop on it.
                report.RollPaper = true;
                report.PaperKind = DXPaperKind.Custom;
                report.PageWidth = 285;
                report.PageHeight = 718;
                report.PaperName = string.Empty;

                report.Margins.Left = 0;
                report.Margins.Right = 0;
                report.Margins.Top = 0;
                report.Margins.Bottom = 0;

                report.Landscape = false;
                report.ShowPrintMarginsWarning = false;

                if (report.Bands[BandKind.ReportFooter] is ReportFooterBand footerBand)
                {
                    // The footer follows the last detail line instead of being pushed to the
                    // bottom of the page.
                    footerBand.PrintAtBottom = false;
                    footerBand.KeepTogether = false;
                }
                report.CreateDocument();
                report.Print(""); // ← ← Here printing starts without showing a window
                // Kitchen tickets print when the configured count does not parse, or when this
                // bill's CountPrint is at or below it. For example, with "1" configured, a bill
                // with CountPrint 1 prints tickets and one with CountPrint 2 does not.
                if (!int.TryParse(AppConfig.KitchenPrintCheckCount, out int checkCounter) || p.Bill.CountPrint <= checkCounter)
                {
                    PrintKitchenOrders(p.Bill.Details, p.Bill);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "خطأ الطباعة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each KitchenPrinters entry maps a printer name to the main category ids it handles. A
        /// printer gets a ticket with only the lines in its categories, and printers with no
        /// matching lines are skipped. A line whose category is listed under several printers
        /// prints on each of them.
        /// </summary>
        public void PrintKitchenOrders(List<DAL.SellBillDetails> details, SellBill sellBill)
        {
            foreach (var printer in AppConfig.KitchenPrinters)
            {
                string printerName = printer.Key;
                var sections = printer.Value;

                var itemsForPrinter = details
                    .Where(x => sections.Contains((int)x.MainCategoryId))
                    .ToList();

                if (itemsForPrinter.Any())
                {
                    PrintToKitchen(printerName, itemsForPrinter, sellBill);
                }
            }
        }

        /// <summary>
        /// Copies every public read-write property into a new SellBill. Reference values such as
        /// lists are shared between the two bills, but assigning a new Details list to the copy
        /// leaves the source bill's list untouched.
        /// </summary>
        private SellBill CopySellBill(SellBill source)
        {
            var copy = new SellBill();
            foreach (var prop in typeof(SellBill).GetProperties())
            {
                if (prop.CanRead && prop.CanWrite)
                    prop.SetValue(copy, prop.GetValue(source));
            }
            return copy;
        }
        public void PrintToKitchen(string printerName, List<DAL.SellBillDetails> items, SellBill _sellBill)
        {
            var report = XtraReport.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports", "Kitchen.repx"), true);
            // Working on a copy keeps the receipt's full Details on the original bill while this
            // ticket shows only its own items.
            var SellBill = CopySellBill(_sellBill);
            SellBill.Details = items;

            var source = new SellBillDataSource
            {
                SellBill = SellBill
            };

            report.DataSource = new List<SellBillDataSource> { source };

            // The name is compared against the installed printers ignoring case. A missing printer
            // shows a message and skips only this ticket, so the other kitchen printers still
            // print.
            if (!System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>()
                .Any(p => p.Equals(printerName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show($"طابعة المطبخ \"{printerName}\" غير موجودة أو غير متصلة.");
                return;
            }

            report.PrinterName = printerName;
            report.RollPaper = true;
            report.PaperKind = DXPaperKind.Custom;
            report.PageWidth = 285;
            report.PageHeight = 718;
            report.PaperName = string.Empty;

            report.Margins.Left = 0;
            report.Margins.Right = 0;
            report.Margins.Top = 0;
            report.Margins.Bottom = 0;

            report.Landscape = false;
            report.ShowPrintMarginsWarning = false;

            if (report.Bands[BandKind.ReportFooter] is ReportFooterBand footerBand)
            {
                footerBand.PrintAtBottom = false;
                footerBand.KeepTogether = false;
            }
            report.CreateDocument();
            report.Print("");

            // Writes the ticket contents to the console after printing, one line per item with its
            // quantity.
            Console.WriteLine($"Printing to {printerName}:");
            foreach (var item in items)
            {
                Console.WriteLine($" - {item.ItemName} (Qty: {item.Quantity})");
            }
        }
        /// <summary>
        /// Builds the receipt QR content from the branch name and VAT number and from the bill's
        /// date, total and tax. The date uses the "o" round-trip ISO 8601 format.
        /// </summary>
        private string GenerateQrBase64(PrintBillPayload p)
        {
            var qrGenerator = new FatooraGenerateQrCode
            {
                SellerName = p.Branch.BranchName,
                SellerTaxNumber = p.Branch.VatNo,
                InvoiceDate = p.Bill.BillDate.ToString("o"),
                InvoiceTotalAmount = p.Bill.Total.ToString(),
                InvoiceTaxAmount = p.Bill.Tax.ToString()
            };

            return qrGenerator.Result;
        }
        /// <summary>
        /// Sets the QR value directly on the bill passed in, not on a copy, so the payload's bill
        /// keeps it after printing.
        /// </summary>
        private async Task<SellBill> ConvertToSellBill(SellBill bill, string qrImg)
        {
            var result = bill;
            result.Qrimg = qrImg;

            return await Task.FromResult(result);
        }
        /// <summary>
        /// Maps the branch fields one to one onto the report's company header. The report template
        /// setting comes from the branch's DefaultPrinterType, and a null branch throws here.
        /// </summary>
        public async Task<CompanyInfoDto> GetCompanyInfoToReport(Branches branches)
        {
            return await Task.FromResult(new CompanyInfoDto
            {
                BuildingNo = branches.BuildingNo,
                StreetName = branches.StreetName,
                Neighborhood = branches.Neighborhood,
                City = branches.City,
                Country = branches.Country,
                PostalCode = branches.PostalCode,
                AdditionalNo = branches.AdditionalNo,
                Name = branches.BranchName,
                NameEng = branches.BranchNameEng,
                AddressEng = branches.AddressEng,
                Address = branches.Address,
                VatNo = branches.VatNo,
                Mobile = branches.Mobile,
                Phone = branches.Phone,
                SalesBillFooter = branches.SalesBillFooter,
                CommercialRegister = branches.CommercialRegister,
                Rpttemplate = branches.DefaultPrinterType,
                ImgUrl = branches.ImgUrl
            });
        }
    }
}
