using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SyteLix.Wpf.Helpers;

/// <summary>
/// شبكة استجابية على مستوى التطبيق كله: الـ UniformGrid (قائمة الأصناف، مربعات الخصائص،
/// صفوف الأزرار...) تزيد/تقلل الأعمدة تلقائياً حسب عرض الشاشة بدل عدد ثابت.
/// الاستخدام: &lt;UniformGrid helpers:AdaptiveColumns.MinItemWidth="200" Columns="4">
/// MinItemWidth = أقل عرض مقبول لمربع واحد (بالبكسل). الأعمدة الافتراضية عند عدم ضبطه.
/// </summary>
public static class AdaptiveColumns
{
    public static readonly DependencyProperty MinItemWidthProperty =
        DependencyProperty.RegisterAttached("MinItemWidth", typeof(double), typeof(AdaptiveColumns),
            new PropertyMetadata(0d, OnSettingsChanged));

    /// <summary>الحد الأعلى للأعمدة (0 = بلا حد) — مثال: Columns="4" + MaxColumns="4" لمربعات الخصائص حتى لا تنكمش</summary>
    public static readonly DependencyProperty MaxColumnsProperty =
        DependencyProperty.RegisterAttached("MaxColumns", typeof(int), typeof(AdaptiveColumns),
            new PropertyMetadata(0, OnSettingsChanged));

    public static double GetMinItemWidth(DependencyObject d) => (double)d.GetValue(MinItemWidthProperty);
    public static void SetMinItemWidth(DependencyObject d, double value) => d.SetValue(MinItemWidthProperty, value);
    public static int GetMaxColumns(DependencyObject d) => (int)d.GetValue(MaxColumnsProperty);
    public static void SetMaxColumns(DependencyObject d, int value) => d.SetValue(MaxColumnsProperty, value);

    private static void OnSettingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UniformGrid g) return;
        // Handlers are detached first so a change to either setting never adds a second
        // subscription. If MinItemWidth is 0 or less, the grid stays detached and its Columns is
        // left alone.
        g.SizeChanged -= Grid_SizeChanged; // تجنب الاشتراك المزدوج عند تغيير القيمة
        g.Loaded -= Grid_Loaded;
        if (GetMinItemWidth(g) > 0)
        {
            g.SizeChanged += Grid_SizeChanged;
            g.Loaded += Grid_Loaded;
            // Runs now as well, because Loaded or SizeChanged may already have happened.
            Update(g);
        }
    }

    private static void Grid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not UniformGrid g) return;
        // نراقب ظهور/إخفاء العناصر حتى نعيد الحساب بعددها الفعلي
        foreach (var child in g.Children.OfType<UIElement>())
        {
            child.IsVisibleChanged -= Child_IsVisibleChanged;
            // Removing before adding stops repeated Loaded events from subscribing twice. Children
            // added after Loaded are not watched.
            child.IsVisibleChanged += Child_IsVisibleChanged;
        }
        Update(g);
    }

    private static void Child_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only direct children of the grid trigger a recompute.
        if (sender is FrameworkElement fe && fe.Parent is UniformGrid g)
            Update(g);
    }

    private static void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged && sender is UniformGrid g) Update(g);
    }

    private static void Update(UniformGrid grid)
    {
        var minWidth = GetMinItemWidth(grid);
        if (minWidth <= 0) return;

        // عدد العناصر الظاهرة فقط (لا نزيد الأعمدة لأجل عناصر مخفية)
        int count = grid.Children.OfType<UIElement>().Count(c => c.Visibility != Visibility.Collapsed);
        // With no visible items or zero width, Columns is kept as it is.
        if (count == 0) return;

        var width = grid.ActualWidth;
        if (width <= 0) return;

        // Columns are the width divided by the minimum item width, rounded down, with at least 1.
        // For example, 850 px / 200 gives 4, capped by the visible count and MaxColumns.
        int cols = Math.Max(1, (int)Math.Floor(width / minWidth));
        // لا تزيد عن عدد العناصر الظاهرة (حتى لا تترك خلايا فارغة كثيرة)
        cols = Math.Min(cols, count);
        // الحد الأعلى (مثلاً مربعات الخصائص = 4 دائماً حتى على الشاشات الكبيرة)
        int max = GetMaxColumns(grid);
        // A MaxColumns of 0 or less means no cap.
        if (max > 0) cols = Math.Min(cols, max);

        // Rows=0 = عدد الصفوف تلقائي (يتوسع مع المحتوى بدل التقليص القسري)
        if (grid.Rows != 0) grid.Rows = 0;
        // نحدّث فقط عند الحاجة (تجنب إعادة حساب لا نهائية الأحداث)
        if (grid.Columns != cols) grid.Columns = cols;
    }
}
