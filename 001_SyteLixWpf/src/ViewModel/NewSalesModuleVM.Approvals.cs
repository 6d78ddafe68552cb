/*
 * Adds approval-gated bill edits to the sales screen view model: deleting a line, lowering a
 * quantity, cancelling or replacing the bill, and changing a line's price. Each of these builds
 * label/value rows and awaits ApproveSalesActionAsync before it touches Bill. The bill can change
 * while approval is pending, so the write paths re-check that Bill still holds the line after the
 * await, and only then change it and call FixBill(doit: true). The private NumberInputDialog
 * builds a modal right-to-left window in code to read a positive number. The _linesPendingApproval
 * set and the _isEditingPrice flag stop the same request from being raised twice while one is
 * still awaiting.
 */
using System;
using System.Collections.Generic;
using SyteLix.Wpf.Views.Common;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using Microsoft.EntityFrameworkCore;
using SyteLix.Data;
using DAL;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Enums;
using SyteLix.Wpf.Helpers;
using SyteLix.Wpf.Views;
using System.Windows.Media.Animation;

namespace SyteLix.Wpf.ViewModel
{
    public partial class NewSalesModuleVM : ViewModelBase
    {
        static readonly int _mizanType = ReadMizanSetting();
        /// <summary>
        /// If passed as quickValues, each value becomes one quick-fill button; six values exactly
        /// fill the dialog's six-column cap.
        /// </summary>
        private static readonly double[] QuickQuantities = { 0.25, 0.50, 0.75, 1, 1.5, 2 };

        /// <summary>
        /// Builds its window entirely in code on each call, so nothing is kept between calls.
        /// </summary>
        private static class NumberInputDialog
        {
            /// <summary>
            /// Returns the confirmed number rounded to three decimals, or null when the window is
            /// closed any other way; minValue of zero or less turns off the minimum check and hides
            /// its hint.
            /// </summary>
            public static double? Ask(Window? owner, string title, string itemName, string currentLabel, double currentValue,
                double minValue, string minLabel, double[]? quickValues = null)
            {
                var navy = new SolidColorBrush(Color.FromRgb(0x00, 0x44, 0x84));
                var teal = new SolidColorBrush(Color.FromRgb(0x4D, 0xB9, 0xA7));
                var teal50 = new SolidColorBrush(Color.FromRgb(0xEA, 0xF0, 0xF8));
                var slate = new SolidColorBrush(Color.FromRgb(0x56, 0x67, 0x7D));
                var red = new SolidColorBrush(Color.FromRgb(0xB4, 0x23, 0x18));

                // Only Apply sets this, so closing with Cancel, Esc or the title bar leaves it
                // null.
                double? result = null;
                var win = new Window
                {
                    Title = title, Owner = owner, Width = 380,
                    SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                    FlowDirection = FlowDirection.RightToLeft,
                    FontFamily = new FontFamily("Segoe UI"), ShowInTaskbar = false,
                    Background = Brushes.White
                };
                var panel = new StackPanel { Margin = new Thickness(20) };

                panel.Children.Add(new TextBlock
                {
                    Text = itemName, FontSize = 16, FontWeight = FontWeights.Bold,
                    Foreground = navy, TextWrapping = TextWrapping.Wrap
                });
                panel.Children.Add(new TextBlock
                {
                    Text = currentLabel + ": " + currentValue.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                    FontSize = 13, Foreground = slate, Margin = new Thickness(0, 6, 0, 12)
                });

                // Prefilled with the invariant "0.###" format, so 12.5 shows as "12.5" and 3 shows
                // as "3".
                var input = new TextBox
                {
                    Text = currentValue.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                    FontSize = 24, FontWeight = FontWeights.Bold, Height = 52,
                    Padding = new Thickness(10, 0, 10, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    FlowDirection = FlowDirection.LeftToRight, // الأرقام من اليسار
                    Foreground = navy, BorderBrush = teal, BorderThickness = new Thickness(2)
                };
                var error = new TextBlock { FontSize = 12, Foreground = red, Margin = new Thickness(0, 6, 0, 0),
                    Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };

                // Refocuses and selects the input so the user can type over the rejected value at
                // once.
                void ShowError(string msg) { error.Text = msg; error.Visibility = Visibility.Visible; input.Focus(); input.SelectAll(); }
                void Apply()
                {
                    var text = input.Text?.Trim() ?? "";
                    double val = ParseNum(text);
                    // Empty text is rejected by its length, whatever ParseNum returns for it, and
                    // any value of zero or below is rejected as well.
                    if (text.Length == 0 || val <= 0) { ShowError("أدخل رقمًا صحيحًا أكبر من صفر"); return; }
                    // Example: with minValue 5, entering 4.99 shows the error and keeps the window
                    // open.
                    if (minValue > 0 && val < minValue) { ShowError($"القيمة أقل من الحد الأدنى ({minValue:N2})"); return; }
                    // Example: 2.34567 becomes 2.346; setting DialogResult closes the modal window
                    // so ShowDialog returns.
                    result = Math.Round(val, 3);
                    win.DialogResult = true;
                }

                panel.Children.Add(input);

                if (quickValues != null && quickValues.Length > 0)
                {
                    // Columns are capped at six, so a longer list wraps into further rows.
                    var quick = new UniformGrid { Columns = Math.Min(quickValues.Length, 6), Margin = new Thickness(0, 10, 0, 0), FlowDirection = FlowDirection.LeftToRight };
                    foreach (var q in quickValues)
                    {
                        // Labels use "0.##", so 0.25 shows as "0.25" and 1.5 as "1.5"; a click
                        // only writes this text into the input and does not confirm.
                        string text = q.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                        var btn = new Button
                        {
                            Content = text, Height = 38, Margin = new Thickness(2),
                            FontSize = 14, FontWeight = FontWeights.SemiBold,
                            Foreground = navy, Background = teal50, BorderBrush = teal, BorderThickness = new Thickness(1),
                            Cursor = Cursors.Hand
                        };
                        btn.Click += (_, __) => { input.Text = text; input.Focus(); input.SelectAll(); };
                        quick.Children.Add(btn);
                    }
                    panel.Children.Add(quick);
                }
                panel.Children.Add(error);

                // The hint appears only when a minimum applies and a label is given.
                if (minValue > 0 && !string.IsNullOrEmpty(minLabel))
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = $"{minLabel}: {minValue:N2}",
                        FontSize = 12, Foreground = slate, Margin = new Thickness(0, 6, 0, 0)
                    });
                }


