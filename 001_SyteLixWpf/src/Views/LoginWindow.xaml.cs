/*
 * Code-behind for the login dialog. It checks that a username and password were entered, looks
 * them up through the employee repository, records the first matching user in SessionService, then
 * checks the database context before closing with DialogResult true. Short errors appear in a red
 * bar through SetError. Unexpected exceptions and database check failures go through
 * ShowFatalError, which also logs them and shows a message box. The loading panel is shown at the
 * start of each attempt and hidden in the finally block, including after early returns.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Context;
using SyteLix.Data.Entities;
using SyteLix.Data.Helpers;
using SyteLix.Data.Repositories;
using SyteLix.Sync.Services;
using SyteLix.WPF.Helpers;
using SyteLix.WPF.Services;

using ClosedXML.Excel;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using SyteLix.Wpf.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyteLix.Wpf.Views
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
     
        private readonly IEmployeeRepository _employeeRepository;
        private readonly IBranchRepository _branchRepository;
        private readonly INotificationProxy _NotificationProxy;
        private readonly ISellBillRepository _sellBillRepository;

        public LoginWindow(
            IEmployeeRepository employeeRepository,
            IBranchRepository branchRepository,
            INotificationProxy notificationProxy,
            ISellBillRepository sellBillRepository)
        {
            InitializeComponent();
            TbUsername.Focus();
            _employeeRepository = employeeRepository;
            _branchRepository = branchRepository;
            _NotificationProxy = notificationProxy;
            _sellBillRepository = sellBillRepository;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the state is checked first; this
            // lets the custom title bar drag the window.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnLanguage_Click(object sender, RoutedEventArgs e)
        {
            LocalizationManager.ToggleLanguage();
            // Clears the error bar after the language switch, so a message shown in the previous
            // language disappears.
            SetError("");
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();

            // Sent after the window closes, to whatever recipients are registered on the default
            // messenger for string messages.
            Messenger.Default.Send<string>("RefreshDashboard");
        }

        private void BtnManageConnection_Click(object sender, RoutedEventArgs e)
        {
            new ConnectionSettingsWindow { Owner = this }.ShowDialog();
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetError("");
                SetLoading(true);

                if (string.IsNullOrWhiteSpace(TbUsername.Text))
                {
                    SetError(LocalizationManager.T("Login_Error_UsernameRequired"));
                    TbUsername.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(PbPassword.Password))
                {
                    SetError(LocalizationManager.T("Login_Error_PasswordRequired"));
                    PbPassword.Focus();
                    return;
                }

                var settings = SettingsService.Load();


                var exist = false;
                // If no repository was injected, exist stays false and the user gets the
                // invalid-credentials error.
                if (_employeeRepository != null)
                {
                    var empl = await _employeeRepository.CheckEmployee(TbUsername.Text, PbPassword.Password);
                    if (empl == null || empl.Count == 0)
                    {
                        SetError(LocalizationManager.T("Login_Error_InvalidCredentials"));
                        exist = false;
                    }
                    else
                    {
                        // When several employees match, only the first one is used.
                        SessionService.SetUser(empl[0].Id, empl[0].UserName, empl[0].EmpName);
                        exist = true;
                    }
                }
                if (!exist)
                {
                    SetError(LocalizationManager.T("Login_Error_InvalidCredentials"));
                    return;
                }


                // The context is disposed when the method exits; here it is used only for the
                // check below.
                using var context = DbContextFactory.CreateContext();



                // تشخيص فوري: أي قاعدة recconect عليها وهل تحوي الجداول — لتظهر السبب الحقيقي
                // بدل رسالة "فشل تسجيل الدخول" العامة عند غياب الجداول بعد التغيير في التكوين.
                var (dbOk, dbMessage) = await DbCheckService.CheckContextAsync(context);
                if (!dbOk)
                {
                    ShowFatalError(dbMessage);
                    return;
                }

                // Settings are saved only after both the credentials and the database check pass,
                // so a failed attempt leaves RememberMe and UserName as they were.
                settings.RememberMe = ChkRemember.IsChecked == true;
                settings.UserName = TbUsername.Text;
                SettingsService.Save(settings);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ShowFatalError("حدث خطأ أثناء تسجيل الدخول", ex);
            }
            finally
            {
                SetLoading(false);
            }
        }


        #region Helpers

        private void SetError(string message)
        {
            TxtMessage.Text = message;
            ErrorBorder.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// عرض خطأ فادح (مثال: قاعدة بيانات ناقصة).
        ///
        /// يعرض الرسالة الحقيقية (ليس رسالة عامة جوفاء)، ويسجّلها في ملف ويُظهر مسار
        /// السجل — لأن النافذة نافذة تسجيل دخول فقط وليس فيها سياق كامل للتشخيص.
        /// </summary>
        private void ShowFatalError(string title, Exception? ex = null)
        {
            // Builds the full text from the title and, when there is an exception, its
            // description. For example, title "T" and detail "A\nB" give "T:\nA\nB". The red bar
            // then shows only "T:", while the log and the message box get all three lines. With no
            // exception, the title alone is used.
            var detail = ex != null ? DbCheckService.DescribeException(ex) : "";
            var fullMessage = string.IsNullOrEmpty(detail) ? title : title + ":\n" + detail;

            // The error is logged before any UI is shown, so the log folder named in the box
            // already holds the entry.
            DbCheckService.LogError("Login", fullMessage, ex);

            SetError(fullMessage.Split('\n')[0]); // سطر مختصر داخل الشريط الأحمر

            // The owner is this window. RightAlign and RtlReading lay out the Arabic text
            // correctly.
            MessageBox.Show(this,
                fullMessage + "\n\nتم حفظ التفاصيل في:\n" + DbCheckService.LogFolder,
                "خطأ في تسجيل الدخول",
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                MessageBoxResult.OK,
                MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }

        private void SetLoading(bool loading)
        {
            LoadingPanel.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion
    }
}
