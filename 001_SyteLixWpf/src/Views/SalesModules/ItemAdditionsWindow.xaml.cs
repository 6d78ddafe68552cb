/*
 * Lets the user choose additions for one item from a shared list kept through the stock item
 * repository, add new names to that list, and delete stored names in edit mode. The constructor
 * parses the prior additions text. On Loaded, the list is fetched and turned into chips, each
 * marked selected when its name matches, and unmatched prior names are appended as chips with Id
 * 0. Each chip is hooked so a change to its selection rebuilds the preview text. Confirm copies
 * that same text into ResultAdditionsText for the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SyteLix.Data.Dto;
using SyteLix.Data.Helpers;
using SyteLix.Wpf.Helpers;

namespace SyteLix.Wpf.Views.SalesModules
{
    /// <summary>
    /// تحمّل قائمة الإضافات من قاعدة البيانات، وتقدر تضيف إضافة جديدة للقائمة
    /// المشتركة، وتحذف إضافات بوضع التعديل. النص الراجع نص واحد
    /// يفصل بين كل إضافة "، ".
    /// </summary>
    public partial class ItemAdditionsWindow : Window
    {
        /// <summary>
        /// Used only for output. SplitAdditions accepts either the Arabic or the Latin comma on
        /// input, so both forms parse.
        /// </summary>
        private const string Separator = "، ";

        private readonly IStockItemRepository _repository;
        private readonly ObservableCollection<AdditionChip> _chips = new ObservableCollection<AdditionChip>();
        /// <summary>
        /// Parsed once in the constructor and read only while loading, to decide which chips start
        /// selected.
        /// </summary>
        private readonly List<string> _initialSelection;

        public bool Confirmed { get; private set; }
        public string ResultAdditionsText { get; private set; } = string.Empty;

        public ItemAdditionsWindow(IStockItemRepository repository, string itemName, string existingAdditions)
        {
            InitializeComponent();
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _initialSelection = SplitAdditions(existingAdditions);

            TxtItemName.Text = itemName ?? "";
            ChipsList.ItemsSource = _chips;
            // Loading waits for Loaded, and focus moves to the new-name box only after the fetch
            // and chip building finish.
            Loaded += async (_, _) =>
            {
                await LoadChipsAsync();
                TbNewAddition.Focus();
            };
        }

        // ───────────── تحميل القائمة ─────────────
        private async Task LoadChipsAsync()
        {
            List<ItemAdditionDto> items;
            try
            {
                items = await _repository.GetItemAdditionsAsync();
            }
            catch (Exception ex)
            {
                // جدول ItemAddition لسا ما انعمل (لازم تشغّل سكربت الداتابيز)
                items = new List<ItemAdditionDto>();
                // A failed fetch leaves an empty list and shows the innermost exception message.
                // Loading still continues, so prior additions still appear as chips.
                ShowEmpty("تعذر تحميل قائمة الإضافات.\nشغّل سكربت تحديث قاعدة البيانات.\n\n" + Inner(ex));
            }

            // Clearing first makes a repeated load replace the chips rather than append to them.
            _chips.Clear();
            foreach (var it in items)
            {
                _chips.Add(new AdditionChip
                {
                    Id = it.Id,
                    Name = it.Name,
                    IsSelected = _initialSelection.Any(s => Same(s, it.Name))
                });
            }

            // الإضافات المحفوظة اللي مو موجودة بالقائمة
            // لازم تبقى مختارة وظاهرة
            foreach (var extra in _initialSelection
                .Where(s => !_chips.Any(c => Same(c.Name, s))))
            {
                // Id 0 marks a chip with no stored row, so CanDelete stays false for it and the
                // delete handler ignores it.
                _chips.Add(new AdditionChip { Id = 0, Name = extra, IsSelected = true });
            }

            // Hooks are attached only after all chips are built, so setting IsSelected in the
            // initializers raised no refresh; one explicit refresh follows at the end.
            foreach (var c in _chips)
                Hook(c);

            // The visibility check keeps a load-error message from being replaced by the
            // empty-list message.
            if (_chips.Count == 0 && TxtEmpty.Visibility != Visibility.Visible)
                ShowEmpty("ما فيه إضافات بالقائمة بعد.\nاكتب إضافة فوق واضغط \"حفظ وإضافة\".");

            RefreshSelectedText();
        }

        // ───────────── إضافة جديدة (مع الحفظ بقاعدة البيانات) ─────────────
        private async void BtnAddNew_Click(object sender, RoutedEventArgs e) => await AddNewAsync();

        private async void TbNewAddition_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            await AddNewAsync();
        }

        private async Task AddNewAsync()
        {
            // Parentheses are stripped and commas of either kind become spaces, so a name cannot
            // split into two entries when parsed later. For example, "(extra, hot)" becomes "extra
            // hot".
            var name = (TbNewAddition.Text ?? "").Trim()
                .Replace("(", "").Replace(")", "");
            // ما نسمح بالفاصلة بالاسم لأنها تستخدم كفاصلة بين الإضافات
            name = name.Replace("،", " ").Replace(",", " ").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                TbNewAddition.Focus();
                return;
            }

            // A name that matches an existing chip, ignoring case and surrounding spaces, is just
            // selected, so no duplicate is saved.
            var existing = _chips.FirstOrDefault(c => Same(c.Name, name));
            if (existing != null)
            {
                existing.IsSelected = true;
                ClearNewBox();
                return;
            }

            // Disabling the button during the save stops a second click from starting another
            // insert.
            BtnAddNew.IsEnabled = false;
            long id = 0;
            try
            {
                var user = SessionService.CurrentUser;
                // With no signed-in user, an empty string is passed as the adder.
                var addedBy = user?.Id.ToString() ?? "";
                id = await _repository.AddItemAdditionAsync(name, addedBy);
            }
            catch (Exception ex)
            {
                // On failure id stays 0, so the chip is still added and selected for this item but
                // can never be deleted from the list.
                MessageBox.Show("تعذر حفظ الإضافة بالقائمة، وتم اختيارها لهذا الصنف فقط.\n\n" + Inner(ex),
                    "إضافات الصنف", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                BtnAddNew.IsEnabled = true;
            }

            // The new chip follows the current edit toggle so its delete button matches the other
            // chips.
            var chip = new AdditionChip
            {
                Id = id,
                Name = name,
                IsSelected = true,
                EditMode = TglEdit.IsChecked == true
            };
            // The chip is hooked so later selection changes refresh the preview. The refresh at
            // the end covers its initial selected state.
            Hook(chip);
            _chips.Add(chip);
            // Hides any empty-list or error message, since the list now has a chip.
            TxtEmpty.Visibility = Visibility.Collapsed;
            ClearNewBox();
            RefreshSelectedText();
        }

        private void ClearNewBox()
        {
            TbNewAddition.Clear();
            TbNewAddition.Focus();
        }

        // ───────────── وضع تعديل القائمة ─────────────
        private void TglEdit_Changed(object sender, RoutedEventArgs e)
        {
            var editing = TglEdit.IsChecked == true;
            foreach (var c in _chips)
                c.EditMode = editing;
        }

        private async void BtnDeleteChip_Click(object sender, RoutedEventArgs e)
        {
            // The delete button's Tag carries its chip; any other sender or tag is ignored.
            if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not AdditionChip chip)
                return;
            if (chip.Id <= 0)
                return;

            if (MessageBox.Show($"حذف \"{chip.Name}\" من قائمة الإضافات؟\n(الفواتير السابقة ما تتأثر)", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // The chip is removed only after the repository call returns, so a failed delete
                // leaves the list unchanged.
                await _repository.DeleteItemAdditionAsync(chip.Id);
                _chips.Remove(chip);
                RefreshSelectedText();
                if (_chips.Count == 0)
                    ShowEmpty("ما فيه إضافات بالقائمة.\nاكتب إضافة فوق واضغط \"حفظ وإضافة\".");
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذر حذف الإضافة:\n" + Inner(ex), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ───────────── تأكيد / تنظيف / إلغاء ─────────────
        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            ResultAdditionsText = BuildSelectedText();
            Confirmed = true;
            Close();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // Each change raises IsSelected, so the hooked handlers refresh the preview once per
            // chip that was selected.
            foreach (var c in _chips)
                c.IsSelected = false;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            // ResultAdditionsText stays empty, because only Confirm sets it.
            Close();
        }

        // ───────────── أدوات مساعدة ─────────────
        private void Hook(AdditionChip chip)
        {
            chip.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(AdditionChip.IsSelected))
                    RefreshSelectedText();
            };
        }

        private void RefreshSelectedText()
        {
            var txt = BuildSelectedText();
            // An empty selection shows a placeholder in the preview instead of blank text.
            RunSelected.Text = string.IsNullOrEmpty(txt) ? "بدون إضافات" : txt;
        }

        private string BuildSelectedText() =>
            string.Join(Separator, _chips.Where(c => c.IsSelected).Select(c => c.Name.Trim()));

        private void ShowEmpty(string message)
        {
            TxtEmpty.Text = message;
            TxtEmpty.Visibility = Visibility.Visible;
        }

        // "قهوة، شاي، كبتشينو" أو "قهوة, شاي, كبتشينو" → قائمة نظيفة ومجزأة
        private static List<string> SplitAdditions(string text)
        {
            // Example: "a، b,,a" gives ["a", "b"]. Empty pieces are dropped, and Distinct removes
            // the exact duplicate, but it is case-sensitive, unlike Same.
            return (text ?? "")
                .Split(new[] { '،', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Null is treated as empty, and surrounding spaces and letter case are ignored.
        /// </summary>
        private static bool Same(string a, string b) =>
            string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Follows InnerException to the deepest exception and returns only that message.
        /// </summary>
        private static string Inner(Exception ex)
        {
            var e = ex;
            while (e.InnerException != null)
                e = e.InnerException;
            return e.Message;
        }
    }

    /// <summary>عنصر بسيط للعرض داخل القائمة، بيتنفذ عليه Data Binding مباشرة.</summary>
    public sealed class AdditionChip : INotifyPropertyChanged
    {
        private bool _isSelected;
        private bool _editMode;

        public long Id { get; set; }
        public string Name { get; set; } = "";

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The equality guard raises PropertyChanged only on a real change, so assigning
                // the same value does not refresh the preview.
                if (_isSelected == value) return;
                _isSelected = value;
                OnChanged(nameof(IsSelected));
            }
        }

        public bool EditMode
        {
            get => _editMode;
            set
            {
                if (_editMode == value) return;
                _editMode = value;
                OnChanged(nameof(EditMode));
                // CanDelete is derived from EditMode, so its change is announced too and its
                // bindings re-read it.
                OnChanged(nameof(CanDelete));
            }
        }

        /// <summary>
        /// Id raises no notification, so bindings re-read CanDelete only when EditMode changes.
        /// </summary>
        public bool CanDelete => EditMode && Id > 0;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
