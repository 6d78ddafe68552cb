/*
 * Code-behind for an outbound-orders control built around a tab control. The constructor registers
 * message handlers, disables the search tab item and applies settings. Tab changes from the named
 * tab control are routed to LoadUserControl, and the buttons open modal windows that have only a
 * title set. It also holds helpers that print a PDF through the shell, convert an object or a
 * sequence into a DataTable, and format dates in the ar-SA culture.
 */
using System.Windows;
using System.Windows.Controls;
using SyteLix.Wpf.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.IO;
using System.Data;

using System.Reflection;
using System;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

namespace SyteLix.Wpf.Views.SalesModules;

public partial class UC_OrdersOut : UserControl
{
    /// <summary>
    /// Culture whose DateTimeFormat calendar ReturnHjriDate uses for both range checking and
    /// formatting.
    /// </summary>
    readonly CultureInfo arSA = CultureInfo.CreateSpecificCulture("ar-SA");
    public UC_OrdersOut()
    {
        InitializeComponent();
        // String messages sent with the "ShowMsg" and "ShowMsgWarning" tokens are routed to these
        // handlers.
        Messenger.Default.Register<string>(this, "ShowMsg", ShowMessage);
        Messenger.Default.Register<string>(this, "ShowMsgWarning", ShowMessageWarning);
        var tp = Convert.ToInt32(Application.Current.Properties["SystemType"])==1;
        // The search tab item starts disabled whenever the control is created.
        ti_Search.IsEnabled = false; 
        SetPermession_Settings();
    }

    public void SetPermession_Settings()
    {

    }

    void ShowMessage(string msg)
    {

    }
    void ShowMessageWarning(string msg)
    {
    }


    private void SendToPrinter()
    {

        // The "print" verb asks the shell to print Rpt/newwwfg.pdf, resolved next to the executing
        // assembly, with that file type's registered application.
        ProcessStartInfo info = new ProcessStartInfo();
        info.Verb = "print";
        info.FileName = Directory.GetParent(Assembly.GetExecutingAssembly().Location)?.ToString() + @"/Rpt/newwwfg.pdf";
        info.CreateNoWindow = true;
        info.WindowStyle = ProcessWindowStyle.Hidden;

        Process p = new Process();
        p.StartInfo = info;
        p.Start();

        // Waits until the application is idle, then 3 seconds more for the job to be handed off.
        // If CloseMainWindow returns false, the process is killed.
        p.WaitForInputIdle();
        System.Threading.Thread.Sleep(3000);
        if (false == p.CloseMainWindow())
            p.Kill();
    }

    /// <summary>
    /// Builds a one-row table with one column per public property holding its value. Any property
    /// that throws while being read or added as a column is left out.
    /// </summary>
    public static System.Data.DataTable ObjectToData(object o)
    {
        DataTable dt = new DataTable("OutputData");
        DataRow dr = dt.NewRow();
        dt.Rows.Add(dr);
        o.GetType().GetProperties().ToList().ForEach(f =>
        {
            try
            {
                // This read comes before Columns.Add, so a property whose getter throws adds no
                // empty column.
                f.GetValue(o, null);
                dt.Columns.Add(f.Name, f.PropertyType);
                dt.Rows[0][f.Name] = f.GetValue(o, null);
            }
            catch { }
        }
        );
        return dt;
    }

    /// <summary>
    /// Columns come from the runtime type of the first element. A null or empty sequence returns a
    /// table with no columns.
    /// </summary>
    public System.Data.DataTable LINQResultToDataTable<T>(IEnumerable<T> Linqlist)
    {
        DataTable dt = new DataTable();

        PropertyInfo[] columns = null;

        if (Linqlist == null) return dt;

        foreach (T Record in Linqlist)
        {

            if (columns == null)
            {
                columns = Record.GetType().GetProperties();
                foreach (PropertyInfo GetProperty in columns)
                {
                    Type colType = GetProperty.PropertyType;

                    // Nullable<T> is unwrapped to T because DataColumn does not take nullable
                    // types. Null values are stored as DBNull, so an int? property becomes an int
                    // column.
                    if ((colType.IsGenericType) && (colType.GetGenericTypeDefinition()
                    == typeof(Nullable<>)))
                    {
                        colType = colType.GetGenericArguments()[0];
                    }

                    dt.Columns.Add(new DataColumn(GetProperty.Name, colType));
                }
            }

            DataRow dr = dt.NewRow();

            // Every record is read through the first record's property list, so all elements are
            // expected to share its properties.
            foreach (PropertyInfo pinfo in columns)
            {
                dr[pinfo.Name] = pinfo.GetValue(Record, null) == null ? DBNull.Value : pinfo.GetValue
                (Record, null);
            }

            dt.Rows.Add(dr);
        }
        return dt;
    }
    string ReturnHjriDate(DateTime? nullable)
    {
        // A null argument converts to DateTime.MinValue. Dates outside this culture's calendar
        // range print in the Gregorian calendar, so a missing date prints as 0001/01/01.
        var date = Convert.ToDateTime(nullable);
        var cal = arSA.DateTimeFormat.Calendar;
        if (date < cal.MinSupportedDateTime || date > cal.MaxSupportedDateTime)
            return date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        return date.ToString("yyyy/MM/dd", arSA);
    }
    public void LoadUserControl(SelectionChangedEventArgs e)
    {
        var tp = Convert.ToInt32(Application.Current.Properties["SystemType"]);
        // Acts only on events raised by a TabControl, and only after the control has loaded.
        if (e.Source is TabControl && IsLoaded)
        {
            switch ((tb_Control_OrderOut.SelectedItem as TabItem).Name)
            {
                case "ti_Sales":
                    break;
            }
        }
    }
    private void tb_Control_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors, so only the "tb_Control_OrderOut" tab
        // control is passed on.
        if (e.Source is TabControl && (e.Source as TabControl).Name == "tb_Control_OrderOut")
            LoadUserControl(e);
    }
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Settings are applied again on every Loaded, in addition to the constructor call.
        SetPermession_Settings();
    }

    private void Operations_Click(object sender, RoutedEventArgs e)
    {
        Window win = new Window() {Title = "أوامر البيع" };
        // ShowDialog blocks until the window is closed.
        win.ShowDialog();
    }

    private void ShiftsRpt_Click(object sender, RoutedEventArgs e)
    {
        Window win = new Window() {Title = "تقرير الورديات"};

        win.ShowDialog();
    }

    private void ti_Search_Click(object sender, RoutedEventArgs e)
    {
        Window win = new Window() { Title = "تقرير المبيعات" };
        // Sets a minimum size of 600 wide and 1000 high for the sales report window.
        win.MinWidth = 600;
        win.MinHeight = 1000;

        win.ShowDialog();
    }
}
