/*
 * Builds, entirely in code, a fixed-size right-to-left window asking the user to finish
 * registering the establishment. The constructor assembles one scrolling vertical stack: an
 * optional logo, two headings, a bordered details panel of rows made by BuildField, a copy button,
 * a WhatsApp button from BuildWhatsAppButton, contact text and a close button. The copy and
 * WhatsApp buttons both take their text from BuildMessageText, so the clipboard and the prefilled
 * chat carry the same message. OpenWhatsApp opens a WhatsApp chat link through the shell, and
 * falls back to a message box holding the same text if that fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SyteLix.Wpf.Views
{
    public sealed class LicenseBlockWindow : Window
    {
        /// <summary>
        /// Inserted unescaped into the chat link path in OpenWhatsApp, and shown in that method's
        /// fallback message box.
        /// </summary>
        const string WhatsAppNumber = "966500000001";

        /// <summary>
        /// PrimaryBlue colours the heading and the copy button text, WhatsGreen is the background
        /// of the WhatsApp button's template, and PanelGray fills the details panel.
        /// </summary>
        static readonly Color PrimaryBlue = Color.FromRgb(31, 78, 121);
        static readonly Color WhatsGreen = Color.FromRgb(18, 140, 75);
        static readonly Color PanelGray = Color.FromRgb(244, 246, 249);

        /// <summary>
        /// Resolved against the application base directory, not the working directory, and
        /// recomputed on each access. The constructor checks File.Exists first, so a missing file
        /// leaves out the logo without any error.
        /// </summary>
        static string ImagePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo", "activation.png");

        /// <summary>
        /// نافذة استكمال تسجيل بيانات المنشأة.
        /// تعرض الرمز التعريفي للجهاز + السجل التجاري و(إن وُجد) الرقم الضريبي،
        /// مع رسالة واتساب جاهزة لاستكمال التسجيل.
        /// </summary>
        public LicenseBlockWindow(string deviceCode, string? commercialRegister, string? vatNo, string? country, string? branchName = null)
        {
            Title = "استكمال تسجيل البيانات";
            Width = 540;
            Height = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.SingleBorderWindow;
            Background = Brushes.White;
            FlowDirection = FlowDirection.RightToLeft;
            ShowInTaskbar = true;

            var stack = new StackPanel { Margin = new Thickness(28, 22, 28, 22), VerticalAlignment = VerticalAlignment.Top };

            // الشعار
            if (File.Exists(ImagePath))
            {
                try
                {
                    // BitmapCacheOption.OnLoad reads the whole file during EndInit, so the file is
                    // not kept open afterwards. Freeze makes the bitmap immutable. If decoding
                    // fails, for example on a corrupt file, the catch below drops the logo and the
                    // rest of the window is still built.
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri(ImagePath, UriKind.Absolute);
                    bi.EndInit();
                    bi.Freeze();
                    stack.Children.Add(new Image
                    {
                        Source = bi,
                        MaxHeight = 140,
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(0, 0, 0, 18)
                    });
                }
                catch { /* يكمل بدون صورة إن تعذّر تحميلها */ }
            }

            stack.Children.Add(new TextBlock
            {
                Text = "يرجى استكمال تسجيل بيانات المنشأة",
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(PrimaryBlue),
                Margin = new Thickness(0, 0, 0, 10)
            });

            stack.Children.Add(new TextBlock
            {
                Text = "لاستكمال تسجيل بياناتكم وتفعيل الخدمة، يرجى التواصل معنا عبر واتساب وإرسال البيانات التالية:",
                FontSize = 13.5,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(68, 74, 82)),
                Margin = new Thickness(0, 0, 0, 16)
            });

            // تفاصيل الجهاز (الرمز التعريفي + السجل التجاري + الرقم الضريبي)
            var details = new StackPanel { Background = new SolidColorBrush(PanelGray), Margin = new Thickness(0) };
            // The device code is shown monospaced and left-to-right. The commercial register row
            // is always added, showing a dash when empty. The VAT row is added only when vatNo has
            // non-whitespace text.
            details.Children.Add(BuildField("الرمز التعريفي للجهاز", deviceCode, mono: true));
            bool hasVat = !string.IsNullOrWhiteSpace(vatNo);
            // isLast suppresses the separator under the final row. With no VAT number, the
            // commercial register row is last and gets no separator. With a VAT number, only the
            // VAT row skips it.
            details.Children.Add(BuildField("السجل التجاري", commercialRegister, mono: false, isLast: !hasVat));
            if (hasVat)
                details.Children.Add(BuildField("الرقم الضريبي", vatNo, mono: false, isLast: true));

            stack.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xE2, 0xE8)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 4, 8, 4),
                Child = details,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // زر نسخ صغير
            var copyBtn = new Button
            {
                Content = "📋 نسخ البيانات",
                FontSize = 13,
                Foreground = new SolidColorBrush(PrimaryBlue),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xC2, 0xCE, 0xDD)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 0, 16),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.Hand
            };
            // The handler closes over the constructor arguments, so it copies the values the
            // window was built with. The label changes to the confirmation only when SetText
            // returns without throwing.
            copyBtn.Click += (_, _) =>
            {
                try
                {
                    Clipboard.SetText(BuildMessageText(deviceCode, commercialRegister, vatNo, country, branchName));
                    copyBtn.Content = "تم النسخ ✓";
                }
                catch { /* الحافظة قد تكون محجوزة */ }
            };
            stack.Children.Add(copyBtn);

            // زر الواتساب
            var waBtn = BuildWhatsAppButton();
            // Sends the same message text as the copy button, built from the same constructor
            // arguments.
            waBtn.Click += (_, _) => OpenWhatsApp(deviceCode, commercialRegister, vatNo, country, branchName);
            stack.Children.Add(waBtn);

            stack.Children.Add(new TextBlock
            {
                Text = "للتواصل:  0500000001  •  0500000002  •  0500000003\nvendor.example   •   info@vendor.example",
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 4, 0, 16)
            });

            var closeBtn = new Button
            {
                Content = "إغلاق",
                FontSize = 13,
                Padding = new Thickness(26, 7, 26, 7),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.Hand
            };
            closeBtn.Click += (_, _) => Close();
            stack.Children.Add(closeBtn);

            // The window is fixed at 540 by 620 and cannot be resized. The ScrollViewer keeps the
            // lower controls reachable when the content is taller than that, for example with a
            // tall logo or long wrapped values.
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
            Content = scroll;
        }

        /// <summary>
        /// Returns the green two-line button. Its custom ControlTemplate replaces the standard
        /// button chrome and binds nothing from the Button, so the Button's own Background and
        /// BorderThickness do not draw. The template's Border supplies the green rounded background
        /// and the padding, and a centred ContentPresenter shows the inner stack.
        /// </summary>
        static Button BuildWhatsAppButton()
        {
            var line1 = new TextBlock
            {
                Text = "التواصل عبر واتساب",
                FontSize = 12,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var line2 = new TextBlock
            {
                Text = "0500000001",
                FontSize = 23,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Thickness(0, 2, 0, 0)
            };
            var inner = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            inner.Children.Add(line1);
            inner.Children.Add(line2);

            // قالب بسيط للزر بخلفية خضراء وزوايا مستديرة
            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, new SolidColorBrush(WhatsGreen));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            borderFactory.SetValue(Border.PaddingProperty, new Thickness(16, 12, 16, 12));
            var cpFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            cpFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cpFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(cpFactory);
            // The Border is the root of the template's visual tree, and the ContentPresenter is
            // its only child.
            template.VisualTree = borderFactory;

            return new Button
            {
                Content = inner,
                Template = template,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(0),
                MinHeight = 60,
                Cursor = Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
        }

        /// <summary>
        /// Returns one labelled row. A null or whitespace value shows an em dash. When mono is
        /// true, the value uses Consolas at size 13 with left-to-right flow. Otherwise it uses the
        /// system message font at size 15 with right-to-left flow. Unless isLast is true, the row
        /// is wrapped in a further panel with a one-pixel separator line beneath it.
        /// </summary>
        static UIElement BuildField(string label, string? value, bool mono, bool isLast = false)
        {
            var inner = new StackPanel { Margin = new Thickness(10, 9, 10, 9) };
            inner.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x90, 0x99)),
                Margin = new Thickness(0, 0, 0, 3)
            });
            // TextBox للقراءة فقط (بدل TextBlock) لدعم تحديد النص ونسخه بالماوس.
            inner.Children.Add(new TextBox
            {
                Text = string.IsNullOrWhiteSpace(value) ? "—" : value,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                FontSize = mono ? 13 : 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x20, 0x25, 0x2B)),
                FontFamily = mono ? new FontFamily("Consolas") : SystemFonts.MessageFontFamily,
                FlowDirection = mono ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
                TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(0)
            });

            if (isLast) return inner;

            // فاصل خفيف بين الحقول
            var panel = new StackPanel();
            panel.Children.Add(inner);
            panel.Children.Add(new Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.FromRgb(0xE4, 0xE8, 0xED)),
                Margin = new Thickness(6, 0, 6, 0)
            });
            return panel;
        }

        /// <summary>
        /// The greeting, device code, commercial register, VAT line and machine name are always
        /// present. A missing register or VAT number is written as the not-available placeholder
        /// rather than left out. The branch-name and detected-location lines appear only when those
        /// arguments have text.
        /// </summary>
        static string BuildMessageText(string deviceCode, string? commercialRegister, string? vatNo, string? country, string? branchName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("السلام عليكم، أرغب باستكمال تسجيل بيانات المنشأة في نظام SyteLix.");
            if (!string.IsNullOrWhiteSpace(branchName))
                sb.AppendLine($"اسم المنشأة: {branchName}");
            sb.AppendLine($"الرمز التعريفي للجهاز: {deviceCode}");
            sb.AppendLine($"السجل التجاري: {(string.IsNullOrWhiteSpace(commercialRegister) ? "غير متوفر" : commercialRegister)}");
            sb.AppendLine($"الرقم الضريبي: {(string.IsNullOrWhiteSpace(vatNo) ? "غير متوفر" : vatNo)}");
            if (!string.IsNullOrWhiteSpace(country))
                sb.AppendLine($"الموقع المكتشف: {country}{(Services.RegionDetector.IsLikelyOutsideSaudi() ? "  (قد يكون خارج السعودية)" : "")}");
            sb.AppendLine($"الجهاز: {Environment.MachineName}");
            return sb.ToString();
        }

        static void OpenWhatsApp(string deviceCode, string? crn, string? vat, string? country, string? branchName)
        {
            var message = BuildMessageText(deviceCode, crn, vat, country, branchName);
            try
            {
                // EscapeDataString percent-encodes the whole message, including newlines and
                // Arabic text, so it survives intact as the text query value.
                var url = $"https://wa.me/{WhatsAppNumber}?text={Uri.EscapeDataString(message)}";
                // With UseShellExecute set to true, the operating system opens the link with its
                // registered handler instead of treating the URL as an executable file.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch
            {
                // Any exception from building the link or starting the process ends up here. The
                // box shows the number and the full message so the user can send it by hand.
                MessageBox.Show($"يرجى التواصل عبر واتساب مع الرقم {WhatsAppNumber}\nوإرسال البيانات التالية:\n\n{message}",
                    "استكمال تسجيل البيانات", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
