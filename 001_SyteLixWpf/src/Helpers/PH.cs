/*
 * Holds shared application helpers: lenient number parsing, process-wide session and permission
 * values, writing the currency text into UI elements, and showing Wndo_Message windows. The
 * Properties values are static and mutable, so whatever sets them last is what every reader sees.
 * MyCurrency.SetCurrency reads Properties._Currency when it is called, so labels filled before the
 * currency is set show the old value or nothing. Each message method builds a Wndo_Message, plays
 * the system Hand sound, and returns Yes only when a Question window is closed with a true dialog
 * result. Enumerations is imported statically so MessageType can be used unqualified.
 */
using Microsoft.EntityFrameworkCore;
using SyteLix.Data.Entities;
using SyteLix.Wpf.MessageWindow;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using static SyteLix.Wpf.Helpers.PH.Enumerations;

namespace SyteLix.Wpf.Helpers;

public static class PH
{
    /// <summary>
    /// Returns 0 for anything TryParse rejects, such as null, "" or "abc", and otherwise returns
    /// the parsed value. A failed parse therefore looks the same as the text "0". Both calls use
    /// the current culture, so whether "1,5" means one and a half depends on that culture.
    /// </summary>
    public static double GetDoubleFromString(string Text)
    {
        if (!double.TryParse(Text, out _))
            return 0;
        return Convert.ToDouble(Text);
    }


    /// <summary>
    /// Every member is a static auto-property with no initial value, so until it is assigned,
    /// strings are null, ints are 0 and bools are false. No locking is done.
    /// </summary>
    public static class Properties
    {
        public static bool _LogedIn { get; set; }
        public static int _RoleID { get; set; }
        public static int _StoreID { get; set; }
        public static int _MyLoginID { get; set; }
        public static bool _CanEditStocks { get; set; }
        public static bool _CanRemoveOrderOut { get; set; }
        public static bool _CanEditRemoveBills { get; set; }
        public static bool _ShowSafeReport { get; set; }
        public static bool _ShowAllReport { get; set; }
        public static string _UserName { get; set; }
        public static int _EmpID { get; set; }
        public static string _SystemName { get; set; }
        public static int _SystemDuration { get; set; }
        public static bool _IsActivated { get; set; }
        public static string _Currency { get; set; }

        public static bool CanEditPrice { get; set; }

        /// <summary>
        /// The values are explicit, not contiguous, and not in numeric order (Stores = 15 sits
        /// between Coding = 6 and Clients = 8). Only the numbers matter when converting to or from
        /// int.
        /// </summary>
        public enum Modules
        {
            Sales = 1,
            Purchases = 2,
            OrdersIn = 3,
            Coding = 6,
            Stores = 15,
            Clients = 8,
            Suppliers = 9,
            Reports = 11,
            Admin = 12,
            About = 14,
            Edit_Stocks = 17,
            Finger_Prints = 18,
            Remove_OrderOut = 19,
            Bills = 20,
            EditRemoveBills = 21,
            SafeReport = 22,
            RetuenOrderOut = 24,
            Discount = 23,
            EditPrice = 28,
            OrderOutReport = 29,
            OrderInReport = 30,
            ItemsReport = 32,
            StockReport = 33,
            VatReport = 34,
            Gard = 35,
            EmpsReport = 36,
            SaleServices = 37,
            EditBillDate = 39,
            EditBillEmp = 40,
            OrderOutEdit = 41,
            VatAfterDisc = 44,
            VatBeforDisc = 45,
            DiscountUp = 46,
            IsBillDisc = 47,
            IsItemDisc = 48,
        }
    }



    public static class MyCurrency
    {
        /// <summary>
        /// Elements are handled through dynamic. A Label gets the currency as Content, a TextBlock
        /// gets it as Text, and any other element or null entry is skipped. A null _Currency
        /// empties the text.
        /// </summary>
        public static void SetCurrency(List<FrameworkElement> Labels)
        {
            foreach (dynamic label in Labels)
            {
                if (label is Label)
                    label.Content = PH.Properties._Currency;
                else if (label is TextBlock textBlock)
                    textBlock.Text = Properties._Currency;
            }
        }
    }

    

