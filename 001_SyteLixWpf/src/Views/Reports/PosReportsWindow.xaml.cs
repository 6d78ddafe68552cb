using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyteLix.Data.Dto;
using SyteLix.Wpf.Base;
using SyteLix.Wpf.Helpers;
using SyteLix.Wpf.ViewModel;

namespace SyteLix.Wpf.Views.Reports;

public partial class PosReportsWindow : ModuleViewBase
{
    private PosReportsVM? _vm;
    private const double ChipStep = 284;

    public PosReportsWindow()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again after the view is re-shown, so the handler is moved only when the
        // data context holds a different view model; this keeps one subscription per view model.
        if (RootGrid.DataContext is not PosReportsVM vm || vm == _vm) return;
        if (_vm != null) _vm.ShiftDetailsRequested -= OnShiftDetailsRequested;
        _vm = vm;
        _vm.ShiftDetailsRequested += OnShiftDetailsRequested;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing on unload keeps the view model from holding this view alive and from
        // opening popups for a view that is gone.
        if (_vm != null) _vm.ShiftDetailsRequested -= OnShiftDetailsRequested;
        _vm = null;
    }

    private void OnShiftDetailsRequested(ShiftSessionDto shift)
    {
        // The popup shares this view's view model, so it shows whatever shift the view model
        // currently has selected; ShowDialog blocks until it closes.
        var win = new ShiftDetailsWindow { DataContext = _vm, Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    /// <summary>
    /// Reflows the report as the view width changes: the KPI grids get six, three
    /// or two columns, the card rows three, two or one, and the table cards sit
    /// side by side on wide screens or stack when narrower.
    /// </summary>
    private void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // SizeChanged can arrive before the named elements exist, so the reflow waits until the
        // grids are created.
        if (ShiftKpiGrid == null) return;

        var w = e.NewSize.Width;
        // Example: at width 1000 the KPI grids get 3 columns and the card rows 2, and the table
        // cards stack because 1000 is below 1180.
        var kpiCols = w >= 1450 ? 6 : (w >= 860 ? 3 : 2);
        ShiftKpiGrid.Columns = kpiCols;
        PeriodKpiGrid.Columns = kpiCols;

        var cardsCols = w >= 1300 ? 3 : (w >= 860 ? 2 : 1);
        ShiftCardsRow.Columns = cardsCols;
        PeriodCardsRow.Columns = cardsCols;

        var sideBySide = w >= 1180;
        SetSideBySide(sideBySide, ShiftTblCol0, ShiftTblCol1, ShiftTblCol2, ShiftReturnsCard,
            new GridLength(1.6, GridUnitType.Star), new GridLength(1, GridUnitType.Star));
        SetSideBySide(sideBySide, PeriodCol0, PeriodCol1, PeriodCol2, PeriodPaymentsCard,
            new GridLength(1, GridUnitType.Star), new GridLength(400));
    }

    /// <summary>
    /// Moves <paramref name="secondCard"/> beside or below the invoices card and
    /// resizes the grid columns so the two cards split the row proportionally.
    /// </summary>
    private static void SetSideBySide(bool sideBySide,
        ColumnDefinition col0, ColumnDefinition col1, ColumnDefinition col2,
        FrameworkElement secondCard, GridLength firstWidth, GridLength secondWidth)
    {
        if (sideBySide)
        {
            col0.Width = firstWidth;
            // A fixed 16-pixel gutter column separates the two cards when they sit side by side.
            col1.Width = new GridLength(16);
            col2.Width = secondWidth;
            Grid.SetRow(secondCard, 0);
            Grid.SetColumn(secondCard, 2);
            secondCard.Margin = new Thickness(0);
        }
        else
        {
            col0.Width = new GridLength(1, GridUnitType.Star);
            // Collapsing the gutter and second column to zero lets the first card take the full
            // width while the second card moves to row 1.
            col1.Width = new GridLength(0);
            col2.Width = new GridLength(0);
            Grid.SetRow(secondCard, 1);
            Grid.SetColumn(secondCard, 0);
            // The top margin restores the 16-pixel gap that the gutter column gave in the
            // side-by-side layout.
            secondCard.Margin = new Thickness(0, 16, 0, 0);
        }
    }

    /// <summary>Scrolls the shifts timeline strip back.</summary>
    private void ScrollShiftsBack_Click(object sender, RoutedEventArgs e) => ScrollStrip(-ChipStep * 2);

    /// <summary>Scrolls the shifts timeline strip forward.</summary>
    private void ScrollShiftsForward_Click(object sender, RoutedEventArgs e) => ScrollStrip(ChipStep * 2);

    private void ScrollStrip(double delta)
    {
        // The strip's ScrollViewer sits inside its template, so it is found by walking the visual
        // tree; if none is found the click does nothing.
        var viewer = FindChild<ScrollViewer>(ShiftStrip);
        // Clamped at 0 so the offset never goes negative; ScrollViewer itself limits the far end.
        viewer?.ScrollToHorizontalOffset(Math.Max(0, viewer.HorizontalOffset + delta));
    }

    /// <summary>
    /// Mouse wheel: Shift → horizontal scroll of the strip; otherwise the page
    /// scrolls vertically. Always consumed so it never conflicts with the outer
    /// scroll.
    /// </summary>
    private void ShiftStrip_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Shift alone counts; Shift combined with another modifier falls through to vertical
        // page scrolling.
        if (Keyboard.Modifiers == ModifierKeys.Shift)
            ScrollStrip(-e.Delta);
        else
            PageScroll.ScrollToVerticalOffset(PageScroll.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Depth-first search that returns the first descendant of type T, or null when the parent is
    /// null or none exists.
    /// </summary>
    private static T? FindChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null) return null;
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            var nested = FindChild<T>(child);
            if (nested != null) return nested;
        }
        return null;
    }

    /// <summary>
    /// Prints the card section holding the clicked button, with a header carrying
    /// the section title and the report period.
    /// </summary>
    private void PrintSection_Click(object sender, RoutedEventArgs e)
    {
        var btn = (FrameworkElement)sender;
        var cardStyle = (Style)FindResource("CardStyle");
        // A section is the nearest ancestor Border whose style is the shared CardStyle instance,
        // compared by reference; with no such card nothing is printed.
        var card = ElementPrinter.FindAncestor<Border>(btn, b => ReferenceEquals(b.Style, cardStyle));
        if (card == null) return;

        var vm = btn.DataContext as PosReportsVM;
        // The shift tab uses its range title; other tabs prefix the report period, and an empty
        // period leaves the subtitle out.
        var period = vm == null ? null : vm.SelectedTabIndex == 0
            ? vm.ShiftsRangeTitle
            : (string.IsNullOrEmpty(vm.ReportPeriodText) ? null : $"الفترة: {vm.ReportPeriodText}");
        ElementPrinter.Print(card, new ElementPrintOptions
        {
            Title = btn.Tag as string ?? "تقرير",
            SubTitle = period,
            CompanyName = vm?.branches?.BranchName
        });
    }
}
