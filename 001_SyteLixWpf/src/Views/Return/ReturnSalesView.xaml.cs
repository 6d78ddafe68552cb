/*
 * Code-behind for the return-sales screen. On its first successful load it asks the view model to
 * load data, and it keeps keyboard focus on either the bill search box or the barcode box. It
 * numbers the details grid rows and prints return bills when asked through the messenger. Printing
 * maps the return onto the sales bill model, fills it into a DevExpress report file and sends it
 * to the default printer. The print handler is registered once in the constructor, while the
 * edit-focus handler and the grid subscription are added on each Loaded and removed on Unloaded.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using DAL;
using DevExpress.Drawing.Printing;
using DevExpress.XtraReports.UI;
using GalaSoft.MvvmLight.Messaging;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Wpf.Base;
using SyteLix.Wpf.Helpers;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.Return
{
    public partial class ReturnSalesView : ModuleViewBase, IComponentConnector
    {
        /// <summary>
        /// Set on the first Loaded that finds a view model and cleared again if loading fails.
        /// Later Loaded events, such as re-showing the view, then only restore focus, while a
        /// failed load is retried on the next Loaded.
        /// </summary>
        private bool _isLoaded;

        /// <summary>
        /// Base names of `.repx` files in the Reports folder beside the executable.
        /// ResolveReportPath tries the return-specific name first and then the sales template for
        /// the same paper size.
        /// </summary>
        const string ThermalReturnReport = "returnpos";
        const string A4ReturnReport = "returnbilla4";
        const string ThermalFallback = "smartpos";
        const string A4Fallback = "sellbilla4b2b";

        public ReturnSalesView()
        {
            InitializeComponent();
            // Registered in the constructor rather than in Loaded and not removed in Unloaded, so
            // "PrintOutReturnBill" requests are handled even while the view is unloaded.
            Messenger.Default.Register<PrintReturnBillPayload>(
                this, "PrintOutReturnBill", PrintOutReturnBill);
            Loaded += ReturnSalesView_OnLoaded;
            Unloaded += ReturnSalesView_OnUnloaded;
        }

        /// <summary>
        /// The view model is read from MainGrd's DataContext, not the view's own, and is null until
        /// that binding exists. Each use in this class checks it for null.
        /// </summary>
        private ReturnSalesModuleVM VM => MainGrd.DataContext as ReturnSalesModuleVM;

        private async void ReturnSalesView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Pairs with the unregister in Unloaded. Any "ReturnBillDetailsEdit" message restores
            // focus, whatever its bool value.
            Messenger.Default.Register<bool>(this, "ReturnBillDetailsEdit", _ => FocusInput());

            // Removing before adding keeps a single subscription when Loaded fires twice without
            // an Unloaded in between.
            ReturnDetailsGrid.ItemContainerGenerator.ItemsChanged -= Generator_ItemsChanged;
            ReturnDetailsGrid.ItemContainerGenerator.ItemsChanged += Generator_ItemsChanged;

            // When data is already loaded or there is no view model yet, the load is skipped and
            // only focus moves.
            if (_isLoaded || VM == null)
            {
                FocusInput();
                return;
            }

            // Set before the await, so a second Loaded that arrives during loading does not start
            // another load.
            _isLoaded = true;
            try
            {
                await VM.LoadDataAsync();
            }
            catch (Exception ex)
            {
                // Reset so the next Loaded tries again. The message text goes to whichever
                // receiver handles "ShowMessageWarning".
                _isLoaded = false;
                Messenger.Default.Send(ex.Message, "ShowMessageWarning");
            }
            FocusInput();
        }

        private void ReturnSalesView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Unregister<bool>(this, "ReturnBillDetailsEdit");
            ReturnDetailsGrid.ItemContainerGenerator.ItemsChanged -= Generator_ItemsChanged;
        }

        private void FocusInput()
        {
            // Queued at Input priority so focus is set after the current event and layout work
            // finishes, when the boxes' enabled state is current.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // While a saved bill is being viewed, focus is left where it is.
                if (VM == null || VM.IsViewingSavedBill) return;

                // Without direct entry and with no bill loaded (null, or SellBillId of 0 or less),
                // the search box gets focus. Otherwise the barcode box does. Example:
                // IsDirectEntry false and SellBillId 0 gives SearchBillBox, while IsDirectEntry
                // true always gives BarcodeBox.
                TextBox box = (!VM.IsDirectEntry && (VM.Bill == null || VM.Bill.SellBillId <= 0))
                    ? SearchBillBox
                    : BarcodeBox;
                // A disabled box is skipped. SelectAll makes the next keystrokes replace the
                // previous text.
                if (box != null && box.IsEnabled)
                {
                    box.Focus();
                    Keyboard.Focus(box);
                    box.SelectAll();
                }
            }));
        }

        private void ReturnDetailsGrid_OnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Headers are 1-based, so the row at index 0 shows "1".
            e.Row.Header = (e.Row.GetIndex() + 1).ToString();
        }

        private void Generator_ItemsChanged(object sender, ItemsChangedEventArgs e)
        {
            // LoadingRow only runs when a container is created, so rows that already exist keep
            // their old numbers after inserts or removals. This renumbers every realized row at
            // Background priority, after the containers are regenerated. Rows with no container
            // are skipped and get numbered by LoadingRow when they appear.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                for (int i = 0; i < ReturnDetailsGrid.Items.Count; i++)
                {
                    if (ReturnDetailsGrid.ItemContainerGenerator.ContainerFromIndex(i) is DataGridRow row)
                        row.Header = (i + 1).ToString();
                }
            }));
        }

        /// <summary>
        /// Runs as an async void message handler, so every failure is caught here and shown as full
        /// exception text.
        /// </summary>
        private async void PrintOutReturnBill(PrintReturnBillPayload p)
        {
            try
            {
                // Both parts are required: the branch supplies the company block and the QR seller
                // fields.
                if (p?.ReturnBill == null || p.Branch == null)
                {
                    MessageBox.Show("لا توجد بيانات كافية للطباعة", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var sellBill = ConvertReturnToSellBill(p.ReturnBill);
                // The QR code is built from the mapped bill, so its date and totals match the
                // printed ones.
                sellBill.Qrimg = GenerateQrBase64(p.Branch, sellBill);

                // Customer details are fetched only when a view model is present. Otherwise the
                // report gets null customer info.
                var ds = new SellBillDataSource
                {
                    SellBill = sellBill,
                    companyInfo = GetCompanyInfoToReport(p.Branch),
                    customersInfo = VM != null
                        ? await VM.GetCustomerInfoForPrintAsync(p.ReturnBill.CustomerId)
                        : null
                };

                // A null path means neither the preferred nor the fallback template exists, so
                // nothing is printed.
                string path = ResolveReportPath(p.IsPrintA4);
                if (path == null)
                {
                    MessageBox.Show("ملف تصميم الطباعة غير موجود بمجلد Reports.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                XtraReport report = XtraReport.FromFile(path, true);
                // A one-element list makes the report render exactly this one bill.
                report.DataSource = new List<SellBillDataSource> { ds };

                // A new PrinterSettings points at the system default printer. IsValid is false
                // when there is none.
                var printerSettings = new PrinterSettings();
                if (!printerSettings.IsValid)
                {
                    MessageBox.Show("لا توجد طابعة افتراضية في النظام.");
                    return;
                }
                report.PrinterName = printerSettings.PrinterName;

                // Thermal layout: custom roll paper 285 wide by 718 high in the report's units,
                // with zero margins, portrait, and no margin warning.
                if (!p.IsPrintA4)
                {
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

                    // Lets the footer follow the last detail line directly instead of being pushed
                    // to the page bottom or kept whole.
                    if (report.Bands[BandKind.ReportFooter] is ReportFooterBand footer)
                    {
                        footer.PrintAtBottom = false;
                        footer.KeepTogether = false;
                    }
                }

                report.CreateDocument();
                report.Print("");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "خطأ الطباعة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string ResolveReportPath(bool isA4)
        {
            // Example: isA4 false checks Reports/returnpos.repx, then Reports/smartpos.repx, and
            // returns null if both are missing.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports");
            string preferred = Path.Combine(dir, (isA4 ? A4ReturnReport : ThermalReturnReport) + ".repx");
            if (File.Exists(preferred)) return preferred;
            string fallback = Path.Combine(dir, (isA4 ? A4Fallback : ThermalFallback) + ".repx");
            return File.Exists(fallback) ? fallback : null;
        }

        /// <summary>Maps a return bill onto the sales bill model so the
        /// sales receipt template can be reused.</summary>
        private static SellBill ConvertReturnToSellBill(ReturnSellBillDto r)
        {
            // The paid amount is the full total and the remainder is 0. Only lines with a positive
            // ReturnQuantity are kept, and that quantity becomes the printed quantity. Example:
            // return quantities 2 and 0 give a single line of quantity 2.
            return new SellBill
            {
                Id = r.Id,
                BillNumber = r.ReturnBillNumber,
                BillDate = r.BillDate,
                CustomerId = r.CustomerId,
                CustomerName = r.CustomerName,
                CustomerPhone = r.CustomerPhone,
                EmpId = r.EmpId,
                EmpName = r.EmpName,
                PayMethodAr = "مرتجع مبيعات",
                PayMethod = "Return",
                PayedAmount = r.Total,
                RemainAmount = 0,
                Discount = r.Discount,
                Tax = r.Tax,
                TotalBeforTax = r.TotalBeforTax,
                Total = r.Total,
                Details = r.Details.Where(d => d.ReturnQuantity > 0)
                    .Select(d => new DAL.SellBillDetails
                    {
                        ItemId = d.ItemId,
                        ItemName = d.ItemName,
                        Barcode = d.Barcode,
                        Quantity = d.ReturnQuantity,
                        ItemDisplayPrice = d.ItemDisplayPrice,
                        PriceNoTax = d.PriceNoTax,
                        IsSellTaxIncluded = d.IsSellTaxIncluded,
                        BuyPrice = d.BuyPrice,
                        ItemCoast = d.ItemCoast,
                        SubTotal = d.SubTotal
                    }).ToList()
            };
        }

        private static CompanyInfoDto GetCompanyInfoToReport(Branches branches)
        {
            // Branch fields are copied field by field. The report template selector Rpttemplate
            // takes the branch's DefaultPrinterType.
            return new CompanyInfoDto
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
                Rpttemplate = branches.DefaultPrinterType
            };
        }

        private static string GenerateQrBase64(Branches branch, SellBill bill)
        {
            // The date uses the round-trip "o" format. The totals use the current culture's
            // default ToString, and Result is stored as the bill's Qrimg.
            var qr = new FatooraGenerateQrCode
            {
                SellerName = branch.BranchName,
                SellerTaxNumber = branch.VatNo,
                InvoiceDate = bill.BillDate.ToString("o"),
                InvoiceTotalAmount = bill.Total.ToString(),
                InvoiceTaxAmount = bill.Tax.ToString()
            };
            return qr.Result;
        }
    }
}