    public static class Messages_Methods
    {
        /// <summary>
        /// Only a Question window is modal: ShowDialog blocks until it closes, and only a true
        /// DialogResult gives Yes. Every other type is shown modelessly and No is returned at once,
        /// so callers cannot read an answer for it.
        /// </summary>
        public static MessageBoxResult ShowMessage(string Msg, MessageType MType)
        {
            Wndo_Message wndo_Message = new Wndo_Message(Msg, MType);
            // The sound plays after the window is built but before it is displayed.
            System.Media.SystemSounds.Hand.Play();
            if (wndo_Message._Type == MessageType.Question)
            {
                if (wndo_Message.ShowDialog() == true)
                    return MessageBoxResult.Yes;
                return MessageBoxResult.No;

            }
            else
            {
                wndo_Message.Show();
                return MessageBoxResult.No;
            }
        }
        /// <summary>
        /// Shows the window in the same way as ShowMessage but ignores the dialog result, so it
        /// returns No even when a Question is answered.
        /// </summary>
        public static MessageBoxResult ShowMessageAlert(string Msg, MessageType MType)
        {
            Wndo_Message wndo_Message = new Wndo_Message(Msg, MType);
            System.Media.SystemSounds.Hand.Play();
            if (wndo_Message._Type == MessageType.Question)
            {
                wndo_Message.ShowDialog();
                return MessageBoxResult.No;

            }
            else
            {
                wndo_Message.Show();
                return MessageBoxResult.No;
            }
        }
        /// <summary>
        /// No type is passed here, so the branch depends on the _Type the window holds after
        /// construction.
        /// </summary>
        public static MessageBoxResult ShowMessage(Action _Action)
        {
            Wndo_Message wndo_Message = new Wndo_Message(_Action);
            System.Media.SystemSounds.Hand.Play();
            if (wndo_Message._Type == MessageType.Question)
            {
                if (wndo_Message.ShowDialog() == true)
                    return MessageBoxResult.Yes;
                return MessageBoxResult.No;

            }
            else
            {
                wndo_Message.Show();
                return MessageBoxResult.No;
            }
        }
        /// <summary>
        /// Same flow as the Action overload, with the loading text passed to the window as well.
        /// </summary>
        public static MessageBoxResult ShowMessage(Action _Action, string LoadingMessage)
        {
            Wndo_Message wndo_Message = new Wndo_Message(_Action, LoadingMessage);
            System.Media.SystemSounds.Hand.Play();
            if (wndo_Message._Type == MessageType.Question)
            {
                if (wndo_Message.ShowDialog() == true)
                    return MessageBoxResult.Yes;
                return MessageBoxResult.No;

            }
            else
            {
                wndo_Message.Show();
                return MessageBoxResult.No;
            }
        }
        /// <summary>
        /// Same flow again, with a list of actions handed to the window.
        /// </summary>
        public static MessageBoxResult ShowMessage(List<Action> _Actions)
        {
            Wndo_Message wndo_Message = new Wndo_Message(_Actions);
            System.Media.SystemSounds.Hand.Play();
            if (wndo_Message._Type == MessageType.Question)
            {
                if (wndo_Message.ShowDialog() == true)
                    return MessageBoxResult.Yes;
                return MessageBoxResult.No;

            }
            else
            {
                wndo_Message.Show();
                return MessageBoxResult.No;
            }
        }

    }

    public static class Enumerations
    {
        public enum MessageType
        {
            Error,
            Information,
            Question,
            Warning,
            Loading
        }
        public enum ShowWindowType
        {
            Show,
            ShowDialog
        }

        public enum openORshutdown
        {
            Open, Shutdown
        }
        /// <summary>
        /// The values start at 1, so a default(ItemTypes) of 0 matches none of the named members.
        /// </summary>
        public enum ItemTypes
        {
            Product = 1,
            Service = 2,
            Product_Combined = 3

        }
        public enum CommissionTypes
        {
            OnTotalPrice = 1,
            OnTotalProfit = 2,
        }
        public enum DailyOrderOutReportType
        {
            Product = 1,
            Services = 2,
        }
        public enum SystemDurationEnum
        {
            Trial = 1,
            Full = 2,
        }
    }
}
