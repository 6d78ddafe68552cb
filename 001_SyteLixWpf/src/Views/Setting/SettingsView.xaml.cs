/*
 * Code-behind for the settings screen, which fills in what the SettingsVM can't do through
 * bindings. On Loaded it registers Messenger handlers that turn three string tokens into message
 * boxes and resolves the view model from RootGrid or the SetLocator resource. It then selects the
 * starting menu, subscribes to the view model's PropertyChanged and awaits LoadDataAsync. The rest
 * keeps the PasswordBox and the selected employee's password in step, copies a chosen logo next to
 * the executable, and rebuilds the labels panel after the designer or printer-settings dialogs
 * close. Unloaded removes the Messenger registrations again.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using SyteLix.Wpf.Base;
using SyteLix.Wpf.LabelDesigner;
using SyteLix.Wpf.ViewModel;


namespace SyteLix.Wpf.Views.Setting
{
    /// <summary>
    /// شاشة الإعدادات (ModuleViewBase + SettingsVM + SalesVMLocator)،
    /// مع إظهار الأخطاء عبر رسائل Messenger.
    /// </summary>
    public partial class SettingsView : ModuleViewBase
    {
        /// <summary>
        /// القائمة التي ستُفتح عند ظهور الشاشة — تُضبط قبل الإظهار.
        /// </summary>
        public SettingsMenu InitialMenu { get; set; }

        public SettingsView()
        {
            InitializeComponent();
            Unloaded += SettingsView_OnUnloaded;
        }

        /// <summary>
        /// Null until EnsureViewModel assigns the DataContext, or whenever the DataContext holds
        /// another type.
        /// </summary>
        private SettingsVM VM => RootGrid.DataContext as SettingsVM;

        // ==============================
        // التحميل
        // ==============================
        private async void SettingsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Registration comes first, so messages sent while the data loads below already reach
            // a handler.
            RegisterMessages();

            SettingsVM vm = EnsureViewModel();
            if (vm == null) return;

            vm.SelectedMenu = InitialMenu;
            // «جديد» changes the selected employee without the grid: keep the password box in step.
            vm.PropertyChanged -= Vm_PropertyChanged;
            vm.PropertyChanged += Vm_PropertyChanged;
            // Opening straight on the Labels menu bypasses LabelsMenu_Click, so the panel is
            // filled here.
            if (InitialMenu == SettingsMenu.Labels)
            {
                RefreshLabelsPanel();
            }
            await vm.LoadDataAsync();
        }

        /// <summary>
        /// Returns the existing view model, or takes it from the SetLocator resource and stores it
        /// as RootGrid's DataContext. On failure it shows an error box and returns null, and the
        /// caller then stops loading.
        /// </summary>
        private SettingsVM EnsureViewModel()
        {
            SettingsVM vm = VM;
            if (vm != null) return vm;

            // This message is shown when the resource is absent, isn't a SalesVMLocator, or its
            // settingsVM is null.
            string error = "لم يتم إنشاء SettingsVM (القيمة null)";
            try
            {
                if (Resources["SetLocator"] is SalesVMLocator locator)
                {
                    vm = locator.settingsVM;
                    if (vm != null)
                    {
                        RootGrid.DataContext = vm;
                        return vm;
                    }
                }
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null) ex = ex.InnerException;
                // The loop above has walked to the innermost exception, so the box shows the root
                // cause rather than a wrapper's message.
                error = ex.Message;
            }

            ShowBox("تعذر تهيئة شاشة الإعدادات:\n\n" + error, "خطأ", MessageBoxImage.Error);
            return null;
        }

        private void SettingsView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Messenger.Default.Unregister<string>(this);
        }

        private void RegisterMessages()
        {
            // Clearing first means a repeated Loaded doesn't register each token twice and show
            // every message twice.
            Messenger.Default.Unregister<string>(this);
            Messenger.Default.Register<string>(this, "ShowMessage", msg => ShowBox(msg, "خطأ", MessageBoxImage.Error));
            Messenger.Default.Register<string>(this, "ShowMessageWarning", msg => ShowBox(msg, "تنبيه", MessageBoxImage.Warning));
            Messenger.Default.Register<string>(this, "ShowMessageSuccess", msg => ShowBox(msg, "تم", MessageBoxImage.Information));
        }

        /// <summary>يُظهر رسالة فوق النافذة المالكة.</summary>
        private void ShowBox(string msg, string title, MessageBoxImage icon)
        {
            // Invoke marshals the box onto the UI thread, so Messenger messages sent from
            // background work can still display it.
            Dispatcher.Invoke(() =>
            {
                // Falls back to the main window while the view isn't hosted in a window yet. With
                // no owner at all the unowned overload is used.
                var owner = Window.GetWindow(this) ?? Application.Current.MainWindow;
                if (owner != null)
                    MessageBox.Show(owner, msg, title, MessageBoxButton.OK, icon, MessageBoxResult.OK, MessageBoxOptions.RtlReading);
                else
                    MessageBox.Show(msg, title, MessageBoxButton.OK, icon, MessageBoxResult.OK, MessageBoxOptions.RtlReading);
            });
        }

        // ==============================
        // مزامنة كلمة المرور — الـ VM لا يطّلع على PasswordBox
        // ==============================
        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The password is copied by hand because the view model has no access to the
            // PasswordBox contents.
            if (VM?.SelectedEmployee != null)
                VM.SelectedEmployee.Password = PasswordInput.Password;
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting Password raises PasswordChanged, which writes the same value back to the
            // employee and leaves it unchanged. A null password shows as an empty box.
            if (VM?.SelectedEmployee != null)
                PasswordInput.Password = VM.SelectedEmployee.Password ?? string.Empty;
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // This catches selection changes made in code, such as a new employee, that never pass
            // through the grid.
            if (e.PropertyName == nameof(SettingsVM.SelectedEmployee))
                PasswordInput.Password = VM?.SelectedEmployee?.Password ?? string.Empty;
        }

        // ==============================
        // الشعار
        // ==============================
        private void ChooseLogo_Click(object sender, RoutedEventArgs e)
        {
            SettingsVM vm = VM;
            // Without a loaded branch there is nothing to attach a logo to, so no dialog is shown.
            if (vm?.Branch == null) return;

            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "اختيار شعار المنشأة",
                Filter = "ملفات الصور (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                string baseFolder = System.AppDomain.CurrentDomain.BaseDirectory;
                string toSaveFolder = Path.Combine(baseFolder, "Logos");
                Directory.CreateDirectory(toSaveFolder);

                string ext = Path.GetExtension(dialog.FileName);
                // The branch id plus the current ticks give each pick a new name, e.g. Id 3 and
                // ".png" give "branch_logo_3_<ticks>.png", so the file an older image may still
                // come from isn't overwritten.
                string fileName = $"branch_logo_{vm.Branch.Id}_{DateTime.Now.Ticks}{ext}";
                string destination = Path.Combine(toSaveFolder, fileName);

                File.Copy(dialog.FileName, destination, true);

                // Only the in-memory branch gets the new absolute path here.
                vm.Branch.ImgUrl = destination;

                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the image doesn't keep the copied
                // file open.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(destination, UriKind.Absolute);
                bitmap.EndInit();
                LogoImage.Source = bitmap;
            }
            catch (Exception ex)
            {
                ShowBox("تعذر حفظ الشعار: " + ex.Message, "خطأ", MessageBoxImage.Error);
            }
        }

        // ==============================
        // قسم الملصقات — فتح المصمم وإعدادات الطابعة تتم من هنا (يُعاد تحميل البيانات عند العودة)
        // ==============================
        private static string LabelsFolder => Path.Combine(System.AppContext.BaseDirectory, "Labels");

        private void LabelsMenu_Click(object sender, RoutedEventArgs e) => RefreshLabelsPanel();

        /// <summary>
        /// Shows the configured printer (or a prompt to choose one) and lists the .spl files in
        /// LabelsFolder sorted by name. It is called again after each dialog, so the list is
        /// cleared before it is refilled.
        /// </summary>
        private void RefreshLabelsPanel()
        {
            try
            {
                var s = LabelSettings.Current;
                if (string.IsNullOrEmpty(s.PrinterName))
                {
                    txtLabelPrinter.Text = "لم تُحدد طابعة بعد";
                    txtLabelPrinterInfo.Text = "اضغط «إعدادات الطابعة» لاختيارها";
                }
                else
                {
                    // With Auto the text shows the language detected from the printer name in
                    // parentheses; otherwise it shows the enum name.
                    string lang = s.Language == PrinterLanguage.Auto
                        ? $"تلقائي ({UniversalLabelPrinter.DetectLanguage(s.PrinterName)})"
                        : s.Language.ToString();
                    txtLabelPrinter.Text = s.PrinterName;
                    txtLabelPrinterInfo.Text = $"النوع: {lang}{"   •   تصميم ملصق الأصناف: " + s.TemplateFile}";
                }

                // Creating the folder first keeps GetFiles from throwing on a first run.
                Directory.CreateDirectory(LabelsFolder);
                lstLabelFiles.Items.Clear();
                foreach (string f in Directory.GetFiles(LabelsFolder, "*.spl").OrderBy(Path.GetFileName))
                {
                    string name = Path.GetFileName(f);
                    lstLabelFiles.Items.Add(name);
                }
                txtLabelsFolder.Text = "مكان الحفظ: " + LabelsFolder;
            }
            catch (Exception ex)
            {
                ShowBox("تعذر تحميل بيانات الملصقات: " + ex.Message, "خطأ", MessageBoxImage.Error);
            }
        }

        private void OpenDesigner_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds a file name relative to LabelsFolder. A missing or empty Tag
            // passes null instead of a folder path.
            string path = (sender as FrameworkElement)?.Tag as string;
            OpenDesigner(string.IsNullOrEmpty(path) ? null : Path.Combine(LabelsFolder, path));
        }

        private void LabelFiles_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lstLabelFiles.SelectedItem is string name)
                OpenDesigner(Path.Combine(LabelsFolder, name));
        }

        private void OpenDesigner(string path)
        {
            try
            {
                var owner = Window.GetWindow(this);
                new LabelDesignerWindow(path) { Owner = owner }.ShowDialog();
            }
            catch (Exception ex)
            {
                ShowBox("تعذر فتح المصمم: " + ex.Message, "خطأ", MessageBoxImage.Error);
            }
            // The refresh runs even when the designer failed to open, so files saved before an
            // error still appear.
            RefreshLabelsPanel();
        }

        private void OpenPrinterSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var owner = Window.GetWindow(this);
                new LabelSettingsWindow { Owner = owner }.ShowDialog();
            }
            catch (Exception ex)
            {
                ShowBox("تعذر فتح إعدادات الطابعة: " + ex.Message, "خطأ", MessageBoxImage.Error);
            }
            // Refreshing afterwards shows any printer or template change made in the dialog.
            RefreshLabelsPanel();
        }
    }
}
