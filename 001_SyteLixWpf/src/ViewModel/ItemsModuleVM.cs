/*
 * Drives the stock-items screen: it loads active items from the local repository into memory,
 * filters them for display, and lets the user create, save, delete, bulk-edit, import, label-print
 * and sync items. Every load copies the items into the `_allItems` master list. The category and
 * package lookups are then rebuilt from that list, and `FilterItems` projects it into `Items`,
 * which the grid and footer statistics read. Saves, bulk edits, imports and sync all finish by
 * reloading from the repository rather than patching the list in place. The single `IsBusy` flag
 * gates most commands while any of these operations run.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Import;
using SyteLix.Wpf.LabelDesigner;
using SyteLix.WPF.Views;
using SyteLix.Wpf.Views.Stock;
using System;
using System.Collections.Generic;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SyteLix.Wpf.ViewModel
{
    public class ItemsModuleVM : ViewModelBase
    {
        /// <summary>
        /// Used by `ApplyBuyPriceTax` to split or add VAT on buy prices; 1 + 0.15 gives the 1.15
        /// factor.
        /// </summary>
        private const double VatRate = 0.15; // ضريبة القيمة المضافة

        private readonly IStockItemRepository _stockItemRepository;
        private readonly IBranchRepository _branchRepository;
        private readonly SyteLix.Data.Repositories.Local.ISetupRepository _setupRepository;
        private readonly SyncWindow _syncWindow;

        private ObservableCollection<LocalStockItemDto> _allItems;
        /// <summary>
        /// Pairs each main-category id with one sub-category lookup, so one main id can appear in
        /// many tuples. The ids are kept as boxed objects and compared with `SameId`, so int and
        /// long values still match.
        /// </summary>
        private System.Collections.Generic.List<System.Tuple<object, LookupItem>> _subCategoryMap = new System.Collections.Generic.List<System.Tuple<object, LookupItem>>();
        /// <summary>
        /// Main-category id to display name, filled from the categories table. It is rebuilt empty
        /// on every load, so if the fetch fails, names fall back to those carried on the items.
        /// </summary>
        private System.Collections.Generic.Dictionary<long, string> _mainCategoryNames = new System.Collections.Generic.Dictionary<long, string>();
        /// <summary>
        /// Buy price of each item as it was at the last load, keyed by id. `SaveItem` uses it to
        /// tell whether the user actually edited the price.
        /// </summary>
        private Dictionary<long, double> _loadedBuyPrices = new Dictionary<long, double>();

        /// <summary>
        /// The setup repository is optional; when it is null, main-category names come only from
        /// the loaded items. The other two repositories are required and throw on null.
        /// </summary>
        public ItemsModuleVM(IStockItemRepository stockItemRepository, IBranchRepository branchRepository, SyncWindow syncWindow, SyteLix.Data.Repositories.Local.ISetupRepository setupRepository = null)
        {
            _stockItemRepository = stockItemRepository ?? throw new ArgumentNullException(nameof(stockItemRepository));
            _branchRepository = branchRepository ?? throw new ArgumentNullException(nameof(branchRepository));
            _setupRepository = setupRepository;
            _syncWindow = syncWindow;

            // Commands must exist before `SelectedItem` is set, because its setter raises
            // `CanExecuteChanged` on them.
            InitCommands();

            SelectedItem = new LocalStockItemDto();

            // The returned task is not awaited, so the constructor returns while loading
            // continues. `IsBusy` stays true until that load finishes.
            LoadItems();
        }

        private void InitCommands()
        {
            // Commands whose predicate reads `IsNotBusy` are refreshed by the `IsBusy` setter.
            // Those depending on `SelectedItem` are refreshed by its setter and by
            // `SelectedItem_PropertyChanged`.
            NewItemCommand = new RelayCommand(async () => await NewItemAsync(), () => IsNotBusy);
            SaveItemCommand = new RelayCommand(SaveItem, CanSaveItem);
            DeleteItemCommand = new RelayCommand(DeleteItem, () => SelectedItem != null && IsNotBusy);
            SyncCommand = new RelayCommand(async () => await SyncToCloud(), () => HasPendingSync && IsNotBusy);
            RefreshCommand = new RelayCommand(async () => await LoadItems(), () => IsNotBusy);
            GenerateCodeCommand = new RelayCommand(async () => await GenerateCode(), () => SelectedItem != null);
            PrintCodeCommand = new RelayCommand(PrintCode, () => SelectedItem != null && !string.IsNullOrWhiteSpace(SelectedItem.ItemCode));
            SearchCommand = new RelayCommand(FilterItems);
            ImportFromExcelCommand = new RelayCommand(ImportFromExcel, () => IsNotBusy);
            ImportFromXmlCommand = new RelayCommand(ImportFromXml, () => IsNotBusy);
            // The command parameter may be null, for example when invoked from a toolbar rather
            // than a grid row. It then falls back to the selected item, and only items with a
            // stored id (> 0) can open history.
            ShowItemHistoryCommand = new RelayCommand<LocalStockItemDto>(ShowItemHistory, item => (item ?? SelectedItem) != null && (item ?? SelectedItem).Id > 0);
            OpenBulkEditCommand = new RelayCommand(() => IsBulkEditOpen = true, () => IsNotBusy);
            CloseBulkEditCommand = new RelayCommand(() => IsBulkEditOpen = false);
            BulkActionCommand = new RelayCommand<string>(ApplyBulkAction, _ => IsNotBusy);
        }

        #region Properties

        private ObservableCollection<LocalStockItemDto> _items = new ObservableCollection<LocalStockItemDto>();
        /// <summary>
        /// Holds the filtered view shown on screen. Replacing it re-raises the pending-sync flags
        /// and every footer statistic, because all of them are computed from `Items`, not from
        /// `_allItems`.
        /// </summary>
        public ObservableCollection<LocalStockItemDto> Items
        {
            get => _items;
            set
            {
                _items = value;
                RaisePropertyChanged(nameof(Items));
                RaisePropertyChanged(nameof(PendingSyncCount));
                RaisePropertyChanged(nameof(HasPendingSync));
                SyncCommand?.RaiseCanExecuteChanged();
                RaiseFooterStatsChanged();
            }
        }

        private LocalStockItemDto _selectedItem;
        /// <summary>
        /// Moves the change subscription from the old item to the new one. Edits on the form can
        /// then refresh the save/print buttons and the sub-category list, and a replaced item no
        /// longer triggers the handler.
        /// </summary>
        public LocalStockItemDto SelectedItem
        {
            get => _selectedItem;
            set
            {
                // Unsubscribing first stops the handler from firing for an item that is no longer
                // selected, and from piling up duplicate subscriptions.
                if (_selectedItem is INotifyPropertyChanged oldItem)
                    oldItem.PropertyChanged -= SelectedItem_PropertyChanged;
                _selectedItem = value;
                if (_selectedItem is INotifyPropertyChanged newItem)
                    newItem.PropertyChanged += SelectedItem_PropertyChanged;

                RaisePropertyChanged(nameof(SelectedItem));
                RaisePropertyChanged(nameof(HasSelection));
                RaisePropertyChanged(nameof(SubCategories));
                SaveItemCommand?.RaiseCanExecuteChanged();
                DeleteItemCommand?.RaiseCanExecuteChanged();
                GenerateCodeCommand?.RaiseCanExecuteChanged();
                PrintCodeCommand?.RaiseCanExecuteChanged();
                ShowItemHistoryCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Reacts only to edits of the selected item. Code and name decide whether save and print
        /// are allowed; the main category changes which sub-categories are offered.
        /// </summary>
        private void SelectedItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LocalStockItemDto.ItemCode) || e.PropertyName == nameof(LocalStockItemDto.ItemName))
            {
                SaveItemCommand?.RaiseCanExecuteChanged();
                PrintCodeCommand?.RaiseCanExecuteChanged();
            }
            else if (e.PropertyName == nameof(LocalStockItemDto.MainCategoryId))
                RaisePropertyChanged(nameof(SubCategories));
            else if (e.PropertyName == nameof(LocalStockItemDto.IsBuyTaxApplied))
            {
                // A buy price cannot be "tax included" when buy tax is not applied, so unticking
                // applied also clears included. `ApplyBuyPriceTax` enforces the same rule at save
                // time.
                if (sender is LocalStockItemDto it && !it.IsBuyTaxApplied && it.IsBuyTaxIncluded)
                    it.IsBuyTaxIncluded = false;
            }
        }

        private bool _isBusy;
        /// <summary>
        /// Every change re-evaluates the commands whose predicates read `IsNotBusy`. Generate code,
        /// print, history, search and close bulk edit do not depend on it.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                RaisePropertyChanged(nameof(IsBusy));
                RaisePropertyChanged(nameof(IsNotBusy));
                SyncCommand?.RaiseCanExecuteChanged();
                RefreshCommand?.RaiseCanExecuteChanged();
                SaveItemCommand?.RaiseCanExecuteChanged();
                NewItemCommand?.RaiseCanExecuteChanged();
                DeleteItemCommand?.RaiseCanExecuteChanged();
                ImportFromExcelCommand?.RaiseCanExecuteChanged();
                ImportFromXmlCommand?.RaiseCanExecuteChanged();
                OpenBulkEditCommand?.RaiseCanExecuteChanged();
                BulkActionCommand?.RaiseCanExecuteChanged();
            }
        }

        // أثناء الاستيراد =عرض تقدم متحرك بدل تجميد النافذة، `IsBusy` وحدها تعطل الأزرار كلها
        private bool _isImporting;
        public bool IsImporting
        {
            get => _isImporting;
            set
            {
                _isImporting = value;
                RaisePropertyChanged(nameof(IsImporting));
            }
        }

        private bool _isBulkEditOpen;
        /// <summary>تحكم في إظهار لوحة التعديل الجماعي المنبثقة فوق نافذة الأصناف.</summary>
        public bool IsBulkEditOpen
        {
            get => _isBulkEditOpen;
            set
            {
                _isBulkEditOpen = value;
                RaisePropertyChanged(nameof(IsBulkEditOpen));
            }
        }

        /// <summary>
        /// Exists as a separate property so XAML can bind `IsEnabled` without a converter. It is
        /// raised together with `IsBusy`.
        /// </summary>
        public bool IsNotBusy => !IsBusy;
        public bool HasSelection => SelectedItem != null;

        private string _searchText;
        /// <summary>
        /// Setting the text does not filter by itself; filtering happens only through
        /// `SearchCommand`.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                RaisePropertyChanged(nameof(SearchText));
            }
        }

        private string _statusMessage;
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                RaisePropertyChanged(nameof(StatusMessage));
            }
        }

        private Branches _branches;
        /// <summary>
        /// Branch and store data for the current session, loaded at the end of `LoadItems` or on
        /// demand before an import. Saves and imports copy its ids and names onto items, falling
        /// back to 0 or empty when it is null.
        /// </summary>
        public Branches branches
        {
            get => _branches;
            set
            {
                // Skips notification when the same reference is assigned again.
                if (_branches == value) return;

                _branches = value;
                RaisePropertyChanged(nameof(branches));
            }
        }

        // عدد الأصناف اياها لم تسحب للسحابة بعد
        public int PendingSyncCount => Items.Count(i => i.IsLocalOnly);
        /// <summary>
        /// Counts over the filtered `Items`, so an active search can hide pending items and disable
        /// the sync command.
        /// </summary>
        public bool HasPendingSync => PendingSyncCount > 0;

        #endregion

        #region Categories

        private readonly ObservableCollection<LookupItem> _mainCategories = new ObservableCollection<LookupItem>();
        public ObservableCollection<LookupItem> MainCategories => _mainCategories;

        private readonly ObservableCollection<LookupItem> _packages = new ObservableCollection<LookupItem>();
        public ObservableCollection<LookupItem> Packages => _packages;

        /// <summary>التصنيفات الفرعية للصنف المحدد، مفلترة حسب تصنيفه الرئيسي.</summary>
        public IEnumerable<LookupItem> SubCategories => SubCategoriesOf(SelectedItem?.MainCategoryId);

        private readonly ObservableCollection<LookupItem> _filterMainCategories = new ObservableCollection<LookupItem>();
        public ObservableCollection<LookupItem> FilterMainCategories => _filterMainCategories;

        /// <summary>
        /// A null-id "all sub-categories" entry always comes first. The filter's sub-category box
        /// therefore offers a way back to no sub filter, even when the chosen main category has no
        /// subs.
        /// </summary>
        public IEnumerable<LookupItem> FilterSubCategories =>
            new[] { new LookupItem { Id = null, Name = "كل الفرعية" } }.Concat(SubCategoriesOf(FilterMainCategoryId)).ToList();

        /// <summary>التصنيفات الفرعية المرتبطة بتصنيف رئيسي معين.</summary>
        private IEnumerable<LookupItem> SubCategoriesOf(object mainId)
        {
            // With no main category chosen (null or 0), no sub-categories are offered. The form's
            // sub-category list is empty until a main category is picked.
            if (IsEmptyId(mainId))
                return new List<LookupItem>();
            return _subCategoryMap.Where(x => SameId(x.Item1, mainId)).Select(x => x.Item2).ToList();
        }

        /// <summary>
        /// Treats null and anything that converts to 0 as "no id". A value that cannot be converted
        /// to a number, such as a non-numeric string, counts as a real id and is not empty.
        /// </summary>
        private static bool IsEmptyId(object id)
        {
            if (id == null) return true;
            try { return Convert.ToInt64(id) == 0; } catch { return false; }
        }

        /// <summary>
        /// Compares ids by numeric value so that, for example, a boxed int 5 and a boxed long 5 are
        /// equal. Two nulls are equal, and null never equals a non-null value. Values that cannot
        /// be converted fall back to `Equals`.
        /// </summary>
        private static bool SameId(object a, object b)
        {
            if (a == null || b == null) return a == b;
            try { return Convert.ToInt64(a) == Convert.ToInt64(b); } catch { return Equals(a, b); }
        }

        /// <summary>
        /// Returns null both for null input and for values that cannot be converted, so callers
        /// treat both as "no key".
        /// </summary>
        private static long? ToLong(object id)
        {
            if (id == null) return null;
            try { return Convert.ToInt64(id); } catch { return null; }
        }

        /// <summary>يحمّل اسماء التصنيفات من جدول التصنيفات في القاعدة، عشان الرئيسي يظهر حتى لو ما فيه أصناف له.</summary>
        private async System.Threading.Tasks.Task LoadMainCategoryNamesAsync()
        {
            // Reset first, so a missing repository or a failed fetch leaves no names from a
            // previous load.
            _mainCategoryNames = new System.Collections.Generic.Dictionary<long, string>();
            if (_setupRepository == null) return;
            try
            {
                var all = await _setupRepository.GetAllCategoriesAsync();
                // A null result is treated like an empty table; names then come from the items.
                if (all == null) return;
                // نرتبها حسب DisplayOrder (نفس ترتيب المدخلات)، عشان نقس ترتيب التصنيفات بشكل طبيعي.
                foreach (var c in all.OrderBy(x => x.DisplayOrder))
                {
                    // Ids of 0 or ones that cannot be converted are skipped.
                    long? idv = ToLong(c.Id);
                    // ناخذ التصنيفات اللي ليها رقم واسم.
                    if (!idv.HasValue || idv == 0) continue;
                    // Categories with a blank name are not stored. If the same id appears twice,
                    // the one later in `DisplayOrder` overwrites the earlier name.
                    if (!string.IsNullOrWhiteSpace(c.CategryName))
                        _mainCategoryNames[idv.Value] = c.CategryName.Trim();
                }
            }
            catch { /* لو تعذر الجلب، نكمل بالاسماء من الأصناف نفسها */ }
        }

        /// <summary>اسم التصنيف: من جدول التصنيفات أولاً، وإلا من الصنف، وإلا رقم مختصر.</summary>
        private string ResolveMainCategoryName(object id, string nameFromItem)
        {
            // Lookup order: the categories-table name, then the trimmed name stored on the item,
            // then a label made from the raw id. For example, id 7 with no table entry and a blank
            // item name gets the id-based label containing 7.
            long? key = ToLong(id);
            if (key.HasValue && _mainCategoryNames.TryGetValue(key.Value, out string n)) return n;
            if (!string.IsNullOrWhiteSpace(nameFromItem)) return nameFromItem.Trim();
            return $"تصنيف {id}";
        }

        /// <summary>يبني لستات التصنيفات والوحدات من جدول التصنيفات ومن الأصناف المحملة في الذاكرة.</summary>
        private void BuildLookups()
        {
            // Clears and refills the three bound collections in place rather than replacing them,
            // so existing bindings keep working.
            _mainCategories.Clear();
            _filterMainCategories.Clear();
            _packages.Clear();

            // The null-id "all categories" entry goes only into the filter list and stays first,
            // because the sorted categories are appended after it.
            _filterMainCategories.Add(new LookupItem { Id = null, Name = "كل التصنيفات" });

            var mainList = new List<LookupItem>();
            var seenIds = new HashSet<long>();

            // أولاً: كل التصنيفات الرئيسية من جدول التصنيفات بالاسم الصحيح
            foreach (var kv in _mainCategoryNames)
            {
                // Table keys are longs. They are converted to the model's `MainCategoryId` type so
                // that selection by value finds them; boxed values of different numeric types are
                // not equal.
                mainList.Add(new LookupItem { Id = ToMainCategoryIdType(kv.Key), Name = kv.Value });
                seenIds.Add(kv.Key);
            }

            // ثانياً: التصنيفات الرئيسية اللي موجودة في الأصناف لكن ما انحطت في جدول التصنيفات
            foreach (var grp in _allItems.Where(i => !IsEmptyId(i.MainCategoryId))
                                         .GroupBy(i => Convert.ToInt64(i.MainCategoryId)))
            {
                // `HashSet.Add` returns false for ids already taken from the table, so each main
                // category is listed once. The table name wins over any name stored on the items.
                if (!seenIds.Add(grp.Key)) continue;
                mainList.Add(new LookupItem { Id = ToMainCategoryIdType(grp.Key), Name = ResolveMainCategoryName(grp.Key, grp.First().MainCategoryName) });
            }

            // Both lists get the same categories sorted by name, whichever source each came from.
            foreach (var c in mainList.OrderBy(x => x.Name))
            {
                _mainCategories.Add(c);
                _filterMainCategories.Add(c);
            }

            // تصحيح اسماء التصنيفات الرئيسية في الأصناف الموجودة (اللي انحطت بالـID بالغلط)
            foreach (var i in _allItems.Where(i => !IsEmptyId(i.MainCategoryId)))
                i.MainCategoryName = ResolveMainCategoryName(i.MainCategoryId, i.MainCategoryName);

            // تخطيط التصنيفات الفرعية لكل تصنيف رئيسي
            _subCategoryMap = _allItems
                .Where(i => !IsEmptyId(i.MainCategoryId) && !IsEmptyId(i.SubCategoryId))
                .GroupBy(i => new { Main = (object)i.MainCategoryId, Sub = (object)i.SubCategoryId })
                .OrderBy(g => g.First().SubCategoryName)
                .Select(g => Tuple.Create(g.Key.Main, new LookupItem { Id = g.Key.Sub, Name = string.IsNullOrWhiteSpace(g.First().SubCategoryName) ? $"فرعي {g.Key.Sub}" : g.First().SubCategoryName }))
                .ToList();

            // Packages come only from loaded items, grouped by boxed `PackageId` and ordered by
            // the first item's name. A package whose name is blank gets a label built from its id.
            foreach (var p in _allItems.Where(i => !IsEmptyId(i.PackageId))
                                       .GroupBy(i => (object)i.PackageId).OrderBy(g => g.First().PackageName))
                _packages.Add(new LookupItem { Id = p.Key, Name = string.IsNullOrWhiteSpace(p.First().PackageName) ? $"وحدة {p.Key}" : p.First().PackageName });

            // The sub-category map was just rebuilt from the items, grouped by the (main, sub)
            // pair and named from the first item in each group. The form and filter lists bound to
            // it are therefore told to re-read.
            RaisePropertyChanged(nameof(SubCategories));
            RaisePropertyChanged(nameof(FilterSubCategories));
        }

        private object _filterMainCategoryId;
        /// <summary>
        /// Changing the main filter clears the sub filter and reapplies the filter at once, so the
        /// grid never shows a sub filter that belongs to another main category.
        /// </summary>
        public object FilterMainCategoryId
        {
            get => _filterMainCategoryId;
            set
            {
                _filterMainCategoryId = value;
                // Writes the backing field directly instead of the property, so `FilterItems` runs
                // once here rather than twice.
                _filterSubCategoryId = null; // تغير التصنيف الرئيسي يعاد ضبط الفرعي
                RaisePropertyChanged(nameof(FilterMainCategoryId));
                RaisePropertyChanged(nameof(FilterSubCategories));
                RaisePropertyChanged(nameof(FilterSubCategoryId));
                FilterItems();
            }
        }

        private object _filterSubCategoryId;
        /// <summary>
        /// Setting this reapplies the filter immediately, on top of the current main-category and
        /// search filters.
        /// </summary>
        public object FilterSubCategoryId
        {
            get => _filterSubCategoryId;
            set
            {
                _filterSubCategoryId = value;
                RaisePropertyChanged(nameof(FilterSubCategoryId));
                FilterItems();
            }
        }

        #endregion

        #region Footer Statistics

        /// <summary>إجمالي الأصناف المحملة حالياً.</summary>
        public int TotalItemsCount => Items.Count;

        /// <summary>الأصناف اللي رُفعت للسحابة (مو أصناف محلية تنتظر المزامنة).</summary>
        public int SyncedItemsCount => Items.Count(i => !i.IsLocalOnly);

        /// <summary>أصناف سعر بيعها صفر.</summary>
        public int NoSellPriceCount => Items.Count(i => i.DisplaySellPrice <= 0);

        /// <summary>أصناف سعر شرائها صفر.</summary>
        public int NoBuyPriceCount => Items.Count(i => i.DisplayBuyPrice <= 0);

        /// <summary>أصناف خدمية (ما لها مخزون).</summary>
        public int ServiceItemsCount => Items.Count(i => !i.IsStockRequired);

        /// <summary>أصناف مخزنية.</summary>
        public int StockItemsCount => Items.Count(i => i.IsStockRequired);

        /// <summary>أصناف غير خاضعة للضريبة في البيع.</summary>
        public int NonTaxableCount => Items.Count(i => !i.IsSellTaxApplied);

        /// <summary>أصناف أسعارها البيع شاملة الضريبة.</summary>
        public int TaxIncludedCount => Items.Count(i => i.IsSellTaxIncluded);

        /// <summary>أصناف غير خاضعة للضريبة في الشراء.</summary>
        public int BuyNonTaxableCount => Items.Count(i => !i.IsBuyTaxApplied);
        /// <summary>
        /// Like the other footer counts, this reads the filtered `Items`, so the numbers follow the
        /// current search and filters.
        /// </summary>
        public int BuyTaxIncludedCount => Items.Count(i => i.IsBuyTaxIncluded);

        /// <summary>الكمية معقولة (مو سالب كبير جداً ولا كارثة رقمية).</summary>
        private static bool IsSaneQuantity(object quantity)
        {
            // A null quantity converts to 0 and passes. A value that cannot be converted is
            // treated as not sane.
            try
            {
                double q = Convert.ToDouble(quantity);
                // Rejects NaN, infinities and magnitudes of one billion or more. For example,
                // -2e12 fails, while -5 and 0 pass.
                return !double.IsNaN(q) && !double.IsInfinity(q) && System.Math.Abs(q) < 1000000000;
            }
            catch { return false; }
        }

        /// <summary>عدد الأصناف اللي كميتها شاذة (كارثية أو مو رقم) — واحد منهم يكسر المجموع كله.</summary>
        public int InvalidQuantityCount => Items.Count(i => !IsSaneQuantity(i.CurrentQuantity));

        /// <summary>فيه صنف واحد أو أكثر كميته شاذة؟ يستخدم لإظهار تنبيه بصري.</summary>
        public bool HasInvalidQuantities => InvalidQuantityCount > 0;

        /// <summary>الصنف الأقل في الكمية (من الأصناف المخزنية اللي كميتها منطقية).</summary>
        public LocalStockItemDto LowestQuantityItem =>
            Items.Where(i => i.IsStockRequired && IsSaneQuantity(i.CurrentQuantity))
                 .OrderBy(i => i.CurrentQuantity)
                 .FirstOrDefault();

        /// <summary>
        /// Formats the quantity with up to two decimals. For example, 3.456 shows as 3.46, and 4
        /// shows as 4.
        /// </summary>
        public string LowestQuantityLabel =>
            LowestQuantityItem != null
                ? $"{LowestQuantityItem.ItemName} ({LowestQuantityItem.CurrentQuantity:0.##})"
                : "لا يوجد";

        /// <summary>يبلغ الواجهة إن كل إحصائات الفوتر تغيّرت (بعد تحميل جديد أو حفظ صنف).</summary>
        private void RaiseFooterStatsChanged()
        {
            // All of these are computed properties over `Items`, so the view re-reads them only
            // when told. This is called whenever `Items` is replaced or an item is removed.
            RaisePropertyChanged(nameof(TotalItemsCount));
            RaisePropertyChanged(nameof(SyncedItemsCount));
            RaisePropertyChanged(nameof(NoSellPriceCount));
            RaisePropertyChanged(nameof(NoBuyPriceCount));
            RaisePropertyChanged(nameof(ServiceItemsCount));
            RaisePropertyChanged(nameof(StockItemsCount));
            RaisePropertyChanged(nameof(NonTaxableCount));
            RaisePropertyChanged(nameof(TaxIncludedCount));
            RaisePropertyChanged(nameof(BuyNonTaxableCount));
            RaisePropertyChanged(nameof(BuyTaxIncludedCount));
            RaisePropertyChanged(nameof(InvalidQuantityCount));
            RaisePropertyChanged(nameof(HasInvalidQuantities));
            RaisePropertyChanged(nameof(LowestQuantityItem));
            RaisePropertyChanged(nameof(LowestQuantityLabel));
        }

        #endregion

        #region Commands

        /// <summary>
        /// Each command is assigned once in `InitCommands`; the private setters keep them fixed
        /// after construction.
        /// </summary>
        public RelayCommand NewItemCommand { get; private set; }
        public RelayCommand SaveItemCommand { get; private set; }
        public RelayCommand DeleteItemCommand { get; private set; }
        public RelayCommand SyncCommand { get; private set; }
        public RelayCommand RefreshCommand { get; private set; }
        public RelayCommand GenerateCodeCommand { get; private set; }
        public RelayCommand PrintCodeCommand { get; private set; }
        public RelayCommand SearchCommand { get; private set; }
        public RelayCommand ImportFromExcelCommand { get; private set; }
        public RelayCommand ImportFromXmlCommand { get; private set; }
        public RelayCommand<LocalStockItemDto> ShowItemHistoryCommand { get; private set; }
        public RelayCommand OpenBulkEditCommand { get; private set; }
        public RelayCommand CloseBulkEditCommand { get; private set; }
        public RelayCommand<string> BulkActionCommand { get; private set; }

        #endregion

        #region Load

        private async Task LoadItems()
        {
            // Disables the busy-gated commands for the duration. The finally block always
            // re-enables them, even if loading fails.
            IsBusy = true;
            StatusMessage = "جار تحميل الأصناف...";

            try
            {
                // The repository call blocks, so it runs on a pool thread. After the await,
                // execution is back on the UI thread, which must own `_allItems` and the bound
                // collections. Next, buy prices are snapshotted with duplicate ids grouped so
                // `ToDictionary` cannot throw, keeping the first item's price.
                var items = await Task.Run(() => LoadFromLocalDb());

                // حفظ النسخة الكاملة للبحث والتصفية
                _allItems = new ObservableCollection<LocalStockItemDto>(items);

                // حفظ أسعار الشراء المحملة لاكتشاف أي تغيير وقت الحفظ — نحسبها مرة واحدة هنا بدل كل حفظ.
                _loadedBuyPrices = items.GroupBy(i => Convert.ToInt64(i.Id))
                                       .ToDictionary(g => g.Key, g => Convert.ToDouble(g.First().DisplayBuyPrice));

                // جلب أسماء التصنيفات الرئيسية من جدول التصنيفات (عشان تظهر حتى لو فاضي)
                await LoadMainCategoryNamesAsync();

                // بناء اللستات (التصنيفات والوحدات) من الأصناف المحملة
                BuildLookups();

                // Order matters: category names must be loaded and lookups built before filtering.
                // The current filter selections still apply to the new items.
                FilterItems();

                // Branch data is loaded after the item lists are built. If it throws, the item
                // lists are already in place and only the status message reports the error.
                branches = await _branchRepository.GetBranchAsync();

                // The count is of the filtered items, so it shows fewer than the total when a
                // search or filter is active.
                StatusMessage = $"{Items.Count} صنف — {PendingSyncCount} في انتظار المزامنة";
            }
            catch (Exception ex)
            {
                StatusMessage = $"خطأ في التحميل: {ex.Message}";
            }
            finally
            {
                // Pending-sync flags are raised again here because the error path skips the
                // `Items` setter that normally raises them.
                IsBusy = false;
                RaisePropertyChanged(nameof(PendingSyncCount));
                RaisePropertyChanged(nameof(HasPendingSync));
                SyncCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>يقرأ الأصناف الفعالة من القاعدة المحلية ويحوّلها لصيغة الشاشة.</summary>
        private List<LocalStockItemDto> LoadFromLocalDb()
        {
            // Called inside `Task.Run` from `LoadItems`, so waiting synchronously on the async
            // call blocks only a pool thread. A null result becomes an empty list.
            var dtos = _stockItemRepository.GetAllActiveAsync().GetAwaiter().GetResult() ?? new List<ItemDto>();

            // Maps repository rows to screen items. Barcode becomes `ItemCode` and `Code2` becomes
            // `ItemCodeID`, which search also matches. Pieces per package, default sell quantity,
            // stop-sell and the min-alert flag are set to fixed defaults rather than read from the
            // row.
            return dtos.Select(dto => new LocalStockItemDto
            {
                Id                    = dto.Id,
                GId                   = dto.GId,
                ItemName              = dto.ItemName,
                MainCategoryId        = dto.MainCategoryId,
                SubCategoryId         = dto.SubCategoryId,
                MainCategoryName      = dto.MainCategryName,
                SubCategoryName       = dto.SubCategryName,
                ItemCode              = dto.Barcode,
                ItemCodeID            = dto.Code2,
                DisplaySellPrice      = dto.DisplaySellPrice,
                SellPriceWithTax      = dto.SellPriceWithTax,
                SellPriceNoTax        = dto.SellPriceNoTax,
                SellPriceTaxVal       = dto.SellPriceTaxVal,
                IsSellTaxApplied      = dto.IsSellTaxApplied,
                IsSellTaxIncluded     = dto.IsSellTaxIncluded,
                MinSellPrice          = dto.MinSellPrice,
                DisplayBuyPrice       = dto.DisplayBuyPrice,
                BuyPriceWithTax       = dto.BuyPriceWithTax,
                BuyPriceNoTax         = dto.BuyPriceNoTax,
                IsBuyTaxApplied       = dto.IsBuyTaxApplied,
                IsBuyTaxIncluded      = dto.IsBuyTaxIncluded,
                OpeningQuantity       = dto.openingQuantity,
                CurrentQuantity       = dto.CurrentQuantity,
                MinStock              = dto.MinStock,
                IsStockRequired       = dto.IsStockRequired,
                PackageId             = dto.PackageId,
                PackageName           = dto.PackageName,
                PackagePieces         = 1,
                IsStopSell            = false,
                IsWeightItem          = dto.IsWeightItem,
                HasPrivateDiscount    = dto.HasPrivateDiscount,
                DiscountPercent       = dto.DiscountPercent,
                DefaultQuantityInSell = 1,
                IsActivAlertMinimum   = false,
                CreatedAt             = DateTime.Now,
                Issync                = dto.IsSync
            }).ToList();
        }

        #endregion

        #region New Item

        private async Task NewItemAsync()
        {
            // نجلب الكود التالي ونعرضه تلقائياً
            string nextCode = null;
            // If code generation fails, the new item starts with no code. Save stays disabled
            // until the user types one or uses the generate command.
            try { nextCode = await _stockItemRepository.GenerateNextItemCodeAsync(); } catch { }

            // A fresh GUID is assigned up front. `SaveItem` passes it when checking for duplicate
            // codes and assigns one only if it is still empty. New items default to taxed,
            // tax-included prices and to being stock-tracked.
            SelectedItem = new LocalStockItemDto
            {
                GId                 = Guid.NewGuid(),
                ItemCode            = nextCode,
                IsSellTaxApplied    = true,
                IsSellTaxIncluded   = true,
                IsBuyTaxApplied     = true,
                IsBuyTaxIncluded    = true,
                IsStockRequired     = true,
                DefaultQuantityInSell = 1,
                PackagePieces       = 1,
                DisplayBuyPrice     = 0,
                DisplaySellPrice    = 0,
                CurrentQuantity     = 0,
                CreatedAt           = DateTime.Now
            };

            // Replacing `SelectedItem` above also moves the change subscription to this new item
            // and refreshes the form commands.
            StatusMessage = "صنف جديد — أدخل البيانات واضغط حفظ";
            // Sent with the token "FocusItemName" so that a view registered for that token can
            // move keyboard focus to the name box.
            Messenger.Default.Send(true, "FocusItemName");
        }

        #endregion

        #region Save

        /// <summary>الحفظ مسموح فقط لو الصنف له كود واسم ومافيه عملية جارية.</summary>
        private bool CanSaveItem()
        {
            // Used both as the save command predicate and as a guard inside `SaveItem`, so a save
            // triggered directly still respects these rules.
            if (IsBusy || SelectedItem == null) return false;
            // Whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(SelectedItem.ItemCode) || string.IsNullOrWhiteSpace(SelectedItem.ItemName)) return false;
            return true;
        }

        /// <summary>فحص الكود: لو فيه صنف محلي بنفس الكود يُعرض، وإلا ينتقل التركيز لاسم الصنف.</summary>
        public async Task CheckItemCodeAsync()
        {
            // Nothing happens when there is no selection or the trimmed code is empty.
            if (SelectedItem == null) return;
            var code = SelectedItem.ItemCode?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(code)) return;

            // Only the code is matched, not the GUID, so typing the code of an existing local item
            // loads that item into the form.
            var localFind = await _stockItemRepository.GetLocalItemByCodeAsync(code);
            if (localFind != null)
            {
                // Replacing the selection makes the form show the stored item; focus is not moved
                // to the name in this case.
                SelectedItem = localFind;
                return;
            }

            // Reached only when no local item has this code.
            Messenger.Default.Send(true, "FocusItemName");
        }

        // يحسب سعر الشراء بدون ومع الضريبة حسب شرط الشراء (خاضع/شامل)
        internal static void ApplyBuyPriceTax(LocalStockItemDto item)
        {
            // Not taxable implies not tax-included, even if the flag was set by an import or
            // another path.
            if (!item.IsBuyTaxApplied)
                item.IsBuyTaxIncluded = false;

            // Converts the displayed price into net and gross prices. For example, with a price of
            // 115 that is taxable and included, net becomes 100 and gross stays 115. With 100
            // taxable and not included, gross becomes 115. Not taxable gives net = gross = price.
            double price = item.DisplayBuyPrice;
            if (!item.IsBuyTaxApplied)
            {
                item.BuyPriceNoTax = price;
                item.BuyPriceWithTax = price;
            }
            else if (item.IsBuyTaxIncluded)
            {
                item.BuyPriceWithTax = price;
                // Results are rounded to 4 decimals. For example, 10 included gives 10 / 1.15 =
                // 8.6957.
                item.BuyPriceNoTax = System.Math.Round(price / (1 + VatRate), 4);
            }
            else
            {
                item.BuyPriceNoTax = price;
                // For example, 8.6957 excluded gives 8.6957 × 1.15 = 10.000055, rounded to
                // 10.0001.
                item.BuyPriceWithTax = System.Math.Round(price * (1 + VatRate), 4);
            }
        }

        private async void SaveItem()
        {
            // Repeated here because the method can be reached while the command predicate is
            // stale.
            if (!CanSaveItem()) return;

            // Stays busy through the reload at the end. The finally block clears it whatever
            // happens.
            IsBusy = true;

            try
            {
                var item = SelectedItem;
                // The code is trimmed before the duplicate check, so " A1 " and "A1" match the
                // same record.
                item.ItemCode = item.ItemCode.Trim();

                // ابحث عن صنف بنفس الكود
                var checkResult = await _stockItemRepository.IsItemCodeExistsAsync(item.ItemCode, item.GId);

                // Another record with the same code, excluding this item's GUID, makes this save
                // update that record by taking its id instead of inserting a second row with the
                // code.
                if (checkResult != null)
                {
                    // الكود موجود = حدّث سجله
                    item.Id = checkResult.Id;
                }

                // صنف جديد: الكمية الحالية = الرصيد الافتتاحي.
                // عند التعديل نتركها كما كانت.
                if (item.Id <= 0)
                    item.CurrentQuantity = item.OpeningQuantity;

                // لو المستخدم ما غيّر سعر الشراء عن المحمّل، ما نكتب فوقه سعر قديم.
                if (item.Id > 0 && _loadedBuyPrices.TryGetValue(Convert.ToInt64(item.Id), out double loadedBuy)
                    && Math.Abs(Convert.ToDouble(item.DisplayBuyPrice) - loadedBuy) < 0.0001)
                {
                    // ما لمسه المستخدم — لو تغير بالخلفية (مثلاً من الاستيراد)، نجيب السعر الحقيقي من القاعدة عشان ما نكتب سعر قديم.
                    var fresh = await _stockItemRepository.GetLocalItemByCodeAsync(item.ItemCode);
                    // Only adopts the stored price when it belongs to the same record. The user's
                    // value is replaced only when it still equals the price loaded at the last
                    // refresh, so a price changed in the background is kept rather than
                    // overwritten.
                    if (fresh != null && Convert.ToInt64(fresh.Id) == Convert.ToInt64(item.Id))
                        item.DisplayBuyPrice = fresh.DisplayBuyPrice;
                }

                // Covers items loaded from the database without a GUID, so every saved item
                // carries one.
                if (item.GId == Guid.Empty)
                    item.GId = Guid.NewGuid();

                // Runs after the buy price may have been refreshed, so net and gross follow the
                // final price.
                ApplyBuyPriceTax(item);

                // Without loaded branch data, ids fall back to 0, names to empty and the year to
                // the current calendar year.
                item.BranchId   = branches?.Id ?? 0;
                item.StoreId    = branches?.StoreId ?? 0;
                item.BranchName = branches?.BranchName ?? string.Empty;
                item.StoreName  = branches?.StoreName ?? string.Empty;
                item.Year       = branches?.CurrentYear ?? DateTime.Now.Year;

                // ناخذ الاسماء من القوائم حسب اختيار المستخدم
                item.MainCategoryName = MainCategories.FirstOrDefault(c => SameId(c.Id, item.MainCategoryId))?.Name ?? item.MainCategoryName;
                // Names are taken from the lookups matching the chosen ids. If no lookup matches,
                // the name already on the item is kept.
                item.SubCategoryName  = _subCategoryMap.Select(x => x.Item2).FirstOrDefault(c => SameId(c.Id, item.SubCategoryId))?.Name ?? item.SubCategoryName;
                item.PackageName      = Packages.FirstOrDefault(p => SameId(p.Id, item.PackageId))?.Name ?? item.PackageName;

                // Saved only to the local store; upload happens later through sync.
                await _stockItemRepository.SaveLocalItemAsync(item);

                SystemSounds.Exclamation.Play();

                // Clears the form before the reload, so the reload does not leave the saved item
                // selected for another edit.
                await NewItemAsync();
                await LoadItems();
                // Set after `LoadItems`, which would otherwise overwrite it with its own count
                // message.
                StatusMessage = "✓ تم حفظ الصنف محلياً وسيتم رفعه عند المزامنة";
                Messenger.Default.Send(true, "FocusItemName");
            }
            catch (Exception ex)
            {
                SystemSounds.Beep.Play();
                StatusMessage = $"خطأ في الحفظ: {ex.Message}";
                MessageBox.Show(StatusMessage, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion

        #region Delete

        private async void DeleteItem()
        {
            // An unsaved item (id 0 or less) is never sent to the repository.
            if (SelectedItem == null) return;

            // An item without a stored Id has never been saved, so the form is just
            // cleared and nothing is deleted.
            if (SelectedItem.Id <= 0)
            {
                await NewItemAsync();
                return;
            }

            // حماية: ما نسمح بحذف صنف له حركة بالمبيعات أو المشتريات
            try
            {
                // Blocks deletion of any item with recorded sales or purchase movements. A null
                // count compares as not greater than 0, so deletion goes ahead.
                long? movmentHistoryCount = await _stockItemRepository.IsItemmovmentExistsAsync(SelectedItem.Id, SelectedItem.GId);
                if (movmentHistoryCount > 0)
                {
                    SystemSounds.Hand.Play();
                    MessageBox.Show("لا يمكن حذف الصنف \"" + SelectedItem.ItemName + "\" - له حركة مسجّلة بالمبيعات أو المشتريات" +
                        "\n\n" + "لو تبي توقف التعامل معه فقط، استخدم خيار \"إيقاف البيع للصنف؟\" بدل الحذف",
                        "لا يمكن الحذف", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var result = MessageBox.Show($"حذف الصنف: {SelectedItem.ItemName}؟", "تأكيد الحذف",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes) return;

                // A false result leaves the lists untouched and shows an error without throwing.
                var deleted = await _stockItemRepository.DeleteLocalItemAsync(SelectedItem.Id);

                if (!deleted)
                {
                    MessageBox.Show("تعذر حذف الصنف - حاول مرة أخرى", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Removes the item from the master list and from the visible list without a full
                // reload. The matching in-memory instance is found by id, falling back to the
                // selected reference itself.
                var itemToRemove = _allItems?.FirstOrDefault(i => SameId(i.Id, SelectedItem.Id)) ?? SelectedItem;
                _allItems?.Remove(itemToRemove);
                Items.Remove(itemToRemove);
                await NewItemAsync();

                // `Items` was changed in place rather than replaced, so its setter did not run.
                // Its notifications are therefore raised here by hand.
                RaisePropertyChanged(nameof(PendingSyncCount));
                RaisePropertyChanged(nameof(HasPendingSync));
                SyncCommand?.RaiseCanExecuteChanged();
                RaiseFooterStatsChanged();

                StatusMessage = "تم الحذف - سيتم رفعه عند المزامنة";
            }
            catch (Exception ex)
            {
                StatusMessage = $"خطأ في الحذف: {ex.Message}";
                MessageBox.Show(StatusMessage, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Bulk Edit

        /// <summary>
        /// The user-facing title for each action, used in the confirmation and status text. Any
        /// other value shows the enum name.
        /// </summary>
        private static string BulkActionTitle(BulkItemAction a) => a switch
        {
            BulkItemAction.ToStock => "تحويل إلى أصناف مخزنية",
            BulkItemAction.ToService => "تحويل إلى أصناف خدمية",
            BulkItemAction.SellTaxIncluded => "البيع شامل الضريبة",
            BulkItemAction.SellTaxExcluded => "البيع غير شامل الضريبة",
            BulkItemAction.SellNotTaxable => "البيع غير خاضع للضريبة",
            BulkItemAction.BuyTaxIncluded => "الشراء شامل الضريبة",
            BulkItemAction.BuyTaxExcluded => "الشراء غير شامل الضريبة",
            BulkItemAction.BuyNotTaxable => "الشراء غير خاضع للضريبة",
            _ => a.ToString()
        };

        private async void ApplyBulkAction(string actionName)
        {
            // Guards against running while another operation holds the busy flag.
            if (IsBusy) return;
            // The action name comes from the view as a string; unknown names are ignored silently.
            if (!Enum.TryParse(actionName, out BulkItemAction action)) return;

            // Only items currently shown and already saved are affected. The confirmation
            // therefore notes when the set is narrower than all loaded items, for example 40 of
            // 500 after a search.
            var ids = Items.Where(i => i.Id > 0).Select(i => Convert.ToInt64(i.Id)).ToList();
            if (ids.Count == 0)
            {
                MessageBox.Show("ما فيه أصناف معروضة للتعديل", "تعديل جماعي", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // التأكيد يبين كم صنف والعملية بالضبط — عشان ما يصير تعديل جماعي بالخطأ
            bool filtered = ids.Count < (_allItems?.Count ?? 0);
            // Nothing is changed unless the user answers Yes. For the service action, the message
            // also warns that service items are not deducted when sold.
            var r = MessageBox.Show(
                $"سيتم تطبيق «{BulkActionTitle(action)}» على {ids.Count:N0} صنف\n"
                + (filtered ? "(الأصناف المعروضة حسب البحث/الفلتر فقط)" : "(كل الأصناف)")
                + (action == BulkItemAction.ToService ? "\n\nملاحظة: الأصناف الخدمية ما تنخصم كمياتها بالبيع" : "")
                + "\n\nهل تريد المتابعة؟",
                "تأكيد التعديل الجماعي", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;

            // Closes the panel before the update so the busy state shows on the main screen.
            IsBulkEditOpen = false;
            IsBusy = true;
            StatusMessage = $"جار تطبيق «{BulkActionTitle(action)}»...";

            try
            {
                // The repository reports how many rows it updated, and that number is shown in the
                // final status instead of the requested count.
                int done = await _stockItemRepository.BulkUpdateItemsAsync(ids, action);

                // نفس أثر الحفظ الفردي بالضبط: فورم جديد + إعادة تحميل من القاعدة.
                IsBusy = false;
                // Mirrors the end of a single save: a blank form, then a full reload. `LoadItems`
                // sets and clears the busy flag itself, so it is cleared just before.
                await NewItemAsync();
                await LoadItems();
                SystemSounds.Exclamation.Play();
                StatusMessage = $"✓ تم تطبيق «{BulkActionTitle(action)}» على {done:N0} صنف — بانتظار المزامنة";
            }
            catch (Exception ex)
            {
                SystemSounds.Beep.Play();
                StatusMessage = $"خطأ في التعديل الجماعي: {ex.Message}";
                MessageBox.Show(StatusMessage + "\n\nلم يتم تغيير أي صنف.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion

        #region Sync

        private async Task SyncToCloud()
        {
            // Skipped while any other operation is running.
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                // Opens a new modal sync window owned by the main window and blocks here until it
                // is closed.
                var syncWindow = new SyncWindow { Owner = Application.Current?.MainWindow };
                syncWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusMessage = $"خطأ في المزامنة: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
            // Reloads after the window closes, even if it threw, so pending counts and sync flags
            // reflect the local store.
            await LoadItems();
        }

        #endregion

        #region Generate Code

        private async Task GenerateCode()
        {
            // The command predicate checks the same condition.
            if (SelectedItem == null) return;

            try
            {
                // Captured before the await so that the generated code lands on the item that was
                // selected when the command ran.
                var selectedItem = SelectedItem;
                var nextCode = await _stockItemRepository.GenerateNextItemCodeAsync();

                // Setting the code raises the item's change event, which re-enables save and print
                // through `SelectedItem_PropertyChanged`.
                selectedItem.ItemCode = nextCode;
                Messenger.Default.Send(true, "FocusItemName");
            }
            catch (Exception ex)
            {
                StatusMessage = $"تعذر توليد الكود: {ex.Message}";
            }
        }

        #endregion

        #region Print Label

        private void PrintCode()
        {
            if (SelectedItem == null) return;

            // Printer and template are read from the shared label settings. Printing stops with a
            // warning if either is missing.
            LabelSettings settings = LabelSettings.Current;

            // لا نطبع بدون طابعة مختارة
            if (string.IsNullOrEmpty(settings.PrinterName))
            {
                MessageBox.Show("لم تُحدد طابعة الباركود. افتح إعدادات الطابعة واخترها أولًا.",
                                "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The template is a file saved by the label designer. If it does not exist on disk,
            // the user is told to save a design first.
            string templatePath = settings.TemplatePath;
            if (!File.Exists(templatePath))
            {
                MessageBox.Show($"ملف التصميم غير موجود:\n{templatePath}\n\nافتح مصمم الملصقات واحفظ التصميم أولًا.",
                                "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Fields are keyed by the names the template expects. The price is shown with two
                // decimals and a currency suffix, and the branch name fills "CustomerName".
                double label = GetLabelPrice(SelectedItem);

                var fields = new Dictionary<string, string>
                {
                    ["ItemName"] = SelectedItem.ItemName ?? "",
                    ["Barcode"]  = SelectedItem.ItemCode ?? "",
                    ["Price"]    = $"{label:0.00} ر.س",
                    ["CustomerName"] = branches?.BranchName ?? ""
                };

                // A copy count of 0 or less still prints one label.
                int copies = Math.Max(1, SelectedItem.CountCopy);
                LabelPrintOptions opt = settings.ToOptions(1);

                // Any failure from the printer or template is caught and reported in a message
                // box.
                UniversalLabelPrinter.Print(templatePath, fields, settings.PrinterName, copies, opt);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذرت الطباعة: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>سعر الملصق: سعر البيع، شاملاً الضريبة إذا كان الصنف خاضع وغير شامل.</summary>
        private static double GetLabelPrice(LocalStockItemDto item)
        {
            // For example, a price of 100 with sell tax applied but not included gives 100 × 1.15
            // = 115.00. Included or untaxed prices are shown as stored, rounded to 2 decimals.
            double price = Convert.ToDouble(item.DisplaySellPrice);
            // Only this combination adds tax, because an included price already contains it.
            if (item.IsSellTaxApplied && !item.IsSellTaxIncluded)
                price *= 1.15;
            return Math.Round(price, 2);
        }

        #endregion

        #region Filters


        /// <summary>الفلترة (بحث + تصنيف رئيسي/فرعي) سريعة لأن `_allItems` بالذاكرة (تم تحميلها من قاعدة الأصناف المحلية) — مو استعلام شبكة.</summary>
        private void FilterItems()
        {
            // Nothing to filter before the first load has finished.
            if (_allItems == null) return;

            IEnumerable<LocalStockItemDto> filtered = _allItems;

            // Filters combine with AND: main category, then sub-category, then search text. An
            // empty id means no filter at that level.
            if (!IsEmptyId(FilterMainCategoryId))
                filtered = filtered.Where(i => SameId(i.MainCategoryId, FilterMainCategoryId));

            if (!IsEmptyId(FilterSubCategoryId))
                filtered = filtered.Where(i => SameId(i.SubCategoryId, FilterSubCategoryId));

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // A case-insensitive substring match on name, code and the second code. For
                // example, "ab" matches the code "XAB1".
                var q = SearchText.Trim().ToLower();
                filtered = filtered.Where(i =>
                    (i.ItemName ?? "").ToLower().Contains(q) ||
                    (i.ItemCode ?? "").ToLower().Contains(q) ||
                    (i.ItemCodeID ?? "").ToLower().Contains(q));
            }

            // Always builds a new collection rather than editing the old one, so the `Items`
            // setter refreshes the counts and pending-sync flags.
            Items = new ObservableCollection<LocalStockItemDto>(filtered);
        }

        /// <summary>يفتح شاشة حركة الصنف للصنف المحدد أو الممرر.</summary>
        private void ShowItemHistory(LocalStockItemDto item)
        {
            // A null command parameter falls back to the selected item.
            item ??= SelectedItem;
            if (item == null || item.Id <= 0)
            {
                MessageBox.Show("احفظ الصنف أولاً عشان تقدر تشوف حركته", "حركة الصنف", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The window receives the repository, id, code, name and current quantity.
                var currentQty = Convert.ToDouble(item.CurrentQuantity);
                var win = new Views.Stock.ItemHistoryWindow(_stockItemRepository, item.Id, item.ItemCode, item.ItemName, currentQty)
                {
                    Owner = System.Windows.Application.Current?.MainWindow
                };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusMessage = $"تعذر فتح حركة الصنف: {ex.Message}";
                MessageBox.Show(StatusMessage, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Import

        /// <summary>
        /// يقرأ ملف XML ويستبدل كل الأصناف اللي في قاعدة الأصناف المحلية.
        /// قراءة الملف وبناء الصفوف يصير بالخلفية، والإدخال بعملية واحدة — لو صار خطأ يتم التراجع.
        /// </summary>
        private async void ImportFromXml()
        {
            // The command predicate already blocks this while busy; the check also covers direct
            // calls.
            if (IsBusy) return;

            var dlg = new OpenFileDialog
            {
                Title = "اختر ملف الأصناف XML",
                Filter = "ملفات XML (*.xml)|*.xml|كل الملفات (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true) return;

            IsBusy = true;
            IsImporting = true;
            var stopwatch = Stopwatch.StartNew();
            // `Progress<string>` is created on the UI thread, so reports from the background read
            // and insert are posted back there before updating `StatusMessage`.
            var progress = new Progress<string>(m => StatusMessage = m);

            try
            {
                // Branch data may not be loaded yet if the initial load failed or has not
                // finished.
                if (branches == null)
                    branches = await _branchRepository.GetBranchAsync();

                StatusMessage = "جار قراءة الملف...";
                // Parsing runs on a pool thread. The result carries the rows, the count of merged
                // duplicate codes, the count of skipped empty lines and per-row issues.
                var parsed = await Task.Run(() => IasItemsXmlReader.Read(dlg.FileName, progress));

                // An empty result returns before anything is deleted; the finally block still
                // clears the busy flags.
                if (parsed.Items.Count == 0)
                {
                    MessageBox.Show("الملف ما فيه أصناف صالحة للاستيراد", "استيراد XML", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The confirmation reports how many loaded items will be removed and how many will
                // be imported. Duplicate and skipped counts are mentioned only when above zero.
                int currentCount = _allItems?.Count ?? 0;
                string confirm = $"سيتم حذف جميع الأصناف الحالية ({currentCount:N0} صنف) نهائياً،\n"
                    + $"ثم استيراد {parsed.Items.Count:N0} صنف من الملف.\n\n"
                    + (parsed.DuplicatesMerged > 0 ? $"• {parsed.DuplicatesMerged:N0} كود مكرر بأكثر من وحدة: أُخذت الوحدة الأصغر\n" : "")
                    + (parsed.SkippedEmpty > 0 ? $"• {parsed.SkippedEmpty:N0} سطر بدون كود أو اسم: تم تجاهله\n" : "")
                    + "\nهل تريد المتابعة؟";

                if (MessageBox.Show(confirm, "تأكيد الاستيراد", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;

                var options = new ItemsImportOptions
                {
                    IsSellTaxApplied  = true,
                    IsSellTaxIncluded = true,
                    IsBuyTaxApplied   = true,
                    IsBuyTaxIncluded  = true,
                    IsStockRequired   = true,
                    BranchId          = branches?.Id ?? 0L,
                    StoreId           = branches?.StoreId ?? 0L,
                    Year              = branches?.CurrentYear ?? DateTime.Now.Year,
                    BranchName        = branches?.BranchName ?? string.Empty,
                    StoreName         = branches?.StoreName ?? string.Empty
                };

                // Replaces every local item in one repository call, run on a pool thread. All new
                // rows get the tax and stock defaults above plus the current branch, store and
                // year.
                var result = await Task.Run(() => _stockItemRepository.ReplaceAllItemsFromImportAsync(parsed.Items, options, progress));
                // Taken before the reload, so it measures only reading, deleting and inserting.
                double importSeconds = stopwatch.Elapsed.TotalSeconds;

                StatusMessage = "جار تحميل الأصناف بالشاشة...";
                SelectedItem = new LocalStockItemDto();
                await LoadItems();
                // `LoadItems` clears the busy flag when it finishes. It is set again so the
                // buttons stay disabled while the result dialogs are shown, until the finally
                // block.
                IsBusy = true;
                stopwatch.Stop();

                // Rows rejected while parsing and rows rejected by the repository are reported
                // together.
                var issues = parsed.Issues.Concat(result.Failed).ToList();

                StatusMessage = $"✓ تم استيراد {result.Inserted:N0} صنف خلال {importSeconds:0.#} ثانية"
                    + (issues.Count > 0 ? $" — {issues.Count:N0} لم يُستورد" : "");

                string summary = $"تم استيراد {result.Inserted:N0} صنف بنجاح\n"
                    + $"وقت الحذف والإدخال: {importSeconds:0.#} ثانية — الوقت الكلي: {stopwatch.Elapsed.TotalSeconds:0.#} ثانية\n"
                    + (result.UsedSoftDelete ? "ملاحظة: الأصناف القديمة مرتبطة بفواتير، فتم إخفاؤها (حذف ناعم) بدل مسحها نهائياً\n" : "");

                if (issues.Count == 0)
                {
                    SystemSounds.Exclamation.Play();
                    MessageBox.Show(summary, "استيراد XML", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // If the report file cannot be written, the path is null and the summary is
                    // shown without the option to open a file.
                    string reportPath = SaveImportReport(dlg.FileName, result.Inserted, issues);
                    ShowNotImportedReport(summary, issues, reportPath);
                }
            }
            catch (Exception ex)
            {
                SystemSounds.Beep.Play();
                StatusMessage = $"خطأ في الاستيراد: {ex.Message}";
                MessageBox.Show(StatusMessage + "\n\nلم يتم تغيير أي صنف (تم التراجع عن العملية).", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsImporting = false;
                IsBusy = false;
            }
        }

        private async void ImportFromExcel()
        {
            try
            {
                // Loads branch data first if needed, because the import window needs it.
                if (branches == null)
                    branches = await _branchRepository.GetBranchAsync();

                var win = new ImportItemsWindow(_stockItemRepository, branches)
                {
                    Owner = System.Windows.Application.Current?.MainWindow
                };
                win.ShowDialog();

                // Reloads only if the import window reports that something changed.
                if (win.AnyChangesImported)
                {
                    await LoadItems();
                    StatusMessage = $"✓ تم الاستيراد — {Items.Count} صنف، {PendingSyncCount} في انتظار المزامنة";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"خطأ في فتح الاستيراد: {ex.Message}";
                MessageBox.Show(StatusMessage, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>يحفظ القائمة النهائية للأصناف اللي ما انستوردت مع الأسباب — عشان ما يبقون مفقودين ما أحدش يعرف ليش.</summary>
        private static string SaveImportReport(string sourceFile, int inserted, System.Collections.Generic.List<SyteLix.Data.Import.ImportIssue> issues)
        {
            try
            {
                // Reports go under the user's Documents folder, in a subfolder created if missing,
                // with a time-stamped name so repeated imports do not overwrite each other.
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SyteLix", "ImportReports");
                Directory.CreateDirectory(folder);
                // For example, an import at 14:05:09 on a given day gets a name like
                // XmlImport_yyyyMMdd_140509.txt.
                string path = Path.Combine(folder, $"XmlImport_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"ملف الاستيراد: {sourceFile}");
                sb.AppendLine($"التاريخ: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"تم استيراده: {inserted:N0} صنف");
                sb.AppendLine($"لم يُستورد: {issues.Count:N0} صنف");
                sb.AppendLine();
                sb.AppendLine("الكود\tالاسم\tالسبب");
                foreach (var issue in issues)
                    sb.AppendLine($"{issue.Code}\t{issue.Name}\t{issue.Reason}");

                // Tab-separated lines of code, name and reason. The file is written as UTF-8 with
                // a byte-order mark, and any failure returns null instead of throwing.
                File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
                return path;
            }
            catch { return null; }
        }

        /// <summary>يلخص الأصناف اللي ما انستوردت مع أسبابها، ويعرض فتح ملف التقرير لو انحفظ.</summary>
        private static void ShowNotImportedReport(string summary, System.Collections.Generic.List<SyteLix.Data.Import.ImportIssue> issues, string reportPath)
        {
            var sb = new System.Text.StringBuilder(summary);
            sb.AppendLine();
            sb.AppendLine($"⚠ لم يتم استيراد {issues.Count:N0} صنف:");

            // Shows at most six reasons, most frequent first, each with its count.
            foreach (var byReason in issues.GroupBy(i => i.Reason)
                                           .OrderByDescending(g => g.Count())
                                           .Take(6))
                sb.AppendLine($"   • {byReason.Key}  ({byReason.Count():N0})");

            sb.AppendLine();
            sb.AppendLine("أمثلة:");
            // Lists the first 15 issues as examples. For example, 20 issues show 15 lines and then
            // a note for the remaining 5.
            foreach (var issue in issues.Take(15))
                sb.AppendLine($"   [{issue.Code}] {issue.Name} — {issue.Reason}");

            if (issues.Count > 15)
                sb.AppendLine($"   ... و {issues.Count - 15:N0} صنف آخر");

            SystemSounds.Hand.Play();

            // Without a saved file, only the summary is shown, with an OK button.
            if (reportPath == null)
            {
                MessageBox.Show(sb.ToString(), "استيراد XML — أصناف لم تُستورد", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            sb.AppendLine();
            sb.AppendLine($"القائمة كاملة محفوظة في:\n{reportPath}");
            sb.AppendLine();
            sb.Append("هل تريد فتح الملف؟");

            if (MessageBox.Show(sb.ToString(), "استيراد XML — أصناف لم تُستورد",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true }); } catch { }
            }
        }
        #endregion

        #region Helpers

        // نوع MainCategoryId في الموديل — نحسبه مرة وحدة.
        private static readonly Type MainCategoryIdType = GetUnderlyingPropertyType(nameof(LocalStockItemDto.MainCategoryId));

        /// <summary>
        /// Reads the property type by reflection and unwraps nullable types, so long? yields long.
        /// It falls back to long if the property is not found.
        /// </summary>
        private static Type GetUnderlyingPropertyType(string propertyName)
        {
            // Evaluated once, through the static field initializer above.
            Type t = typeof(LocalStockItemDto).GetProperty(propertyName)?.PropertyType ?? typeof(long);
            return Nullable.GetUnderlyingType(t) ?? t;
        }

        /// <summary>
        /// Converts a lookup id to the model's `MainCategoryId` type. If the conversion throws, the
        /// original value is returned unchanged.
        /// </summary>
        private static object ToMainCategoryIdType(object id)
        {
            // For example, if `MainCategoryId` is int?, the long key 3 becomes a boxed int 3,
            // which equals the values on the items.
            try { return Convert.ChangeType(id, MainCategoryIdType); }
            catch { return id; }
        }

        #endregion
    }
}
