/*
 * Lets a Grid switch between one row and two stacked rows. In one row, the first child sits in a
 * star column and the second in an auto column. The grid stacks when its width is smaller than
 * both children's natural widths plus Gap. Setting Enabled hooks Loaded and SizeChanged: Loaded
 * adds the row and column definitions and applies the layout, and each width change applies it
 * again. Private attached properties keep the stacked state on the grid and the second child's
 * original alignment and margin, so the single-row look can be restored exactly. Only the first
 * two children are moved.
 */
using System.Windows;
using System.Windows.Controls;

namespace SyteLix.Wpf.Helpers;

/// <summary>
/// عائم لصف يحوي زوجين (مثل البائع/العنوان والتاريخ): يجاور الزوجان بعضهما حين
/// يتسع المكان، وينخفض كل زوج إلى سطر كامل دون ظهور فراغ، فكل بيان مقروء بوضوح.
/// العرض الطبيعي (الشاشة العريضة) يبقى كما هو.
/// </summary>
public static class ResponsiveRow
{
    /// <summary>
    /// Defaults to false. On anything that is not a Grid, changing it has no effect.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(ResponsiveRow),
        new PropertyMetadata(false, OnEnabledChanged));

    private static readonly DependencyProperty IsStackedProperty = DependencyProperty.RegisterAttached(
        "IsStacked", typeof(bool), typeof(ResponsiveRow), new PropertyMetadata(false));

    /// <summary>
    /// Nullable so that null means "not captured yet"; the value is captured once and then reused.
    /// </summary>
    private static readonly DependencyProperty OriginalAlignmentProperty = DependencyProperty.RegisterAttached(
        "OriginalAlignment", typeof(HorizontalAlignment?), typeof(ResponsiveRow), new PropertyMetadata(null));

    private static readonly DependencyProperty OriginalMarginProperty = DependencyProperty.RegisterAttached(
        "OriginalMargin", typeof(Thickness?), typeof(ResponsiveRow), new PropertyMetadata(null));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

    /// <summary>
    /// Both handlers are removed first, so setting true twice does not subscribe twice, and setting
    /// false just detaches them. EnsureDefinitions runs only from Loaded.
    /// </summary>
    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Grid grid) return;
        grid.SizeChanged -= Grid_SizeChanged;
        grid.Loaded -= Grid_Loaded;
        if ((bool)e.NewValue)
        {
            grid.SizeChanged += Grid_SizeChanged;
            grid.Loaded += Grid_Loaded;
        }
    }

    private static void Grid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Grid grid)
        {
            EnsureDefinitions(grid);
            Apply(grid, grid.ActualWidth);
        }
    }

    private static void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged && sender is Grid grid) Apply(grid, e.NewSize.Width);
    }

    /// <summary>
    /// Definitions are replaced only when there are fewer than two. A grid with one column loses it
    /// and gets star plus auto; grids that already have two or more keep theirs untouched.
    /// </summary>
    private static void EnsureDefinitions(Grid grid)
    {
        if (grid.ColumnDefinitions.Count < 2)
        {
            grid.ColumnDefinitions.Clear();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        if (grid.RowDefinitions.Count < 2)
        {
            grid.RowDefinitions.Clear();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
    }

    private const double Gap = 16;
    /// <summary>
    /// This is the extra width required before a stacked row goes back to one line, so it does not
    /// flip back and forth at the boundary.
    /// </summary>
    private const double Hysteresis = 24;

    /// <summary>
    /// Example: the left child needs 200 and the right needs 150, so need = 200 + 150 + 16 = 366. A
    /// single row stacks below 366. A stacked row unstacks only at 390 or more. At a width of 380,
    /// the grid keeps whichever state it already had.
    /// </summary>
    private static void Apply(Grid grid, double width)
    {
        // A width of 0 before layout, fewer than two children, or a child that is not a
        // FrameworkElement leaves the layout untouched.
        if (width <= 0 || grid.Children.Count < 2) return;
        if (grid.Children[0] is not FrameworkElement left || grid.Children[1] is not FrameworkElement right) return;

        // حفظ محاذاة/هامش اليمين الأصليين مرة واحدة (تبقى في العرض العريض)
        if (right.GetValue(OriginalAlignmentProperty) == null) right.SetValue(OriginalAlignmentProperty, right.HorizontalAlignment);
        if (right.GetValue(OriginalMarginProperty) == null) right.SetValue(OriginalMarginProperty, right.Margin);

        double need = NaturalWidth(left) + NaturalWidth(right) + Gap;
        bool wasStacked = (bool)grid.GetValue(IsStackedProperty);
        // هستيريسس كي لا يهتز لصف واحد عند حافة العرض
        bool stacked = wasStacked ? width < need + Hysteresis : width < need;

        // لا تعيد الترتيب إن لم تتغير الحالة
        if (stacked == wasStacked && grid.IsLoaded && wasStacked == IsCurrentlyStacked(right)) return;

        // The flag is stored before the children move, so the next call compares against this
        // decision.
        grid.SetValue(IsStackedProperty, stacked);

        if (stacked)
        {
            // سطران: كل زوج سطر كامل، القيمة محاذية لبداية السطر بدل المحاذاة اليمينية
            Grid.SetRow(left, 0); Grid.SetColumn(left, 0); Grid.SetColumnSpan(left, 2);
            Grid.SetRow(right, 1); Grid.SetColumn(right, 0); Grid.SetColumnSpan(right, 2);
            right.HorizontalAlignment = HorizontalAlignment.Left;
            var m = (Thickness)right.GetValue(OriginalMarginProperty)!;
            // The left and right margins are zeroed and the top is at least 10. For example, an
            // original margin of (8,4,8,2) becomes (0,10,0,2).
            right.Margin = new Thickness(0, Math.Max(m.Top, 10), 0, m.Bottom);
        }
        else
        {
            // صف واحد كالعرض الطبيعي 
            Grid.SetRow(left, 0); Grid.SetColumn(left, 0); Grid.SetColumnSpan(left, 1);
            Grid.SetRow(right, 0); Grid.SetColumn(right, 1); Grid.SetColumnSpan(right, 1);
            // Restores the alignment and margin captured on the first Apply.
            right.HorizontalAlignment = (HorizontalAlignment)right.GetValue(OriginalAlignmentProperty)!;
            right.Margin = (Thickness)right.GetValue(OriginalMarginProperty)!;
        }
    }

    /// <summary>
    /// Reads the actual placement, so a row changed by something else still triggers a re-layout.
    /// </summary>
    private static bool IsCurrentlyStacked(FrameworkElement right) => Grid.GetRow(right) == 1;

    /// <summary>
    /// Measuring with infinite space gives the unconstrained desired width. A Collapsed element
    /// counts as 0, while a Hidden one is still measured. InvalidateMeasure makes the next layout
    /// pass measure the element again under its real constraints.
    /// </summary>
    private static double NaturalWidth(FrameworkElement element)
    {
        if (element.Visibility == Visibility.Collapsed) return 0;
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var w = element.DesiredSize.Width;
        element.InvalidateMeasure();
        return w;
    }
}
