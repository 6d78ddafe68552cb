/*
 * Code-behind for a point-of-sale bill screen. It reacts to view-model messages, steers keyboard
 * focus and cell editing in the bill grid, puts price and quantity edits through an approval flow,
 * and prints or archives bills as reports. Messages arrive through the default messenger under
 * string tokens and become grid actions, such as opening the last line's quantity cell. Loading
 * awaits the view model's approval settings, loads data once, then checks for an open shift.
 * Printing builds one data source from the bill, branch and customer, picks a report template
 * file, and either sends it to the default roll printer or opens a preview that can export a PDF
 * into a dated archive folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DevExpress.XtraReports.UI;
using GalaSoft.MvvmLight.Messaging;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Wpf.Base;
using SyteLix.Wpf.Helpers;
using static SyteLix.Wpf.Helpers.PH;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.SalesModules
{
    public partial class NewSalesView : ModuleViewBase
    {
        /// <summary>
        /// Assigned only by the repository-taking constructor; the title constructor leaves all
        /// three fields null.
        /// </summary>
        private readonly IBranchRepository _branchRepository;
        private readonly ISellBillRepository _sellBillRepository;
        private readonly ICustomerRepository _customerRepository;

        /// <summary>
        /// Flag to ensure async load happens only once
        /// </summary>
        private bool _loadedOnce = false;

        /// <summary>
        /// The bill line whose price edit has already been approved.
        /// </summary>
        private SellBillDetailDto _priceEditApprovedFor;

        /// <summary>
        /// Null when the grid's DataContext is not a NewSalesModuleVM, so callers check for null
        /// before using it.
        /// </summary>
        public NewSalesModuleVM Vm => MainGrd.DataContext as NewSalesModuleVM;

        /// <summary>
        /// Registers one handler per messenger token, so the view model can drive the grid without
        /// holding a reference to it. A message is delivered only when both its token string and
        /// its payload type match the registration.
        /// </summary>
        public NewSalesView(IBranchRepository branchRepository, ISellBillRepository sellBillRepository, ICustomerRepository customerRepository)
        {
            InitializeComponent();
            Messenger.Default.Register<bool>(this, "BillDetailsEdit", SetGridFocus);
            Messenger.Default.Register<bool>(this, "BillDetailsCnclEdit", SetBillDetailsCnclEdit);
            Messenger.Default.Register<List<SellBillDetailDto>>(this, "ShowBill", ShowBill);
            Messenger.Default.Register<bool>(this, "NewItemNotFound", ItemNotFound);
            Messenger.Default.Register<bool>(this, "GoToQuantityCell", GoToQuantityCell);
            Messenger.Default.Register<bool>(this, "GoToPriceCell", GoToPriceCell);
            Messenger.Default.Register<bool>(this, "QuantityNotAllowd", QuantityNotAllowd);
            Messenger.Default.Register<SellBillDetailDto>(this, "ScrollToBillLine", ScrollToBillLine);
            // Both print tokens end in PrintOutBillDev; the payload's IsPrintA4 flag chooses the
            // template name passed as the second argument.
            Messenger.Default.Register<PrintBillPayload>(this, "PrintBill", p => PrintOutBillDev(p, p.IsPrintA4 ? "sellbilla4b2b" : "smartpos"));
            Messenger.Default.Register<PrintBillPayload>(this, "PrintMaintSanad", p => PrintOutBillDev(p, p.IsPrintA4 ? "maintsanad" : "maintsanad"));



            // Stores 1 under the application-wide WeightBarcodeType key, where any code using
            // Application.Current.Properties can read it.
            Application.Current.Properties["WeightBarcodeType"] = 1;
            this.Focusable = true;
            // Each time the view loads, keyboard focus goes to the view itself so its key handlers
            // receive key presses.
            Loaded += (s, e) => { Keyboard.Focus(this); };

            AddHotKeys();
            Barcode.Focus();
            _branchRepository = branchRepository;
            _sellBillRepository = sellBillRepository;
            _customerRepository = customerRepository;
        }
        public static TextBox ActiveTextBox;
        private readonly System.Globalization.CultureInfo arSA = System.Globalization.CultureInfo.CreateSpecificCulture("ar-SA");
        /// <summary>
        /// Runs on every load. The view's input bindings are copied onto the host window each time,
        /// so the shortcuts work while focus is elsewhere in the window. Sales approval settings
        /// are refreshed on every load. The data load, the BillType subscription, the shift check
        /// and the customer screen start run only on the first load.
        /// </summary>
        private async void SalesView_OnLoaded(object sender, RoutedEventArgs e)
        {
            this.Focusable = true;
            Keyboard.Focus(this);
            gv_Products.Focusable = true;

            SetPermession_Settings();
            gv_Products.Focus();
            var window = Window.GetWindow(this);
            foreach (var kb in this.InputBindings)
                window.InputBindings.Add(kb as System.Windows.Input.InputBinding);

            // ✅ Await sales approval settings before loading data
            if (MainGrd.DataContext is NewSalesModuleVM approvalVm)
                await approvalVm.RefreshSalesApprovalAsync();

            // This latch also keeps the PropertyChanged handler below from being attached more
            // than once when the view loads again.
            if (_loadedOnce) return;
            _loadedOnce = true;

            if (MainGrd.DataContext is NewSalesModuleVM vm)
            {
                await vm.LoadDataAsync();

                // Update column visibility based on the bill type
                UpdateBillTypeColumnsVisibility(vm.BillType);
                // Column visibility is set once after the load and again on each later BillType
                // change.
                vm.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == nameof(NewSalesModuleVM.BillType))
                        UpdateBillTypeColumnsVisibility(vm.BillType);
                };

                // Check for active shift
                await CheckActiveShiftAsync(vm);

                // Open the customer-facing screen.
                Helpers.CustomerScreenManager.Start(vm, Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Up or Down on a quantity cell that is not being edited changes that line's quantity by
        /// one without opening the editor.
        /// </summary>
        private void QtyCell_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Up && e.Key != Key.Down) return;

            // The handler is wired to cells, so the sender is always cast to DataGridCell.
            var cell = (DataGridCell)sender;

            // No quantity to adjust while the cell holds an edit textbox (typing),
            // when it belongs to the new-item placeholder row, or when no product
            // has been added yet.
            if (cell.IsEditing ||
                cell.DataContext == CollectionView.NewItemPlaceholder ||
                (dynamic)cell.DataContext == null)
                return;

            // Bindings on this cell parse QuantityStr, so the value is the string
            // property rather than the numeric Quantity.
            decimal current;
            // On a failed parse TryParse leaves current at 0, so Up gives 1 and Down is raised to
            // 1 by the floor below. Examples: "3" with Up becomes "4"; "1" with Down becomes 0,
            // then 1.
            decimal.TryParse((string)((dynamic)cell.DataContext).QuantityStr,
                NumberStyles.Any, CultureInfo.CurrentCulture, out current);

            current += e.Key == Key.Up ? 1 : -1;
            // The floor of 1 keeps the arrow keys from making a line zero or negative.
            if (current < 1) current = 1;

            ((dynamic)cell.DataContext).QuantityStr = current.ToString(CultureInfo.CurrentCulture);
            e.Handled = true; // keep the grid from also moving to the next row
        }

        /// <summary>
        /// Checks if the employee has an open shift.
        /// If not, offers to open one in the OpenShiftWindow.
        /// </summary>
        private async Task CheckActiveShiftAsync(NewSalesModuleVM vm)
        {
            // With no signed-in user the id is 0 and no check is made.
            var empId = SessionService.CurrentUser?.Id ?? 0;
            var empName = SessionService.CurrentUser?.FullName ?? "";
            if (empId <= 0) return;

            // The lookup is by employee id only, so an open shift anywhere counts.
            var activeShift = await vm.ShiftSessionRepository.GetActiveShiftForEmployeeAsync(empId);
            if (activeShift != null) return; // Already has an open shift

            // No open shift - ask the user if they want to open one
            var result = MessageBox.Show(
                "ما عندك وردية مفتوحة حاليًا.\nهل تحب تفتح وردية الآن؟",
                "تنبيه - لا توجد وردية مفتوحة",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes leaves the screen usable without a shift.
            if (result != MessageBoxResult.Yes) return;

            {
                // The branch comes from the current bill. The dialog is modal and owned by the
                // host window, so this method returns only after it closes.
                var window = new SyteLix.Wpf.Views.Shifts.OpenShiftWindow(
                    vm.ShiftSessionRepository,
                    empId,
                    empName,
                    vm.Bill.BranchId,
                    vm.Bill.BranchName ?? "");
                window.Owner = Window.GetWindow(this);
                window.ShowDialog();
            }
        }

        /// <summary>
        /// Shows the details and lobes-average columns only for bill type "3".
        /// </summary>
        private void UpdateBillTypeColumnsVisibility(string billType)
        {
            // This is an exact string match on "3"; any other value, null included, collapses both
            // columns.
            var visibility = billType == "3" ? Visibility.Visible : Visibility.Collapsed;
            DetailsColumn.Visibility = visibility;
            LobesAvgColumn.Visibility = visibility;
        }




        private void AddHotKeys()
        {
            try
            {
                RoutedCommand command1 = new RoutedCommand();
                command1.InputGestures.Add(new KeyGesture(Key.A, ModifierKeys.Alt));

                RoutedCommand command2 = new RoutedCommand();
            }
            catch (System.Exception ex)
            {
            }
        }
        /// <summary>
        /// When the grid loads, keyboard focus moves from it to the next focusable element.
        /// </summary>
        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as DataGrid).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        /// <summary>
        /// Converts a sequence into a DataTable whose columns are the public properties of the
        /// first record's runtime type. Nullable&lt;T&gt; properties are unwrapped to T, because
        /// DataColumn does not take Nullable types. Null values are written as DBNull. A null or
        /// empty sequence returns an empty table with no columns.
        /// </summary>
        public DataTable LINQResultToDataTable<T>(IEnumerable<T> Linqlist)
        {
            DataTable dt = new DataTable();
            PropertyInfo[] columns = null;

            if (Linqlist == null) return dt;

            foreach (T Record in Linqlist)
            {
                // Columns are fixed by the first record, and every later record is read with these
                // same PropertyInfo objects, so the records are expected to share that type.
                if (columns == null)
                {
                    columns = Record.GetType().GetProperties();
                    foreach (PropertyInfo GetProperty in columns)
                    {
                        Type colType = GetProperty.PropertyType;
                        if ((colType.IsGenericType) && (colType.GetGenericTypeDefinition()
                            == typeof(Nullable<>)))
                        {
                            colType = colType.GetGenericArguments()[0];
                        }

                        dt.Columns.Add(new DataColumn(GetProperty.Name, colType));
                    }
                }

                DataRow dr = dt.NewRow();

                foreach (PropertyInfo p in columns)
                {
                    // A DataRow cell cannot hold null, so null becomes DBNull.Value.
                    dr[p.Name] = p.GetValue(Record, null) ?? DBNull.Value;
                }

                dt.Rows.Add(dr);
            }
            return dt;
        }
        /// <summary>
        /// Takes in an object and converts it to a single-row DataTable for the DataSource of a report
        /// </summary>
        /// <param name="o">The object whose properties become the columns</param>
        /// <returns>A DataTable with one row holding the object's property values</returns>
        public static DataTable ObjectToData(object o)
        {
            // The one row is added before any column exists; each column added afterwards gets a
            // cell in that row.
            DataTable dt = new DataTable("OutputData");
            DataRow dr = dt.NewRow();
            dt.Rows.Add(dr);

            o.GetType().GetProperties().ToList().ForEach(f =>
            {
                try
                {
                    // Reading the value first means a throwing getter stops this property before
                    // its column is added, and the empty catch skips it. A property whose type
                    // DataColumn rejects, such as a Nullable type, is skipped the same way.
                    f.GetValue(o, null);
                    dt.Columns.Add(f.Name, f.PropertyType);
                    dt.Rows[0][f.Name] = f.GetValue(o, null);
                }
                catch { }
            });

            return dt;
        }

        /// <summary>
        /// Opens the price cell of the last line that has a barcode.
        /// </summary>
        private void GoToPriceCell(bool obj)
        {
            BeginEditLastItemCell(this.PriceColumn);
        }

        /// <summary>
        /// After a scan/search/undo/delete, make sure the focused line is visible.
        /// WPF's <see cref="DataGrid.ScrollIntoView(object)"/> does not scroll if the row
        /// is already inside the viewport, so the line could be off-screen when there are
        /// more lines than the grid can show. Select and scroll to it, then bring the
        /// trailing row into view when the line is the last live one.
        /// </summary>
        private void ScrollToBillLine(SellBillDetailDto line)
        {
            if (line == null) return;
            // Background priority lets the bound collection and the grid layout catch up with the
            // change that sent the message before the lookup runs.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                if (!gv_Products.Items.Contains(line)) return; // bound list hasn't caught up yet

                gv_Products.SelectedItem = line;
                // UpdateLayout makes the grid measure its current rows before ScrollIntoView uses
                // them.
                gv_Products.UpdateLayout();
                gv_Products.ScrollIntoView(line);

                // The last live (non-placeholder) line always stays fully visible.
                int index = gv_Products.Items.IndexOf(line);
                int tail = gv_Products.Items.Count - 1; // trailing NewItemPlaceholder
                if (index >= 0 && tail > index && tail - index <= 1)
                    gv_Products.ScrollIntoView(gv_Products.Items[tail]);
            }));
        }

        /// <summary>
        /// Opens the quantity cell of the last line that has a barcode.
        /// </summary>
        private void GoToQuantityCell(bool obj)
        {
            BeginEditLastItemCell(this.QtyColumn);
        }

        /// <summary>
        /// Puts the edit box straight into the given column of the last live bill line, so
        /// the cashier can type a new quantity/price without the full-row flash an entire
        /// row edit produces. Shared by the qty and price paths.
        /// </summary>
        private void BeginEditLastItemCell(System.Windows.Controls.DataGridColumn column)
        {
            // Edit the last line that actually has a product in it, skipping the empty
            // placeholder row that New mode appends for adding new lines.
            var lastItem = gv_Products.Items.OfType<SellBillDetailDto>()
                .LastOrDefault(x => !string.IsNullOrEmpty(x.Barcode));
            // No line has a barcode yet, for example on an empty bill, so there is nothing to
            // edit.
            if (lastItem == null) return;

            BeginEditCell(lastItem, column);
        }

        /// <summary>
        /// Puts the edit box straight into the given column of <paramref name="item"/> (moving
        /// only that one cell's edit box), so the cashier can type a new value without the
        /// full-row flash an entire row edit produces. Shared by the qty path, the price
        /// approval flow, and the quantity-decrease approval flow.
        /// </summary>
        private void BeginEditCell(SellBillDetailDto item, System.Windows.Controls.DataGridColumn column)
        {
            // ScrollIntoView with the column brings both the row and that cell into view before
            // the current cell moves.
            if (item == null || column == null) return;

            gv_Products.ScrollIntoView(item, column);
            // Clearing SelectedCells first leaves the target as the only selected cell.
            gv_Products.SelectedCells.Clear();
            var cellInfo = new DataGridCellInfo(item, column);
            gv_Products.CurrentCell = cellInfo;
            gv_Products.SelectedCells.Add(cellInfo);

            // Open the editor once the grid has laid the cell out, then focus the
            // editor's textbox and select its text.
            Dispatcher.InvokeAsync(() =>
            {
                // BeginEdit edits the grid's CurrentCell, which is why CurrentCell is set before
                // this callback is queued.
                gv_Products.BeginEdit();

                // If any lookup here returns null (row not realized, or a cell with no TextBox),
                // the editor stays open but is not focused.
                var row = gv_Products.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
                if (row == null) return;
                var cellContent = column.GetCellContent(row);
                var cell = cellContent?.Parent as DataGridCell;
                if (cell == null) return;
                var textBox = FindVisualChild<TextBox>(cell);
                if (textBox == null) return;
                textBox.Focus();
                textBox.SelectAll();
            }, System.Windows.Threading.DispatcherPriority.Background);

        }
        /// <summary>
        /// Finds a child of the specific type in the visual tree
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Depth-first search that checks each child before descending into it. It returns the
            // first match, or null when nothing matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T result) return result;
                var childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null) return childOfChild;
            }
            return null;
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // ActiveTextBox is static, so the last focused textbox is shared by every instance of
            // this view.
            ActiveTextBox = sender as TextBox;
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each text input must be exactly one digit or a dot. "5" and "." pass; "," and "-"
            // are blocked, and so is multi-character input such as an IME commit.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9.]$");
        }
        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter is always swallowed here, so the grid's own Enter handling never runs. Inside
            // a textbox that sits directly in a cell, Enter moves focus to the next element
            // instead.
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox tb && tb.Parent is DataGridCell)
                {
                    e.Handled = true;
                    MoveToNextCell();
                }
                else
                {
                    e.Handled = true;
                }
            }
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Focus moves from whatever element has keyboard focus, which may differ from the
                // sender, to the next one in tab order.
                if (Keyboard.FocusedElement is UIElement cell)
                {
                    cell.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
            }
        }

        private void MoveToNextCell()
        {
            if (Keyboard.FocusedElement is UIElement ui)
                ui.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private void SetBillDetailsCnclEdit(bool obj)
        {

            // Invoke runs the body on the UI thread and blocks the sender until it finishes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                gv_Products.CancelEdit();
                Barcode.Focus();
            });

        }

        /// <summary>
        /// Replaces the grid's DataContext with the list, so bindings inside the grid resolve
        /// against the list instead of the inherited view model.
        /// </summary>
        private void ShowBill(List<SellBillDetailDto> obj)
        {
            this.gv_Products.DataContext = obj;
        }

        /// <summary>
        /// Registers only five message tokens; the quantity, price, scroll and print messages are
        /// not handled by a view built this way, and the repository fields stay unassigned.
        /// </summary>
        public NewSalesView(string title) : base(title)
        {
            Messenger.Default.Register<bool>(this, "BillDetailsEdit", SetGridFocus);
            Messenger.Default.Register<bool>(this, "BillDetailsCnclEdit", SetBillDetailsCnclEdit);
            Messenger.Default.Register<List<SellBillDetailDto>>(this, "ShowBill", ShowBill);
            Messenger.Default.Register<bool>(this, "NewItemNotFound", ItemNotFound);
            Messenger.Default.Register<bool>(this, "QuantityNotAllowd", QuantityNotAllowd);
            this.InitializeComponent();
        }

        /// <summary>
        /// Beeps and shows two messages, then selects the last line that has a barcode, scrolls to
        /// it and moves focus on from its row.
        /// </summary>
        private void QuantityNotAllowd(bool obj)
        {
            SystemSounds.Hand.Play();
            Messages_Methods.ShowMessage(" تحذير ! كمية الصنف غير متاحه هل تريد متابعة الفاتورة?.", Enumerations.MessageType.Question);
            MessageBox.Show("الصنف غير موجود");
            var line = gv_Products.Items.OfType<SellBillDetailDto>()
                .LastOrDefault(x => !string.IsNullOrEmpty(x.Barcode));
            if (line == null) return;
            this.gv_Products.SelectedItem = line;
            gv_Products.ScrollIntoView(line);
            (gv_Products.ItemContainerGenerator.ContainerFromItem(line) as DataGridRow)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private void ItemNotFound(bool obj)
        {

            // Clears and focuses the barcode box, ready for the next scan.
            SetGridFocus(true);


        }


        /// <summary>
        /// Returns the cell at a row and column index. When the generator has no container yet, it
        /// scrolls to realize the row or cell and tries again. Returns null when the row cannot be
        /// produced.
        /// </summary>
        public DataGridCell GetCell(int row, int column)
        {
            DataGridRow rowContainer = GetRow(row);

            if (rowContainer != null)
            {
                // Cell containers live under the row's DataGridCellsPresenter, which is found by a
                // depth-first visual search.
                DataGridCellsPresenter presenter = GetVisualChild<DataGridCellsPresenter>(rowContainer);

                // try to get the cell but it may possibly be virtualized

                DataGridCell cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);

                if (cell == null)
                {
                    gv_Products.ScrollIntoView(rowContainer, gv_Products.Columns[column]);
                    cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
                }
                return cell;
            }
            return null;
        }
        public DataGridRow GetRow(int index)
        {
            // ContainerFromIndex returns null for a row that is not realized, so the row is
            // scrolled into view and fetched again. An index outside Items throws from the
            // indexer.
            DataGridRow row = (DataGridRow)gv_Products.ItemContainerGenerator.ContainerFromIndex(index);
            if (row == null)
            {
                // may be virtualized, bring into view and try again
                gv_Products.ScrollIntoView(gv_Products.Items[index]);
                row = (DataGridRow)gv_Products.ItemContainerGenerator.ContainerFromIndex(index);
            }
            return row;
        }

        /// <summary>
        /// Same depth-first, first-match search as FindVisualChild, but static and limited to
        /// Visual.
        /// </summary>
        private static T GetVisualChild<T>(System.Windows.Media.Visual parent) where T : System.Windows.Media.Visual
        {
            T child = default(T);
            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                System.Windows.Media.Visual v = (System.Windows.Media.Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                {
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }

        /// <summary>
        /// Only a true payload acts; the work runs on the UI thread through Dispatcher.Invoke.
        /// </summary>
        private void SetGridFocus(bool obj)
        {
            if (obj)
            {
                Dispatcher.Invoke(() =>
                {
                    Barcode.Focus();
                    Barcode.Text = "";
                });
            }
        }


        /// <summary>
        /// Yields only rows that currently have containers, so rows not realized are skipped. A
        /// grid with no ItemsSource yields a single null.
        /// </summary>
        public IEnumerable<DataGridRow> GetDataGridRows(DataGrid grid)
        {
            var itemsSource = grid.ItemsSource;
            if (null == itemsSource)
            {
                yield return null;
                yield break;
            }
            foreach (var item in itemsSource)
            {
                var row = grid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
                if (null != row) yield return row;
            }
        }

        public void InvoiceDataGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A click that lands outside any row clears the grid's selection.
            var clickedItem = UIHelpers.TryFindParent<DataGridRow>(e.OriginalSource as DependencyObject);


            if (clickedItem == null)
            {
                (sender as DataGrid).SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Reads the view model from the resource keyed SLocator, not from the grid's DataContext;
        /// the cast throws if that resource is another type.
        /// </summary>
        private NewSalesModuleVM GetSalesVM()
        {
            return (NewSalesModuleVM)this.FindResource("SLocator");

        }

        public void SetPermession_Settings()
        {

        }

        /// <summary>
        /// The grid's delete command asks for confirmation first. Answering No marks the command
        /// handled so the grid does not delete. Answering Yes passes the event args to the view
        /// model's DeleteSelectedItemPackage.
        /// </summary>
        public void IPDataGrid_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == DataGrid.DeleteCommand)
            {
                var result = MessageBox.Show("هل انت متأكد أنك تريد حذف هذا الصنف من الفاتورة ؟",
                "تأكيد", MessageBoxButton.YesNo);

                if (result != MessageBoxResult.Yes)
                {
                    e.Handled = true;
                    return;
                }
                var viewModel = MainGrd.DataContext as NewSalesModuleVM;
                viewModel.DeleteSelectedItemPackage(e);
            }

        }

        /// <summary>
        /// Enter with non-empty text sends the trimmed text to the view model's barcode lookup.
        /// Clearing the box is left to the SetGridFocus message path.
        /// </summary>
        private void Barcode_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !string.IsNullOrEmpty(Barcode.Text))
            {

                (MainGrd.DataContext as NewSalesModuleVM).ReadItemByBarcode(Barcode.Text.Trim());

            }
        }


        /// <summary>
        /// Runs whenever a cell edit ends, committed or cancelled. Quantity commits go to
        /// GuardQuantityDecrease. Commits in the column matched by header text fill the line from
        /// its barcode, after the binding has written the barcode.
        /// </summary>
        private async void gv_Products_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Reset the per-cell approved-latch for the price column; a price edit completed
            // normally must re-prompt, and the next edit of the same cell goes through
            // BeginningEdit anyway.
            if (e.Column == PriceColumn)
                _priceEditApprovedFor = null;

            if (e.EditAction == DataGridEditAction.Commit)
            {
                if (e.Column == QtyColumn)
                {
                    GuardQuantityDecrease(e);
                    return;
                }
                // This column is found by its header text, so the branch runs only while the
                // header matches this literal exactly.
                if (e.Column.Header?.ToString() == "كود الصنف")
                {
                    if (e.Row?.Item is not SellBillDetailDto detail) return;
                    var vm = MainGrd.DataContext as NewSalesModuleVM;
                    // Background priority lets the cell binding push the typed barcode into detail
                    // first. A line whose ItemName is already set has been filled before and is
                    // left alone.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(async () =>
                    {
                        var barcode = detail.Barcode;
                        if (string.IsNullOrWhiteSpace(barcode)) return;
                        if (!string.IsNullOrWhiteSpace(detail.ItemName)) return;
                        await vm.FillExistingDetailFromBarcodeAsync(detail, barcode);
                    }));
                }
            }
        }

        /// <summary>
        /// Handles clicking into the price cell, before any edit begins. An edit that was
        /// already approved for this line (<see cref="NewSalesModuleVM.ApprovePriceEditAsync"/>
        /// returned true) is allowed through as-is; otherwise the click is canceled and the
        /// approval is requested, so a price cannot be typed in from the grid without the
        /// change being approved.
        /// </summary>
        private void gv_Products_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Sequence for a price edit: the first BeginningEdit is cancelled and approval is
            // requested. On approval the latch holds this line and BeginEditCell reopens the cell,
            // so the second BeginningEdit passes. CellEditEnding then clears the latch, so the
            // next edit asks again.
            if (e.Column != PriceColumn)
                return;

            var vm = Vm;
            if (vm == null || !vm.RequiresSalesApproval)
                return;

            var line = (e.Row?.Item as SellBillDetailDto);
            if (line == null)
                return;

            // ReferenceEquals compares the line object itself, so another line holding the same
            // values still asks for approval.
            if (ReferenceEquals(_priceEditApprovedFor, line))
                return; // this line's price edit was already approved

            // The cancel takes effect at once; the approval dialog runs later, after this event
            // has returned.
            e.Cancel = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(async () =>
            {
                if (!await vm.ApprovePriceEditAsync(line))
                    return;
                _priceEditApprovedFor = line;
                BeginEditCell(line, PriceColumn);
            }));
        }

        /// <summary>
        /// Intercepts a quantity cell edit that would decrease the line. The committed value
        /// is diffed here; when the number went down and approval is required, the editor is
        /// reset to the line's original quantity and the new quantity is applied through the
        /// approval flow.
        /// </summary>
        private void GuardQuantityDecrease(DataGridCellEditEndingEventArgs e)
        {
            // Example: the line holds 5 and the editor holds "3". 3 < 5, so the editor text is put
            // back to the line's quantity, the commit writes that value back, and the view model
            // then applies "3" through approval with 5 as the old value. Typing "5" or "7" returns
            // here and commits normally.
            var vm = Vm;
            if (vm == null || !vm.RequiresSalesApproval)
                return;

            if (e.Row?.Item is not SellBillDetailDto line || string.IsNullOrEmpty(line.Barcode))
                return; // placeholder row, not a saved line

            if (e.EditingElement is not TextBox editor)
                return;

            var oldQty = line.Quantity;
            var newText = editor.Text?.Trim() ?? "";
            if (NewSalesModuleVM.ParseQuantity(newText) >= oldQty)
                return;

            // Rewriting the editor before the commit finishes keeps the lower value from reaching
            // the line without approval.
            editor.Text = line.QuantityStr ?? oldQty.ToString(CultureInfo.InvariantCulture);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(async () =>
            {
                await vm.ApplyQuantityWithApprovalAsync(line, oldQty, newText);
            }));
        }

        /// <summary>
        /// Row commits for lines with a barcode are sent to the view model's UpdateBillDetailItem;
        /// the empty placeholder row is skipped.
        /// </summary>
        private void IPDataGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Commit)
            {
                var detail = (e.Row.DataContext as SellBillDetailDto);
                if (!string.IsNullOrEmpty(detail.Barcode))
                {
                    var vm = MainGrd.DataContext as NewSalesModuleVM;
                    vm.UpdateBillDetailItem(detail);
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        private void KeyBinding_Changed(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Any answer other than Cancel deletes. The button's CommandParameter, as a string,
        /// identifies the line.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {

            if (MessageBox.Show("هل انت متأكد أنك تريد حذف الصنف  ؟",
                     "تأكيد", MessageBoxButton.OKCancel) != MessageBoxResult.Cancel)
            {
                var selectedOptionID = Convert.ToString(((Button)sender).CommandParameter);


                var viewModel = MainGrd.DataContext as NewSalesModuleVM;
                viewModel.DeleteSelectedItem(selectedOptionID);

            }


        }

        private void HelpWin_Click(object sender, RoutedEventArgs e)
        {

        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {

        }

        private void NextBill_Click(object sender, RoutedEventArgs e)
        {

            // Example with 5 entries: index 2 goes to 3, index 4 stays, index -1 goes to 0 and
            // then 1, and index 0 goes to 1. The bill is searched only when the selected value
            // converts to a number above 0.
            var selectedIndex = CbxBills.SelectedIndex;
            if (selectedIndex < CbxBills.Items.Count - 1)
                CbxBills.SelectedIndex = selectedIndex + 1;

            if (selectedIndex == -1 || selectedIndex == 0)
                CbxBills.SelectedIndex = 1;

            // Convert.ToInt64 turns a null SelectedValue into 0, which skips the search; a
            // non-numeric value throws.
            var SelectedValue = Convert.ToInt64(CbxBills.SelectedValue);
            if (SelectedValue > 0)
                (MainGrd.DataContext as NewSalesModuleVM).SearchSelectedBill(SelectedValue);
        }

        private void PrevBill_Click(object sender, RoutedEventArgs e)
        {
            // Example: index 3 goes to 2, index 1 goes to 0, and index 0 or -1 goes to 1.
            var selectedIndex = CbxBills.SelectedIndex;
            if (selectedIndex == -1 || selectedIndex == 0)
                CbxBills.SelectedIndex = 1;

            if (selectedIndex > 0)
                CbxBills.SelectedIndex = selectedIndex - 1;

            var SelectedValue = Convert.ToInt64(CbxBills.SelectedValue);
            if (SelectedValue > 0)
                (MainGrd.DataContext as NewSalesModuleVM).SearchSelectedBill(SelectedValue);
        }
        private void FirstBill_Click(object sender, RoutedEventArgs e)
        {
            // Ends on index 1 whenever the list is not empty.
            var selectedIndex = CbxBills.SelectedIndex;
            if (selectedIndex == -1 || selectedIndex == 0)
                CbxBills.SelectedIndex = 1;

            if (CbxBills.Items.Count > 0)
                CbxBills.SelectedIndex = 1;

            var SelectedValue = Convert.ToInt64(CbxBills.SelectedValue);
            if (SelectedValue > 0)
                (MainGrd.DataContext as NewSalesModuleVM).SearchSelectedBill(SelectedValue);
        }

        private void LastBill_Click(object sender, RoutedEventArgs e)
        {
            // Ends on the last index whenever the list is not empty.
            var selectedIndex = CbxBills.SelectedIndex;
            if (selectedIndex == -1 || selectedIndex == 0)
                CbxBills.SelectedIndex = 1;

            if (CbxBills.Items.Count > 0)
                CbxBills.SelectedIndex = CbxBills.Items.Count - 1;


            var SelectedValue = Convert.ToInt64(CbxBills.SelectedValue);
            if (SelectedValue > 0)
                (MainGrd.DataContext as NewSalesModuleVM).SearchSelectedBill(SelectedValue);
        }
        
/// <summary>
/// Keeps the bill's CustomerName in step with free text typed into the customer combo, including
/// names not in its list.
/// </summary>
private void CustomerCombo_PreviewTextInput(object sender, TextCompositionEventArgs e)
{
    var cb = sender as ComboBox;
    if (cb != null)
    {
        var vm = MainGrd.DataContext as NewSalesModuleVM;
        // The typed character is added after this event: read the text once it is in.
        if (vm?.Bill != null)
            Dispatcher.BeginInvoke(new Action(() => vm.Bill.CustomerName = cb.Text), System.Windows.Threading.DispatcherPriority.Input);
    }
}

/// <summary>
/// Clears the previous keyword, results and selection on the shared view model before opening the
/// modal search window bound to it, so each search starts empty.
/// </summary>
private void Search_Click(object sender, RoutedEventArgs e)
{
    var vm = (NewSalesModuleVM)MainGrd.DataContext;
    vm.BillSearchDialogKeyword = string.Empty;
    vm.BillSearchResults = new System.Collections.ObjectModel.ObservableCollection<SellBillSearchResultDto>();
    vm.SelectedBillSearchResult = null;
    var searchWindow = new SearchBillWindow { DataContext = vm, Owner = Window.GetWindow(this) };
    searchWindow.ShowDialog();
}

        /// <summary>
        /// Same confirm-and-delete path as Button_Click_1: any answer but Cancel deletes the line
        /// named by CommandParameter.
        /// </summary>
        private void DeleteItem_Click(object sender, RoutedEventArgs e)
        {

            if (MessageBox.Show("هل انت متأكد أنك تريد حذف الصنف  ؟",
                            "تأكيد", MessageBoxButton.OKCancel) != MessageBoxResult.Cancel)
            {
                var selectedOptionID = Convert.ToString(((Button)sender).CommandParameter);

                var viewModel = MainGrd.DataContext as NewSalesModuleVM;
                viewModel.DeleteSelectedItem(selectedOptionID);


            }

        }

        private void MixedPayment_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// F12 and F11 open the payment dialogs without marking the key handled; only Ctrl+F1 is
        /// marked handled.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F12)
                OpenMixedPaymentPopup();

            if (e.Key == Key.F11)
                OpenCashPaymentPopup();

            // Ctrl+F1: runs the view model's client command.
            if (e.Key == Key.F1 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                var vm = (NewSalesModuleVM)MainGrd.DataContext;
                vm.ClientCommand.Execute(null);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Both payment dialogs take this view's view model as their DataContext, so whatever they
        /// change lands on the same bill state the screen shows.
        /// </summary>
        private void OpenMixedPaymentPopup()
        {
            var popup = new MixedPaymentPopup
            {
                Owner = Window.GetWindow(this),
                DataContext = this.MainGrd.DataContext
            };
            popup.ShowDialog();
        }

        /// <summary>
        /// Opens the cash payment dialog (F11), as opposed to the mixed-payment dialog (F12).
        /// </summary>
        private void OpenCashPaymentPopup()
        {
            var popup = new CashPaymentPopup
            {
                Owner = Window.GetWindow(this),
                DataContext = this.MainGrd.DataContext
            };
            popup.ShowDialog();
        }

        /// <summary>
        /// Opens the mixed-payment dialog.
        /// </summary>
        private void MadaCashBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenMixedPaymentPopup();
        }

        /// <summary>
        /// Opens the cash payment dialog.
        /// </summary>
        private void CashBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenCashPaymentPopup();
        }


        /// <summary>
        /// Opens the manual sync window.
        /// </summary>
        private void ManualSyncButton_Click(object sender, RoutedEventArgs e)
        {
            // Modal, and bound to the sales view model.
            var syncWindow = new SyteLix.WPF.Views.SyncWindow
            {
                Owner = Window.GetWindow(this),
                DataContext = this.MainGrd.DataContext,
            };

            syncWindow.ShowDialog();
        }

        /// <summary>
        /// The manual sync button's menu: the same sync, without the window.
        /// </summary>
        private void BackgroundSync_Click(object sender, RoutedEventArgs e)
        {
            // Runs the same sync with no window; the host window is passed as the owner reference.
            SyteLix.WPF.Views.SyncWindow.StartInBackground(Window.GetWindow(this));
        }



        /// <summary>
        /// Exceptions from any step, including a null branch or bill, are caught below and shown in
        /// full instead of escaping this async void method. Steps run in order: QR string stored on
        /// the bill, branch and customer blocks built, template resolved, file checked, then print
        /// or preview.
        /// </summary>
        private async void PrintOutBillDev(PrintBillPayload p, string File)
        {
            try
            {
                new NumberToWord().ConvertToWordAr(p.Bill.Total.ToString());

                // The QR string must exist before ConvertToSellBill, which stores it on the same
                // bill object that was passed in.
                string qrImg = GenerateQrBase64(p);
                var dataSource = new SellBillDataSource
                {
                    SellBill = await ConvertToSellBill(p.Bill, qrImg),
                    companyInfo = await GetCompanyInfoToReport(p.Branch),
                    customersInfo = await GetCustomersInfoToReport(p.Bill.CustomerId)
                };

                // A4 uses the template the caller names (the A4 bill or the maintenance
                // voucher). Otherwise the view
                // model's selected print type decides which POS template to use -
                // falling back to the branch's default printer type when none is
                // selected.
                var templateId = File.Trim();
                // Default template path is Reports/<name>.repx next to the executable, with the
                // name trimmed.
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports", templateId + ".repx");
                bool landscape = p.IsPrintA4;

                if (!p.IsPrintA4)
                {
                    // Only the "smartpos" template is swapped. The view model's selected print
                    // type is used first, then the branch default. When TryResolve fails, the
                    // default path and portrait are kept. A resolved template may be landscape,
                    // which sends even a POS print to the preview path below.
                    var selectedPrintType = Vm?.SelectedPrintType ?? p.Branch?.DefaultPrinterType;
                    if (string.Equals(File?.Trim(), "smartpos", StringComparison.OrdinalIgnoreCase) &&
                        PrintTemplates.TryResolve(selectedPrintType, out var resolvedPath, out var resolvedLandscape))
                    {
                        path = resolvedPath;
                        templateId = Path.GetFileNameWithoutExtension(resolvedPath);
                        landscape = resolvedLandscape;
                    }
                }

                if (!System.IO.File.Exists(path))
                {
                    MessageBox.Show($"ملف التقرير غير موجود: {templateId}.repx\n\nتأكد من وجوده بمجلد Reports.",
                        "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var report = XtraReport.FromFile(path, true);
                // The report gets a one-element list, so its bands bind to the single data source.
                report.DataSource = new List<SellBillDataSource> { dataSource };

                // Landscape (A4) templates keep their own geometry; they open in a
                // preview with archiving instead of going straight to the roll printer.
                if (landscape)
                {
                    report.CreateDocument();
                    ShowA4PreviewWithArchive(report, p);
                    return;
                }

                // A new PrinterSettings points at the system default printer; IsValid is false
                // when there is none.
                var printDoc = new System.Drawing.Printing.PrinterSettings();
                if (!printDoc.IsValid)
                {
                    MessageBox.Show("لا توجد طابعة افتراضية في النظام.");
                    return;
                }

                // Roll-paper setup: custom paper 285 wide and 718 high in the report's units, zero
                // margins, portrait, and the margin warning turned off.
                report.PrinterName = printDoc.PrinterName;
                report.RollPaper = true;
                report.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
                report.PageWidth = 285;
                report.PageHeight = 718;
                report.PaperName = string.Empty;
                report.Margins.Left = 0;
                report.Margins.Right = 0;
                report.Margins.Top = 0;
                report.Margins.Bottom = 0;
                report.Landscape = false;
                report.ShowPrintMarginsWarning = false;

                // Letting the footer follow the content and split across pages keeps it from being
                // pushed to the bottom of the fixed page height.
                if (report.Bands[BandKind.ReportFooter] is ReportFooterBand footerBand)
                {
                    footerBand.PrintAtBottom = false;
                    footerBand.KeepTogether = false;
                }

                report.CreateDocument();
                report.Print("");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "خطأ الطباعة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Modal preview titled with the bill number. Archiving is passed as a callback, so the PDF
        /// is written only when the window calls it; the archive root is passed for the window's
        /// own use.
        /// </summary>
        private void ShowA4PreviewWithArchive(XtraReport report, PrintBillPayload p)
        {
            var previewWindow = new A4BillPreviewWindow(
                report,
                "معاينة الفاتورة رقم " + GetBillNumber(p),
                () => ArchiveBillAsPdf(report, p),
                GetArchiveRoot())
            {
                Owner = Window.GetWindow(this)
            };
            previewWindow.ShowDialog();
        }

        /// <summary>
        /// Exports the bill report as PDF under
        /// <c>Archive/SellBills/&lt;year&gt;/&lt;month&gt;/Bill_&lt;number&gt;_&lt;timestamp&gt;.pdf</c>
        /// and returns the file path, or null when archiving failed.
        /// </summary>
        private string ArchiveBillAsPdf(XtraReport report, PrintBillPayload p)
        {
            try
            {
                // A default BillDate falls back to now, so every archive folder is dated. Folders
                // use the bill's year and two-digit month, while the file name uses the export
                // time, so two exports of the same bill get different names unless they fall
                // within the same second.
                var billDate = p.Bill.BillDate == default ? DateTime.Now : p.Bill.BillDate;
                var folder = Path.Combine(GetArchiveRoot(), billDate.ToString("yyyy", CultureInfo.InvariantCulture), billDate.ToString("MM", CultureInfo.InvariantCulture));
                Directory.CreateDirectory(folder);

                var fileName = $"Bill_{GetBillNumber(p)}_{DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}.pdf";
                var filePath = Path.Combine(folder, fileName);
                report.ExportToPdf(filePath);
                return filePath;
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّرت أرشفة الفاتورة:\n" + ex.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }

        /// <summary>
        /// Uses BillNumber as invariant text; a null or whitespace result falls back to the record
        /// Id.
        /// </summary>
        private static string GetBillNumber(PrintBillPayload p)
        {
            var no = Convert.ToString(p.Bill.BillNumber, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(no) ? p.Bill.Id.ToString() : no;
        }

        /// <summary>
        /// Always under the executable's folder, so the archive location follows the install
        /// directory.
        /// </summary>
        private static string GetArchiveRoot() =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Archive", "SellBills");

        private void OpenArchiveFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = GetArchiveRoot();
                // The folder is created first so explorer opens a folder that exists, and the path
                // is quoted so spaces survive.
                Directory.CreateDirectory(path);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر فتح مجلد الأرشيف:\n" + ex.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ItemSearchCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as a cleared combo, is ignored. Otherwise the selected
            // ItemDto is handed to the view model's AddItemTobillEnter setter.
            if (ItemSearchCombo.SelectedItem != null)
                (MainGrd.DataContext as NewSalesModuleVM).AddItemTobillEnter = ItemSearchCombo.SelectedItem as ItemDto;

        }
        /// <summary>
        /// When the search box gets focus, is clicked or receives text, move the caret to
        /// the end so the existing text isn't selected -- otherwise the next keystroke
        /// replaces it instead of appending to it.
        /// </summary>
        private void ItemSearchCombo_Loaded(object sender, RoutedEventArgs e)
        {
            // PART_EditableTextBox is the editable combo's template part. When the template has
            // none, nothing is hooked. The three handlers are attached again each time Loaded
            // runs.
            var textBox = (TextBox)ItemSearchCombo.Template.FindName("PART_EditableTextBox", ItemSearchCombo);
            if (textBox != null)
            {
                textBox.GotFocus += (s, e2) =>
                {
                    textBox.SelectionLength = 0;
                    textBox.SelectionStart = textBox.Text.Length;
                };
                textBox.PreviewMouseDown += (s, e3) =>
                {
                    textBox.SelectionLength = 0;
                    textBox.SelectionStart = textBox.Text.Length;
                };
                textBox.PreviewTextInput += (s, e4) =>
                {
                    textBox.SelectionLength = 0;
                    textBox.SelectionStart = textBox.Text.Length;
                };
            }
        }



        /// <summary>
        /// Sets Qrimg on the bill passed in and returns that same object, so the caller's bill
        /// carries the QR afterwards.
        /// </summary>
        private async Task<SellBill> ConvertToSellBill(SellBill bill, string qrImg)
        {
            var qrObj = bill;

            qrObj.Qrimg = qrImg;

            return qrObj;
        }

        /// <summary>
        /// Maps branch fields onto the report's company block. When the branch holds no logo image,
        /// the logo is read from the file named by ImgUrl. A null branch throws, and the rethrow
        /// leaves it to PrintOutBillDev's catch.
        /// </summary>
        public async Task<CompanyInfoDto> GetCompanyInfoToReport(Branches branches)
        {
            try
            {
                var obj = new CompanyInfoDto()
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
                    ImgUrl = branches.ImgUrl,
                    LogoImage = branches.LogoImage ?? SyteLix.Wpf.Helpers.BranchLogoHelper.ReadLogoFile(branches.ImgUrl),

                };
                return obj;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Returns null when no customer matches the id, leaving the report's customer block empty;
        /// repository errors are rethrown to the print handler.
        /// </summary>
        public async Task<CustomersDto> GetCustomersInfoToReport(long? CustomerId)
        {

            try
            {
                var customers = await _customerRepository.GetById(CustomerId);
                if (customers != null)
                    return new CustomersDto()
                    {
                        Id = customers.Id,
                        CustomerName = customers.CustomerName,
                        TaxNumber = customers.TaxNumber,
                        Phone = customers.Phone,
                        Email = customers.Email,
                        Address = customers.Address,
                        BuildingNo = customers.BuildingNo,
                        StreetName = customers.StreetName,
                        Neighborhood = customers.Neighborhood,
                        City = customers.City,
                        Country = customers.Country,
                        PostalCode = customers.PostalCode,
                        AdditionalNo = customers.AdditionalNo
                    };
                return null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the QR from the seller name, the VAT number, the bill date in round-trip "o"
        /// format, and the total and tax as current-culture text; Result holds the encoded string
        /// that is returned.
        /// </summary>
        private string GenerateQrBase64(PrintBillPayload p)
        {
            var fatooraHelper = new FatooraGenerateQrCode
            {
                SellerName = p.Branch.BranchName,
                SellerTaxNumber = p.Branch.VatNo,
                InvoiceDate = p.Bill.BillDate.ToString("o"),
                InvoiceTotalAmount = p.Bill.Total.ToString(),
                InvoiceTaxAmount = p.Bill.Tax.ToString()
            };

            return fatooraHelper.Result;
        }

        /// <summary>
        /// A selection change loads the chosen bill. A failure beeps, returns focus to the barcode
        /// box and is rethrown.
        /// </summary>
        private void CbxBills_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // A null SelectedValue becomes 0, and unlike the navigation buttons this handler
                // still passes 0 to the search.
                var SelectedValue = Convert.ToInt64(CbxBills.SelectedValue);

                (MainGrd.DataContext as NewSalesModuleVM).SearchSelectedBill(SelectedValue);


            }
            catch (Exception ex)
            {
                SystemSounds.Hand.Play();
                SetGridFocus(true);
                throw;
            }
        }
    }

}