                var btns = new UniformGrid { Columns = 2, Margin = new Thickness(0, 16, 0, 0) };
                // IsDefault makes Enter raise this button's Click and so run Apply; the cancel
                // button's IsCancel lets Esc close without a result.
                var okBtn = new Button
                {
                    Content = "تأكيد", Height = 44, FontSize = 15, FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White, Background = teal, BorderThickness = new Thickness(0),
                    IsDefault = true, Cursor = Cursors.Hand
                };
                var cancelBtn = new Button
                {
                    Content = "إلغاء", Height = 44, Margin = new Thickness(8, 0, 0, 0), FontSize = 15,
                    Foreground = navy, Background = Brushes.White,
                    BorderBrush = navy, BorderThickness = new Thickness(1),
                    IsCancel = true, Cursor = Cursors.Hand
                };
                btns.Children.Add(okBtn);
                btns.Children.Add(cancelBtn);
                panel.Children.Add(btns);

                okBtn.Click += (_, __) => Apply();

                win.Content = panel;
                // Focus and select-all run after layout, so typing replaces the prefilled value.
                win.Loaded += (_, __) => { input.Focus(); input.SelectAll(); };
                // Blocks until the window closes; result holds whatever Apply last stored.
                win.ShowDialog();
                return result;
            }
        }

        /// <summary>
        /// A null value becomes an empty string, so callers can pass nullable results directly.
        /// </summary>
        static ApprovalRow Row(string? label, string? value) => new ApprovalRow(label, value ?? "");
        /// <summary>
        /// Invariant "0.###" formatting: 2.5 gives "2.5", and 1.23456 gives "1.235".
        /// </summary>
        static string? Num(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Falls back to the barcode when the name is blank, and to an empty string when both are
        /// missing.
        /// </summary>
        static string LineName(SellBillDetailDto? d)
            => !string.IsNullOrWhiteSpace(d?.ItemName) ? d!.ItemName : (d?.Barcode ?? "");

        // يحذف صنفًا واحدًا من الفاتورة بعد الاعتماد
        public async Task DeleteLineWithApprovalAsync(SellBillDetailDto? line)
        {
            // Ignores lines that are no longer part of the current bill.
            if (line == null || Bill == null || !Bill.SellBillDetailDtos.Contains(line)) return;
            // The entry is released in the finally block even if approval throws, so the line can
            // be requested again later.
            if (!_linesPendingApproval.Add(line)) return;   // منع تكرار الطلب
            try
            {
                var ok = await ApproveSalesActionAsync("حذف صنف من الفاتورة", new[]
                {
                    Row("الصنف", LineName(line)),
                    Row("الكمية", Num(line.Quantity)),
                    Row("السعر", line.ItemDisplayPrice.ToString("N2"))
                }, totalLabel: "قيمة الصنف", total: line.SubTotal);

                // Remove returns false if the line left the bill during the wait; FixBill then
                // runs only when this call actually removed it.
                if (ok && Bill.SellBillDetailDtos.Remove(line))
                    FixBill(doit: true);
            }
            finally { _linesPendingApproval.Remove(line); }
        }

        public async void DeleteSelectedItem(string barcode)
        {
            // Takes the first line with this barcode; with no match, the null line makes the
            // delete method return at once.
            var line = Bill?.SellBillDetailDtos.FirstOrDefault(x => x.Barcode == barcode);
            await DeleteLineWithApprovalAsync(line);
        }
        public void DeleteSelectedItemPackage(ExecutedRoutedEventArgs e)
        {
            // Marks the routed command handled before any checks, so it does not bubble further
            // even when nothing is selected.
            e.Handled = true;
            var selected = Bill?.SelectedDetail;
            if (selected == null) return;

            // If the selected detail is not the same instance held in the list, falls back to the
            // first line with the same ItemId.
            var line = Bill.SellBillDetailDtos.Contains(selected)
                ? selected
                : Bill.SellBillDetailDtos.FirstOrDefault(x => x.ItemId == selected.ItemId);

            // The task is discarded, so this handler returns before approval finishes.
            _ = DeleteLineWithApprovalAsync(line);
        }

        // طلب اعتماد تقليل الكمية
        public Task<bool> ApproveQuantityDecreaseAsync(SellBillDetailDto line, double oldQty, double newQty)
            => ApproveSalesActionAsync("تقليل كمية صنف", new[]
            {
                Row("الصنف", LineName(line)),
                Row("الكمية الحالية", Num(oldQty)),
                Row("الكمية الجديدة", Num(newQty))
            }, totalLabel: "قيمة النقص", total: Math.Round((oldQty - newQty) * line.ItemDisplayPrice, 2));

        // طلب الاعتماد ثم التطبيق
        public async Task ApplyQuantityWithApprovalAsync(SellBillDetailDto? line, double oldQty, string? newText)
        {
            if (line == null) return;
            // Example: old 5, new 3, price 2.5 gives a decrease value of (5-3)*2.5 = 5.00 in the
            // approval request.
            double newQty = ParseNum(newText);
            if (!await ApproveQuantityDecreaseAsync(line, oldQty, newQty)) return;

            // أعِد التحقق من الفاتورة قبل الكتابة: قد تُستبدل الفاتورة أو يُحذف الصنف أثناء انتظار الاعتماد
            if (Bill == null || !Bill.SellBillDetailDtos.Contains(line)) return;
            // Runs only after approval and the re-check, so a rejected request leaves the quantity
            // unchanged.
            SetLineQuantity(line, newQty);
            FixBill(doit: true);
        }

        // تحويل نص إلى عدد
        public static double ParseQuantity(string? text) => ParseNum(text);

        /// <summary>
        /// Counts only lines with a non-blank barcode but sums quantities over all lines; with no
        /// Bill, the count row is empty and the totals are 0.
        /// </summary>
        public Task<bool> ApproveCancelBillAsync(string title = "إلغاء الفاتورة الحالية")
    => ApproveSalesActionAsync(title, new[]
    {
        Row("عدد الأصناف", Bill?.SellBillDetailDtos.Count(d => !string.IsNullOrWhiteSpace(d.Barcode)).ToString()),
        Row("إجمالي الكميات", Num(Bill?.SellBillDetailDtos.Sum(d => d.Quantity) ?? 0))
    }, "إجمالي الفاتورة", Bill?.Total ?? 0);

        /// <summary>
        /// Created lazily on first access; approval is asked only when there are unsaved items.
        /// </summary>
        public RelayCommand RequestNewBillCommand => _requestNewBillCommand ??= new RelayCommand(async () =>
    {
        // طلب اعتماد الإلغاء
        if (HasUnsavedItems && !await ApproveCancelBillAsync("إلغاء الفاتورة الحالية"))
            return;

        NewBillCommand.Execute(null);   // رفض الإلغاء يُنهي كل شيء قبل أي كتابة
    });

        /// <summary>
        /// Returns true without asking when nothing unsaved would be lost.
        /// </summary>
        private async Task<bool> CanReplaceCurrentBillAsync()
        {
            if (!HasUnsavedItems) return true;
            return await ApproveCancelBillAsync("فتح فاتورة أخرى وإلغاء الفاتورة الحالية");
        }

        /// <summary>
        /// This public overload sends no new-price row; the private one below adds it.
        /// </summary>
        public Task<bool> ApprovePriceEditAsync(SellBillDetailDto line)
        => ApproveSalesActionAsync("تعديل سعر صنف", new[] {
        Row("الصنف", LineName(line)),
        Row("السعر الحالي", line.ItemDisplayPrice.ToString("N2")),
        Row("الكمية", Num(line.Quantity))
    });

        /// <summary>
        /// Shows the old and new price side by side so the approver sees the exact change.
        /// </summary>
        private Task<bool> ApprovePriceEditAsync(SellBillDetailDto line, double newPrice)
        => ApproveSalesActionAsync("تعديل سعر صنف", new[] {
        Row("الصنف", LineName(line)),
        Row("السعر الحالي", line.ItemDisplayPrice.ToString("N2")),
        Row("السعر الجديد", newPrice.ToString("N2")),
        Row("الكمية", Num(line.Quantity))
    });

        /// <summary>
        /// Created lazily; the async lambda lets the command await the whole edit flow.
        /// </summary>
        public RelayCommand<SellBillDetailDto?> EditItemPriceCommand => _editItemPriceCommand ??=
                new RelayCommand<SellBillDetailDto?>(async line => await EditItemPriceAsync(line));

        private async Task EditItemPriceAsync(SellBillDetailDto? line)
        {
            if (_isEditingPrice) return;   // حماية من الدخول المتزامن أثناء انتظار الحوار/الاعتماد
            // Same membership guard as deletion, so a line from a replaced bill is ignored.
            if (line == null || Bill == null || !Bill.SellBillDetailDtos.Contains(line)) return;

            // The permission check runs before the dialog, so unauthorised users never see it.
            if (!CanEditPrice)
            {
                System.Media.SystemSounds.Hand.Play();
                ShowMessageWarning("ليس لديك صلاحية تعديل الأسعار");
                return;
            }

            _isEditingPrice = true;
            try
            {
                double current = line.ItemDisplayPrice;
                // The minimum is passed only when BlockBelowMinPrice is on; otherwise 0 disables
                // the dialog's own check.
                var newPrice = NumberInputDialog.Ask(GetActiveWindow(), "تعديل السعر", LineName(line),
                    "السعر الحالي", current, BlockBelowMinPrice ? line.MinSellPrice : 0, "الحد الأدنى للبيع");
                // Cancelling, or a price within 0.0001 of the current one, ends the edit without
                // asking for approval.
                if (newPrice == null || Math.Abs(newPrice.Value - current) < 0.0001) return;

                // Repeats the minimum rule outside the dialog, with a sound and a warning naming
                // the item.
                if (BlockBelowMinPrice && line.MinSellPrice > 0 && newPrice.Value < line.MinSellPrice)
                {
                    System.Media.SystemSounds.Hand.Play();
                    ShowMessageWarning($"لا يمكن بيع ({LineName(line)}) بأقل من {line.MinSellPrice:N2}");
                    return;
                }

                // بعد الموافقة يُستعمل السعر الذي أدخله الموظف قبل طلب الاعتماد
                bool approved = await ApprovePriceEditAsync(line, newPrice.Value);
                if (!approved) return;
                // The bill may have been replaced or the line removed while approval was pending.
                if (Bill == null || !Bill.SellBillDetailDtos.Contains(line)) return;

                // Clears the offer flag and sets both the text and numeric price so they agree
                // before the totals are recalculated.
                line.Hasoffer = false;
                line.UnitPriceStr = Num(newPrice.Value);
                line.ItemDisplayPrice = newPrice.Value;
                // Recalculates the bill with the new price.
                FixBill(doit: true);
            }
            finally { _isEditingPrice = false; }
        }
    }
}
