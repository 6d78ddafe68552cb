/*
 * Saves the bill being edited on the sales screen, alongside small types for shift ranges, payment
 * breakdown rows and shift lookups. SaveBill first rejects re-entry and bills without items. It
 * then decides how to treat a bill that was already saved, and checks payment, customer, delivery
 * and bill rules. It fills in customer and shift details, stores the bill through the bill
 * repository, optionally prints it, and finally resets the screen to a new bill. Busy state and
 * IsValidBill are set around this work and restored in a finally block.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using Ninject;
using SyteLix.Data.Dto;
using SyteLix.Data.Entities;
using SyteLix.Data.Enums;
using SyteLix.Wpf.Helpers;
using SyteLix.Wpf.Reports;
using SyteLix.Wpf.Services;
using SyteLix.Wpf.Views;
using SyteLix.Wpf.Views.Common;
using System;
using System.Linq;
using System.Media;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SyteLix.Wpf.ViewModel
{
    /// <summary>
    /// Pairs an hour count with its display label.
    /// </summary>
    public class ShiftRangeOption
    {
        public ShiftRangeOption(int hours, string label)
        {
            Hours = hours;
            Label = label;
        }

        public int Hours { get; }
        public string Label { get; }
    }

    /// <summary>
    /// One payment method's sales and returns totals.
    /// </summary>
    public class PaymentBreakdownRow
    {
        public string PayMethod { get; set; } = "";
        public double Sales { get; set; }
        public double Returns { get; set; }
        /// <summary>
        /// Derived on each read, e.g. Sales 500 and Returns 120 give 380.
        /// </summary>
        public double Net => Sales - Returns;
    }

    /// <summary>
    /// Lookup entry holding a shift id and the text shown for it.
    /// </summary>
    public class ShiftLookupItem
    {
        public ShiftLookupItem(long id, string label)
        {
            Id = id;
            Label = label;
        }

        public long Id { get; }
        public string Label { get; }

        /// <summary>
        /// Returns the label so any control that converts the item to a string shows it.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }

    public partial class NewSalesModuleVM : ViewModelBase
    {
        private enum DiscountMode
        {
            None = 0,
            Percent = 1,
            Value = 2
        }

        private enum SavedBillAction
        {
            Cancel = 0,
            ReprintOnly = 1,
            EditAndSave = 2
        }

        private enum SuspendedPeriod
        {
            All = 0,
            Today = 1,
            Week = 2
        }

        /// <summary>
        /// Validates, stores and optionally prints the current bill; IsSusbend saves it as
        /// suspended, and type is passed through to printing.
        /// </summary>
        public async Task SaveBill(bool print, bool IsSusbend = false, string type = "")
        {
            if (_isSavingBillCore)
                return;

            // Only detail rows with a positive ItemId count, so a bill holding just empty rows is
            // ignored.
            if (Bill == null || !Bill.SellBillDetailDtos.Any(d => d.ItemId > 0))
                return;

            // A bill that already has an id and number and is not suspended is being saved again,
            // so the user chooses what to do; saving as suspended skips this prompt.
            if (!IsSusbend && Bill.Id > 0 && Bill.BillNumber > 0 && !Bill.IsSusbend)
            {
                var savedBillAction = AskSavedBillAction(print);
                if (savedBillAction == SavedBillAction.Cancel)
                    return;

                if (savedBillAction == SavedBillAction.ReprintOnly)
                {
                    SetBillBusy(true);
                    try
                    {
                        // Reprinting uses the stored id and does not store the bill again.
                        await SendBillToPrinterOnceAsync(Bill.Id, type);
                        await ResetToNewBillAsync();
                    }
                    finally
                    {
                        SetBillBusy(false);
                        // Here IsValidBill is re-enabled even though a print was sent.
                        IsValidBill = true;
                    }

                    return;
                }

                // Editing a saved bill needs approval, showing its number, customer and total.
                var approved = await ApproveSalesActionAsync(
                    "تعديل فاتورة محفوظة",
                    new[]
                    {
                        Row("رقم الفاتورة", Bill.BillNumber.ToString()),
                        Row("العميل", Bill.CustomerName)
                    },
                    "إجمالي الفاتورة",
                    Bill.Total);
                if (!approved)
                    return;
            }

            // Suspended bills may be stored without a chosen payment.
            if (!IsSusbend && !EnsurePaymentSelected())
                return;

            SetBillBusy(true);
            IsValidBill = false;

            // Stays 0 unless the repository returns an id; the finally block relies on this.
            var savedBillId = 0L;
            try
            {
                // تأكد من الدفع
                if (Bill.PayMethod == null && Bill.PaymentTypeID > 0)
                {
                    // When only the numeric payment type is set, its PayMethods display name fills
                    // PayMethod.
                    var paymentType = (PayMethods)Bill.PaymentTypeID;
                    Bill.PayMethod = paymentType.GetDisplayName();
                }

                // إذا بيع أجل يجب تحديد العميل
                if (Bill.PaymentTypeID == 2 && Bill.CustomerId == 0)
                {
                    SystemSounds.Hand.Play();
                    ShowMessageWarning("يجب إختيار العميل في الفاتورة الاجله");
                    MessengerInstance.Send<bool>(true, "BillDetailsEdit");
                    return;
                }

                // Every failed check sends BillDetailsEdit and returns without saving; the finally
                // block still clears the busy state.
                if (!ValidateDeliveryInfo())
                {
                    MessengerInstance.Send<bool>(true, "BillDetailsEdit");
                    return;
                }

                var billRuleError = ValidateBillRules();
                if (billRuleError != null)
                {
                    SystemSounds.Hand.Play();
                    ShowMessageWarning(billRuleError);
                    MessengerInstance.Send<bool>(true, "BillDetailsEdit");
                    return;
                }

                Bill.LastBillNumber = branches.LastMaxBillNumber;

                Bill.IsSusbend = IsSusbend;

                // A bill with no customer takes the first entry of Clients, or 0 when that list is
                // null or empty.
                Bill.CustomerId = Bill.CustomerId != 0
                    ? Bill.CustomerId
                    : Clients?.FirstOrDefault()?.Id ?? 0;
                Bill.TotalBeforTax = Bill.totalBeforeDiscount;

                MessengerInstance.Send<bool>(true, "BillDetailsCnclEdit");

                // Customer details are reloaded for a new bill, a changed customer or a missing
                // name. Clients is searched first and the repository second.
                if (Bill.Id <= 0 || Bill.CustomerId != _loadedBillCustomerId || string.IsNullOrWhiteSpace(Bill.CustomerName))
                {
                    if (Bill.CustomerId > 0)
                    {
                        var customer = Clients?.FirstOrDefault(c => c.Id == Bill.CustomerId)
                            ?? await _customerRepository.GetById(Bill.CustomerId);
                        if (customer != null)
                        {
                            Bill.CustomerName = customer.CustomerName;
                            Bill.CustomerPhone = customer.Phone;
                            Bill.CustomerVatNo = customer.TaxNumber;
                        }
                    }
                    else
                    {
                        var normalizedName = Bill.CustomerName?.Trim();
                        // A blank name or the no-client placeholder is cleared so it is not stored
                        // as a customer name.
                        if (string.IsNullOrEmpty(normalizedName) || normalizedName == NoClientLabel)
                        {
                            Bill.CustomerName = string.Empty;
                            Bill.CustomerPhone = string.Empty;
                        }

                        Bill.CustomerVatNo = string.Empty;
                    }
                }

                // Without a logged-in user no shift is looked up and ShiftSessionId stays null.
                var currentEmployeeId = SessionService.CurrentUser?.Id ?? 0;
                var activeShift = currentEmployeeId > 0
                    ? await _shiftSessionRepository.GetActiveShiftForEmployeeAsync(currentEmployeeId)
                    : null;
                Bill.ShiftSessionId = activeShift?.Id;

                var billId = await _sellBillRepository.SaveNewBillAsync(Bill);

                // The returned id is written back even when it is not positive.
                Bill.Id = billId;
                savedBillId = billId;

                if (billId > 0)
                {
                    if (print)
                    {
                        // A suspended bill is never printed; a warning replaces the print.
                        if (IsSusbend)
                        {
                            ShowMessageWarning("لا يمكن طباعة الفاتورة المعلقه");
                        }
                        else
                            await SendBillToPrinterOnceAsync(savedBillId, type);
                    }

                    // Bill numbers are refreshed before the screen moves to a new bill, and the
                    // package search results are cleared.
                    await RefreshBillNumbersAsync();
                    await ResetToNewBillAsync();
                    ItemPackagesSearchResult = null;

                }
            }
            catch (Exception ex)
            {
                // Any failure is shown with its message, and the bill is not reset, so the user
                // can try again.
                SystemSounds.Hand.Play();
                ShowMessageWarning($"تعذر حفظ الفاتورة: {ex.Message}");
            }
            finally
            {
                SetBillBusy(false);
                // After a saved bill is printed, IsValidBill is left false here, so the new bill
                // stays disabled until something else sets it again. A save without printing, or
                // one that did not store the bill, re-enables it at once.
                if (!print || savedBillId <= 0)
                    IsValidBill = true;
            }
        }
    }
}
