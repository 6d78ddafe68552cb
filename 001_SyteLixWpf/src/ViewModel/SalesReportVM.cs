/*
 * Drives a sales report screen. Filter properties feed BuildFilter, whose filter object goes to
 * the sales report repository, and the returned summary, bill page and breakdown lists are
 * published as bindable properties. The bills of the loaded page are kept in _loadedBills and
 * narrowed on the client by the search text into Bills, which the grid and the Excel export both
 * use. Printing and PDF export instead fetch a short list grouped by payment method, serialize it
 * as JSON with the branch name and filter dates, and feed it to a DevExpress layout loaded from
 * disk. Paging changes CurrentPage and reloads, and the paging commands are re-checked after each
 * load.
 */
using DevExpress.XtraReports.UI;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SyteLix.Data.Entities;
using SyteLix.Data.Repositories.@interface.ReportInterface;
using SyteLix.Data.Dto.SyteLix.Data.Dto.Reports;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SyteLix.Wpf.ViewModel
{
    public class SalesReportVM : ViewModelBase
    {
        private readonly ISalesReportRepository _reportRepo;
        private readonly IBranchRepository _branchRepository;
        /// <summary>
        /// The constructor starts the first load without awaiting it, so it returns while that load
        /// is still running. The results arrive later through property change notifications.
        /// </summary>
        public SalesReportVM(ISalesReportRepository reportRepo, IBranchRepository branchRepository)
        {
            _reportRepo = reportRepo;
            LoadCommand = new RelayCommand(async () => await LoadReportAsync());
            PrintCommand = new RelayCommand(async () => await PrintReportAsync());
            ExportPdfCommand = new RelayCommand(ExportPdf);
            ExportExcelCommand = new RelayCommand(ExportExcel);
            // Next is allowed only while CurrentPage is below TotalPages, and Prev only above page
            // 1. WPF re-reads these predicates when LoadReportAsync's finally block calls
            // RaiseCanExecuteChanged. For example, with 13 pages Next stays enabled up to page 12.
            NextPageCommand = new RelayCommand(NextPage, () => CurrentPage < TotalPages);
            PrevPageCommand = new RelayCommand(PrevPage, () => CurrentPage > 1);
            // The generic command passes the clicked bill row as its parameter.
            ViewBillCommand = new RelayCommand<SalesBillRowDto>(ViewBill);
            LoadReportAsync();
            _branchRepository = branchRepository;
        }
        // ── Filter properties ────────────────────────────────
        private string _periodType = "Today";
        /// <summary>
        /// Setting PeriodType rewrites both dates through ApplyPeriodType, so it overwrites any
        /// dates set before it. The initial "Today" goes straight into the field, so
        /// ApplyPeriodType does not run at construction; the dates start as today through their own
        /// initializers.
        /// </summary>
        public string PeriodType { get => _periodType; set { _periodType = value; RaisePropertyChanged(); ApplyPeriodType(value); } }
        private System.DateTime _dateFrom = System.DateTime.Today;
        public System.DateTime DateFrom { get => _dateFrom; set { _dateFrom = value; RaisePropertyChanged(); } }
        private System.DateTime _dateTo = System.DateTime.Today;
        public System.DateTime DateTo { get => _dateTo; set { _dateTo = value; RaisePropertyChanged(); } }
        private bool _isCustomPeriod;
        public bool IsCustomPeriod { get => _isCustomPeriod; set { _isCustomPeriod = value; RaisePropertyChanged(); } }
        private string? _selectedBranch;
        /// <summary>
        /// Branch and cashier selections are held as text and become ids only in BuildFilter, and
        /// only when they parse as a long.
        /// </summary>
        public string? SelectedBranch { get => _selectedBranch; set { _selectedBranch = value; RaisePropertyChanged(); } }
        private string? _selectedCashier;
        public string? SelectedCashier { get => _selectedCashier; set { _selectedCashier = value; RaisePropertyChanged(); } }
        private string? _selectedPayMethod;
        public string? SelectedPayMethod { get => _selectedPayMethod; set { _selectedPayMethod = value; RaisePropertyChanged(); } }
        private string? _searchText;
        /// <summary>
        /// Changing the search text filters the page already loaded at once, with no repository
        /// call. The same text is also sent in the filter on the next load.
        /// </summary>
        public string? SearchText { get => _searchText; set { _searchText = value; RaisePropertyChanged(); FilterBills(); } }
        // ── Report data ──────────────────────────────────────
        private SalesReportSummaryDto _summary = new();
        public SalesReportSummaryDto Summary { get => _summary; set { _summary = value; RaisePropertyChanged(); } }
        private ObservableCollection<SalesBillRowDto> _bills = new();
        public ObservableCollection<SalesBillRowDto> Bills { get => _bills; set { _bills = value; RaisePropertyChanged(); } }
        private ObservableCollection<TopItemDto> _topItems = new();
        public ObservableCollection<TopItemDto> TopItems { get => _topItems; set { _topItems = value; RaisePropertyChanged(); } }
        private ObservableCollection<CashierPerformanceDto> _cashiers = new();
        public ObservableCollection<CashierPerformanceDto> Cashiers { get => _cashiers; set { _cashiers = value; RaisePropertyChanged(); } }
        private ObservableCollection<CategorySalesDto> _categories = new();
        public ObservableCollection<CategorySalesDto> Categories { get => _categories; set { _categories = value; RaisePropertyChanged(); } }
        private ObservableCollection<HourlySalesDto> _hourlySales = new();
        public ObservableCollection<HourlySalesDto> HourlySales { get => _hourlySales; set { _hourlySales = value; RaisePropertyChanged(); } }
        // ── UI state ─────────────────────────────────────────
        private bool _isBusy;
        /// <summary>
        /// IsNotBusy is computed from IsBusy, so this setter raises its notification too. Without
        /// it, bindings to IsNotBusy would keep the old value.
        /// </summary>
        public bool IsBusy { get => _isBusy; set { _isBusy = value; RaisePropertyChanged(); RaisePropertyChanged(nameof(IsNotBusy)); } }
        public bool IsNotBusy => !IsBusy;

        private string? _statusMessage;
        public string? StatusMessage { get => _statusMessage; set { _statusMessage = value; RaisePropertyChanged(); } }

        // pagination
        private int _currentPage = 1;
        /// <summary>
        /// Pages count from 1. Both counters start at 1, so the first load asks for page 1 and both
        /// paging commands start disabled (1 &lt; 1 and 1 &gt; 1 are both false).
        /// </summary>
        private int _totalPages = 1;

        /// <summary>
        /// PageInfo is computed from TotalBills, CurrentPage and TotalPages, so each of their
        /// setters raises PageInfo as well.
        /// </summary>
        private int _totalBills = 0;
        public int TotalBills
        {
            get => _totalBills;
            set
            {
                _totalBills = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(PageInfo));
            }
        }
        public int CurrentPage { get => _currentPage; set { _currentPage = value; RaisePropertyChanged(); RaisePropertyChanged(nameof(PageInfo)); } }
        public int TotalPages { get => _totalPages; set { _totalPages = value; RaisePropertyChanged(); RaisePropertyChanged(nameof(PageInfo)); } }
        public string PageInfo => $"صفحة {CurrentPage} من {TotalPages} — إجمالي {TotalBills} فاتورة";
        // ── Commands ─────────────────────────────────────────
        public RelayCommand LoadCommand { get; }
        public RelayCommand PrintCommand { get; }
        public RelayCommand ExportPdfCommand { get; }
        public RelayCommand ExportExcelCommand { get; }
        public RelayCommand NextPageCommand { get; }
        public RelayCommand PrevPageCommand { get; }
        public RelayCommand<SalesBillRowDto> ViewBillCommand { get; }
        // ── Methods ──────────────────────────────────────────
        private async Task LoadReportAsync()
        {
            IsBusy = true;
            StatusMessage = "جار تحميل التقرير...";
            try
            {
                // The filter takes a snapshot of CurrentPage, so the paging methods must change
                // CurrentPage before they call this method.
                var filter = BuildFilter();
                var result = await _reportRepo.GetSalesReportAsync(filter);
                Summary = result.Summary;
                // The new page is stored in _loadedBills before FilterBills runs, so the current
                // search text also applies to the new page.
                _loadedBills = result.Bills.ToList();
                FilterBills();
                TopItems = result.TopItems;
                Cashiers = result.Cashiers;
                Categories = result.Categories;
                HourlySales = result.HourlySales;
                // TotalBills and TotalPages come from the repository result, not from Bills. Bills
                // holds one page of at most 20 rows, and fewer after search filtering.
                TotalBills = result.TotalBillsCount;
                TotalPages = result.TotalPages;
                StatusMessage = $"تم التحميل — {TotalBills} فاتورة";
                RaisePropertyChanged(nameof(HourlySales));
            }
            catch (System.Exception ex) { StatusMessage = $"خطأ: {ex.Message}"; }
            finally 
            {
                // This runs after success and after failure. It re-checks both paging commands,
                // because TotalPages and CurrentPage may have changed. On failure the status shows
                // the exception message and the data loaded earlier stays in place.
                IsBusy = false;
                NextPageCommand.RaiseCanExecuteChanged();
                PrevPageCommand.RaiseCanExecuteChanged();
            }
        }

        private async Task PrintReportAsync()
        {
            IsBusy = true;
            StatusMessage = "جار تحميل التقرير...";
            try
            {
                // Any failure while building the report, such as a missing layout file, ends up in
                // StatusMessage and does not escape the command.
                var report = await BuildCashierReportAsync();
                report.Print("");
             }
            catch (System.Exception ex)
            {
                StatusMessage = $"خطأ: {ex.Message}"; }
            finally
            {
                IsBusy = false;
                NextPageCommand.RaiseCanExecuteChanged();
                PrevPageCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The short cashier report of paid amounts by payment method, with the screen's filter,
        /// built and ready to print or export.
        /// </summary>
        private async Task<XtraReport> BuildCashierReportAsync()
        {
                // The short query gets the same filter as the screen, including the current page
                // number and the page size of 20.
                var filter = BuildFilter();

                var plist = await _reportRepo.GetOrderOutBillsShortAsync(filter);
                // A null result becomes an empty list, so the projection below runs without
                // throwing.
                List<SalesReportSummaryDto> result = plist ?? new List<SalesReportSummaryDto>();
                
                // When no branch comes back, the header's branch name falls back to an empty
                // string.
                var branch = await _branchRepository.GetBranchAsync();
                // The member names of this anonymous object become the JSON keys ("list", "header"
                // and their fields). Renaming one changes the fields the data source exposes to
                // the layout. For example, a row with Type 3 and Total 150 gets TotalRet 150, and
                // rows of any other type get 0. BuildFilter never sets IsClosed, so the header
                // carries the filter DTO's default value for it.
                var outerData = new
                {
                    list = result.Select(x =>
                    new
                    {
                        PayMethod = x.PayMethod,
                        PayMethodAr = x.PayMethodAr ?? "",
                        Total = x.Total,
                        // Only the returns row (Type 3) carries a returned amount.
                        TotalRet = x.Type == 3 ? x.Total : 0,
                        CashPayed = x.CashPayed,
                        MadaPayed = x.MadaPayed,
                        Type = x.Type
                    }).ToList(),
                    header = new
                    {
                        DateFrom = filter.DateFrom,
                        DateTo = filter.DateTo,
                        IsClosed = filter.IsClosed,
                        BranchName = branch?.BranchName ?? ""
                    }
                };
             
                // The layout is found under a Reports folder below the application base directory,
                // not the current working directory.
                string reportPath = Path.Combine(
                       AppDomain.CurrentDomain.BaseDirectory,
                       "Reports", 
                       "sellbillreportcashiershort.repx"
                   );
                // A missing layout throws before any loading. PrintReportAsync and ExportPdf catch
                // the exception and show its message.
                if (!File.Exists(reportPath)) throw new FileNotFoundException("ملف التقرير غير موجود", reportPath);
                XtraReport? report = XtraReport.FromFile(reportPath, true);
                // System.Text.Json with default options keeps the property names exactly as
                // written above, with no camel-casing.
                string jsonData = System.Text.Json.JsonSerializer.Serialize(outerData);
                
                var jsonSource = new DevExpress.DataAccess.Json.JsonDataSource
                {
                    JsonSource = new DevExpress.DataAccess.Json.CustomJsonSource(jsonData),
                };
                // Fill loads the JSON into the data source before it is assigned to the report.
                jsonSource.Fill();
                report.DataSource = jsonSource;

                // CreateDocument builds the pages, so callers can print or export the returned
                // report directly.
                report.CreateDocument();
                return report;
        }

        /// <summary>
        /// A selection that is null or not a number becomes a null id. For example, "12" gives 12,
        /// while any non-numeric text gives null. The page size is fixed at 20, and the page number
        /// comes from CurrentPage.
        /// </summary>
        private SalesReportFilterDto BuildFilter() => new()
        {
            DateFrom = DateFrom,
            DateTo = DateTo,
            BranchId = long.TryParse(SelectedBranch, out var branchId) ? branchId : null,
            CashierId = long.TryParse(SelectedCashier, out var cashierId) ? cashierId : null,
            PayMethod = SelectedPayMethod,
            SearchText = SearchText,
            PageNumber = CurrentPage,
            PageSize = 20
        };
        
        // The bills of the loaded page, before the search text narrows them.
        private List<SalesBillRowDto> _loadedBills = new();

        /// <summary>
        /// Narrows the loaded bills to those whose number, customer or cashier contains the search
        /// text.
        /// </summary>
        private void FilterBills()
        {
            // Trimming makes whitespace-only search text count as empty, which shows every loaded
            // bill.
            var text = SearchText?.Trim();
            // Bill numbers use plain Contains, which is ordinal and case-sensitive, while customer
            // and cashier names ignore case. For example, "INV" matches "INV-2460" but "inv" does
            // not. Null fields count as empty strings, so they never match non-empty search text.
            Bills = new ObservableCollection<SalesBillRowDto>(string.IsNullOrEmpty(text)
                ? _loadedBills
                : _loadedBills.Where(b => (b.BillNumber ?? "").Contains(text)
                    || (b.CustomerName ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)
                    || (b.CashierName ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)));
        }
        /// <summary>
        /// DateTo is reset to today for every type. "Week" starts six days back, giving seven days
        /// including today. "Month" starts on the first of the current month. "Custom" or any other
        /// value keeps the current DateFrom. Changing the period does not reload the report.
        /// </summary>
        private void ApplyPeriodType(string type)
        {
            IsCustomPeriod = type == "Custom";
            DateTo = System.DateTime.Today;
            DateFrom = type switch
            {
                "Today" => System.DateTime.Today,
                "Week" => System.DateTime.Today.AddDays(-6),
                "Month" => new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, 1),
                _ => DateFrom
            };
        }
        private void NextPage()
        {
            // The reload is not awaited. The paging commands re-evaluate only once that load
            // finishes.
            CurrentPage++;
            LoadReportAsync();
        }
        private void PrevPage()
        {
            CurrentPage--;
            LoadReportAsync();
        }
        /// <summary>
        /// This is async void because it serves as the command action. A null row is ignored, and
        /// errors from opening the bill go to StatusMessage instead of being thrown.
        /// </summary>
        private async void ViewBill(SalesBillRowDto? bill)
        {
            if (bill == null) return;
            try { await SyteLix.Wpf.Helpers.BillAuditUi.OpenAsync(SyteLix.Data.Helpers.BillKind.Sale, bill.BillId); }
            catch (Exception ex) { StatusMessage = $"خطأ: {ex.Message}"; }
        }

        /// <summary>The file the user picks to export to, or null when cancelled.</summary>
        private static string? AskExportPath(string filter, string extension)
        {
            // The suggested file name is the Arabic report title plus today's date as yyyy-MM-dd
            // and the extension.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = filter,
                DefaultExt = extension,
                FileName = $"تقرير المبيعات {DateTime.Now:yyyy-MM-dd}{extension}"
            };
            // ShowDialog returns a nullable bool. Only an explicit true counts as a choice; cancel
            // or close gives null, and the export methods then return without doing anything.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private async void ExportPdf()
        {
            // The PDF holds the payment-method cashier report from BuildCashierReportAsync, not
            // the bill grid that the Excel export writes.
            var path = AskExportPath("PDF (*.pdf)|*.pdf", ".pdf");
            if (path == null) return;
            IsBusy = true;
            try
            {
                var report = await BuildCashierReportAsync();
                report.ExportToPdf(path);
                StatusMessage = $"تم التصدير: {path}";
            }
            catch (Exception ex) { StatusMessage = $"خطأ: {ex.Message}"; }
            finally { IsBusy = false; }
        }

        /// <summary>Writes the bills now shown, one row each, to an Excel sheet.</summary>
        private void ExportExcel()
        {
            var path = AskExportPath("Excel (*.xlsx)|*.xlsx", ".xlsx");
            if (path == null) return;
            try
            {
                // The using declaration disposes the workbook when the try block ends, after
                // SaveAs.
                using var book = new ClosedXML.Excel.XLWorkbook();
                var sheet = book.Worksheets.Add("المبيعات");
                // The sheet is set to right-to-left so the Arabic headers and columns read in
                // their natural order.
                sheet.RightToLeft = true;
                string[] headers = { "رقم الفاتورة", "التاريخ", "الكاشير", "العميل", "عدد الأصناف", "الإجمالي", "الضريبة", "الخصم", "طريقة الدفع", "الحالة" };
                // ClosedXML cells are 1-based, so header c goes to column c + 1 in row 1.
                for (int c = 0; c < headers.Length; c++)
                    sheet.Cell(1, c + 1).Value = headers[c];
                // Data rows start at row 2, under the headers.
                int row = 2;
                // Bills holds only the current page after search filtering. The file therefore
                // matches what is on screen, not all TotalBills.
                foreach (var b in Bills)
                {
                    sheet.Cell(row, 1).Value = b.BillNumber;
                    sheet.Cell(row, 2).Value = b.BillDate;
                    sheet.Cell(row, 3).Value = b.CashierName;
                    sheet.Cell(row, 4).Value = b.CustomerName;
                    sheet.Cell(row, 5).Value = b.ItemsCount;
                    sheet.Cell(row, 6).Value = b.Total;
                    sheet.Cell(row, 7).Value = b.Tax;
                    sheet.Cell(row, 8).Value = b.Discount;
                    sheet.Cell(row, 9).Value = b.PayMethodAr;
                    sheet.Cell(row, 10).Value = b.StatusAr;
                    row++;
                }
                // Column widths are fitted after every row is written, so they fit the data as
                // well as the headers.
                sheet.Columns().AdjustToContents();
                book.SaveAs(path);
                StatusMessage = $"تم التصدير: {path}";
            }
            catch (Exception ex) { StatusMessage = $"خطأ: {ex.Message}"; }
        }

        // ── Mock data ────────────────────────────────────────
        private SalesReportResultDto GetMockData(SalesReportFilterDto filter)
        {
            var summary = new SalesReportSummaryDto { TotalSales = 57842, TotalTax = 7548, TotalDiscount = 3210, TotalInvoices = 248, AverageInvoice = 233, CashAmount = 31420, NetworkAmount = 26422, TotalItemsSold = 1842, GrowthPercent = 12.4 };
            var bills = new ObservableCollection<SalesBillRowDto>
            {
                new() { BillId=2460,BillNumber="INV-2460",BillDate=System.DateTime.Today.AddHours(9).AddMinutes(14),CashierName="أحمد محمد",CustomerName="عميل نقدي",ItemsCount=4,Total=345.75,Tax=45,Discount=0,PayMethod="Cash",IsReturned=false},
                new() { BillId=2461,BillNumber="INV-2461",BillDate=System.DateTime.Today.AddHours(9).AddMinutes(31),CashierName="سارة علي",CustomerName="محمد الغامدي",ItemsCount=7,Total=820.50,Tax=106.78,Discount=50,PayMethod="Mada",IsReturned=false},
                new() { BillId=2462,BillNumber="INV-2462",BillDate=System.DateTime.Today.AddHours(10).AddMinutes(5),CashierName="أحمد محمد",CustomerName="سارة القحطاني",ItemsCount=2,Total=128.00,Tax=16.7,Discount=0,PayMethod="Cash",IsReturned=false},
                new() { BillId=2463,BillNumber="INV-2463",BillDate=System.DateTime.Today.AddHours(10).AddMinutes(48),CashierName="محمد الزهراني",CustomerName="عميل نقدي",ItemsCount=12,Total=1240,Tax=161.4,Discount=120,PayMethod="CashMada",IsReturned=false},
                new() { BillId=2458,BillNumber="INV-2458",BillDate=System.DateTime.Today.AddHours(8).AddMinutes(52),CashierName="نورة السالم",CustomerName="خالد العمري",ItemsCount=3,Total=215.25,Tax=28.03,Discount=0,PayMethod="Mada",IsReturned=true},
            };
            var topItems = new ObservableCollection<TopItemDto>
            {
                new() { Rank=1,ItemName="علب ماء 500مل",TotalAmount=4820,TotalQty=320,PackageName="حبة"},
                new() { Rank=2,ItemName="عصير برتقال",TotalAmount=3240,TotalQty=216,PackageName="علبة"},
                new() { Rank=3,ItemName="مياه معدنية",TotalAmount=2880,TotalQty=480,PackageName="كرتون"},
                new() { Rank=4,ItemName="شيبس",TotalAmount=1950,TotalQty=195,PackageName="كيس"},
                new() { Rank=5,ItemName="قهوة سادة",TotalAmount=1720,TotalQty=86,PackageName="كوب"},
            };
            // MaxSales is the same for every row and equals the top cashier's TotalSales (22410),
            // giving a common scale for comparing the cashiers.
            var cashiers = new ObservableCollection<CashierPerformanceDto>
            {
                new() { CashierName="أحمد محمد", TotalSales=22410,     InvoiceCount=96,  MaxSales=22410},
                new() { CashierName="سارة علي",   TotalSales=17820,     InvoiceCount=76,  MaxSales=22410},
                new() { CashierName="محمد الزهراني", TotalSales=13440,   InvoiceCount=57,  MaxSales=22410},
                new() { CashierName="نورة السالم", TotalSales=4172,      InvoiceCount=19,  MaxSales=22410},
            };
            var categories = new ObservableCollection<CategorySalesDto>
            {
                new() { CategoryName="مشروبات", TotalAmount=18240, Percent=31.5},
                new() { CategoryName="مواد غذائية", TotalAmount=14820, Percent=25.6},
                new() { CategoryName="منظفات", TotalAmount=9610, Percent=16.6},
                new() { CategoryName="وجبات خفيفة", TotalAmount=8340, Percent=14.4},
                new() { CategoryName="أخرى", TotalAmount=6832, Percent=11.9},
            };
            var hourly = new ObservableCollection<HourlySalesDto>();
            double[] hourData = [1200, 2800, 4100, 5200, 6800, 8200, 7100, 6400, 5800, 4900, 3200, 2100, 1400, 800, 300];
            // Each index h maps to hour h + 8, so the 15 amounts cover hours 8 through 22.
            for (int h = 0; h < hourData.Length; h++) hourly.Add(new() { Hour = h + 8, Amount = hourData[h] });
            // The counts agree with the page size in BuildFilter: 248 bills at 20 per page rounds
            // up to 13 pages.
            return new SalesReportResultDto
            {
                Summary = summary,
                Bills = bills,
                TopItems = topItems,
                Cashiers = cashiers,
                Categories = categories,
                HourlySales = hourly,
                TotalBillsCount = 248,
                TotalPages = 13
            };
        }
    }
}
