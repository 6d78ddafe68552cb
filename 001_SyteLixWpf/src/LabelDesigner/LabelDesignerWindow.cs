using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SyteLix.Wpf.LabelDesigner
{
    /// <summary>
    /// مصمم الملصقات: يفتح ملف .spl (أو ملصقًا جديدًا)، يضيف نصوصًا ثابتة وحقول بيانات وباركود،
    /// يحركها بالسحب أو بإدخال القيم، ويحفظ التصميم في مجلد Labels. تُبنى النافذة بالكود.
    /// </summary>
    public class LabelDesignerWindow : Window
    {
        /// <summary>
        /// Keys offered in the field box. The box is editable, so other keys can also be typed.
        /// </summary>
        private static readonly string[] FieldKeys =
        {
            "ItemName", "Barcode", "Price", "CustomerName", "Company", "Address", "BillNumber", "billdate",
            "Total", "Payed", "Remain", "CustomerPhone", "Accessory", "Damage"
        };
        /// <summary>
        /// 96 device-independent pixels per inch over 25.4 mm, about 3.78 px per mm. A 50 mm label
        /// is 189 px wide.
        /// </summary>
        private const double PxPerMm = 96 / 25.4;
        /// <summary>
        /// Display scale only, applied by a LayoutTransform. Element coordinates and sizes stay in
        /// unzoomed pixels.
        /// </summary>
        private const double Zoom = 3;

        private string _path;
        private readonly DesignDocument _doc;
        private readonly ListBox _list = new() { Height = 180 };
        private readonly Canvas _canvas = new() { Background = Brushes.White, ClipToBounds = true };
        private readonly TextBox _name = new(), _width = new(), _height = new(), _text = new(),
            _x = new(), _y = new(), _w = new(), _h = new(), _fontSize = new(), _fontFamily = new();
        private readonly ComboBox _field = new() { IsEditable = true };
        private readonly ComboBox _align = new();
        private readonly CheckBox _bold = new() { Content = "عريض" };
        private readonly StackPanel _elementPanel = new();
        /// <summary>
        /// True while code fills the boxes, so their change handlers don't write half-filled values
        /// back into the document.
        /// </summary>
        private bool _filling;
        /// <summary>
        /// Mouse position at the start of a drag, in canvas coordinates.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// The element's X and Y at the start of the drag. Each move adds the mouse delta to these.
        /// </summary>
        private (double X, double Y) _dragOrigin;

        /// <param name="path">The .spl file to edit; null for a new label.</param>
        public LabelDesignerWindow(string path)
        {
            _path = path;
            // A path whose file is missing opens a new label, but _path keeps that path, so the
            // first Save writes there without asking.
            _doc = path != null && File.Exists(path) ? UniversalLabelPrinter.LoadTemplate(path) : new DesignDocument();
            Title = "مصمم الملصقات — " + (path == null ? _doc.Name : Path.GetFileName(path));
            Width = 1000;
            Height = 640;
            // The form runs right to left. The paper is set back to left to right so X grows
            // rightwards, as on the label.
            FlowDirection = FlowDirection.RightToLeft;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The boxes exist only after the layout is built. RefreshList(null) then disables the
            // element panel until something is selected.
            Content = BuildLayout();
            FillDocumentBoxes();
            RefreshList(null);
        }

        /// <summary>One line describing an element, as the element list shows it.</summary>
        public static string Describe(DesignElement e)
        {
            // The barcode test comes first because barcodes carry a FieldKey too.
            string kind = e.IsBarcode ? "باركود" : string.IsNullOrEmpty(e.FieldKey) ? "نص" : "حقل";
            // Field elements show their key, static ones their text.
            string detail = string.IsNullOrEmpty(e.FieldKey) ? e.StaticText ?? "" : e.FieldKey;
            return $"{kind}: {detail}";
        }

        #region Layout

        private UIElement BuildLayout()
        {
            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
            toolbar.Children.Add(MakeButton("+ نص ثابت", () => Add(new DesignElement { Type = "Text", StaticText = "نص", Width = 120, Height = 20 })));
            toolbar.Children.Add(MakeButton("+ حقل بيانات", () => Add(new DesignElement { Type = "Text", FieldKey = "ItemName", StaticText = "اسم الصنف", Width = 120, Height = 20 })));
            toolbar.Children.Add(MakeButton("+ باركود", () => Add(new DesignElement { Type = "Barcode", FieldKey = "Barcode", StaticText = "6281000123454", Width = 150, Height = 50 })));
            toolbar.Children.Add(MakeButton("حذف العنصر", DeleteSelected));
            toolbar.Children.Add(MakeButton("حفظ", () => Save(false)));
            toolbar.Children.Add(MakeButton("حفظ باسم", () => Save(true)));
            toolbar.Children.Add(MakeButton("إغلاق", Close));

            var side = new StackPanel { Width = 290, Margin = new Thickness(8) };
            side.Children.Add(Row("اسم الملصق", _name));
            side.Children.Add(Row("العرض (مم)", _width));
            side.Children.Add(Row("الارتفاع (مم)", _height));
            side.Children.Add(new TextBlock { Text = "العناصر", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) });
            side.Children.Add(_list);
            foreach (var key in FieldKeys) _field.Items.Add(key);
            _align.Items.Add("يسار");
            _align.Items.Add("وسط");
            _align.Items.Add("يمين");
            _elementPanel.Children.Add(Row("النص الثابت", _text));
            _elementPanel.Children.Add(Row("الحقل", _field));
            _elementPanel.Children.Add(Row("X", _x));
            _elementPanel.Children.Add(Row("Y", _y));
            _elementPanel.Children.Add(Row("العرض", _w));
            _elementPanel.Children.Add(Row("الارتفاع", _h));
            _elementPanel.Children.Add(Row("حجم الخط", _fontSize));
            _elementPanel.Children.Add(Row("الخط", _fontFamily));
            _elementPanel.Children.Add(Row("المحاذاة", _align));
            _elementPanel.Children.Add(_bold);
            side.Children.Add(_elementPanel);

            foreach (var box in new[] { _name, _width, _height })
                box.TextChanged += (_, _) => ApplyDocument();
            foreach (var box in new[] { _text, _x, _y, _w, _h, _fontSize, _fontFamily })
                box.TextChanged += (_, _) => ApplySelected();
            // Typing in the editable combo raises TextChanged from its inner text box; that
            // bubbles up and is caught here.
            _field.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => ApplySelected()));
            // Text changes only after SelectionChanged, so ApplySelected is deferred to read the
            // newly picked key.
            _field.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(ApplySelected));
            _align.SelectionChanged += (_, _) => ApplySelected();
            _bold.Click += (_, _) => ApplySelected();
            _list.SelectionChanged += (_, _) =>
            {
                // Selection set by code during a refresh must not refill the boxes being typed in.
                if (_filling) return;
                FillElementBoxes();
                Redraw();
            };

            // The paper keeps unzoomed coordinates inside and is scaled only for display.
            var paper = new Border
            {
                Child = _canvas,
                BorderBrush = Brushes.DimGray,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(30),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FlowDirection = FlowDirection.LeftToRight,
                LayoutTransform = new ScaleTransform(Zoom, Zoom)
            };
            var stage = new ScrollViewer
            {
                Content = paper,
                Background = Brushes.Gainsboro,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            // The DockPanel's last child fills the space left over, so the stage is added last.
            var root = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);
            var sideScroll = new ScrollViewer { Content = side };
            DockPanel.SetDock(sideScroll, Dock.Left);
            root.Children.Add(sideScroll);
            root.Children.Add(stage);
            return root;
        }

        private static Button MakeButton(string text, Action click)
        {
            var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
            b.Click += (_, _) => click();
            return b;
        }

        private static UIElement Row(string label, Control input)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(input, 1);
            grid.Children.Add(input);
            return grid;
        }

        #endregion

        #region Editing

        private DesignElement Selected => _list.SelectedItem as DesignElement;

        private void Add(DesignElement element)
        {
            // A 32-character hex GUID with no dashes.
            element.Id = Guid.NewGuid().ToString("N");
            // New elements start 4 px in from the top-left corner.
            element.X = 4;
            element.Y = 4;
            // Width is capped to the paper less 8 px, but never under 10, e.g. on 30 mm paper
            // (113.4 px) a 120 px text becomes 105.4 px.
            element.Width = Math.Min(element.Width, Math.Max(10, _doc.WidthMm * PxPerMm - 8));
            _doc.Elements.Add(element);
            RefreshList(element);
        }

        private void DeleteSelected()
        {
            if (Selected == null) return;
            // Removed by reference, so only that element goes, even if another looks the same.
            _doc.Elements.Remove(Selected);
            RefreshList(null);
        }

        private void RefreshList(DesignElement select)
        {
            // Reassigning the same collection wouldn't re-read it. Clearing it first forces the
            // list to pick up additions and removals.
            _list.ItemsSource = null;
            _list.ItemsSource = _doc.Elements;
            // Null clears the selection.
            _list.SelectedItem = select;
            FillElementBoxes();
            Redraw();
        }

        private void FillDocumentBoxes()
        {
            _filling = true;
            _name.Text = _doc.Name;
            _width.Text = _doc.WidthMm.ToString(CultureInfo.InvariantCulture);
            _height.Text = _doc.HeightMm.ToString(CultureInfo.InvariantCulture);
            _filling = false;
        }

        private void FillElementBoxes()
        {
            var e = Selected;
            _elementPanel.IsEnabled = e != null;
            _filling = true;
            _text.Text = e?.StaticText ?? "";
            _field.Text = e?.FieldKey ?? "";
            _x.Text = Num(e?.X);
            _y.Text = Num(e?.Y);
            _w.Text = Num(e?.Width);
            _h.Text = Num(e?.Height);
            _fontSize.Text = Num(e?.FontSize);
            _fontFamily.Text = e?.FontFamilyName ?? "";
            // An alignment outside 0–2 shows clamped: 0 left, 1 centre, 2 right.
            _align.SelectedIndex = e == null ? -1 : Math.Clamp(e.TextAlign, 0, 2);
            _bold.IsChecked = e?.Bold == true;
            _filling = false;
        }

        private void ApplyDocument()
        {
            if (_filling) return;
            _doc.Name = _name.Text.Trim();
            // Zero, negative or unreadable sizes are ignored, and the last valid one stays.
            if (TryNum(_width.Text, out var w) && w > 0) _doc.WidthMm = w;
            if (TryNum(_height.Text, out var h) && h > 0) _doc.HeightMm = h;
            Redraw();
        }

        private void ApplySelected()
        {
            var e = Selected;
            if (_filling || e == null) return;
            e.StaticText = _text.Text;
            // A blank field makes the element static text.
            e.FieldKey = string.IsNullOrWhiteSpace(_field.Text) ? null : _field.Text.Trim();
            // X and Y may be zero or negative; width, height and font size must be positive.
            if (TryNum(_x.Text, out var x)) e.X = x;
            if (TryNum(_y.Text, out var y)) e.Y = y;
            if (TryNum(_w.Text, out var w) && w > 0) e.Width = w;
            if (TryNum(_h.Text, out var h) && h > 0) e.Height = h;
            if (TryNum(_fontSize.Text, out var f) && f > 0) e.FontSize = f;
            e.FontFamilyName = string.IsNullOrWhiteSpace(_fontFamily.Text) ? null : _fontFamily.Text.Trim();
            // -1, nothing picked, keeps the old alignment.
            if (_align.SelectedIndex >= 0) e.TextAlign = _align.SelectedIndex;
            e.Bold = _bold.IsChecked == true;
            // Refresh the list's text without refilling the boxes being typed in.
            _filling = true;
            _list.Items.Refresh();
            _list.SelectedItem = e;
            _filling = false;
            Redraw();
        }

        /// <summary>
        /// Up to two decimals, e.g. 12.345 → "12.35" and 4 → "4"; null gives empty text.
        /// </summary>
        private static string Num(double? v) => v?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// The Arabic decimal mark and a comma both read as a dot, so "12٫5" and "12,5" give 12.5.
        /// A thousands comma doesn't survive: "1,200" gives 1.2.
        /// </summary>
        private static bool TryNum(string text, out double value) =>
            double.TryParse((text ?? "").Replace('٫', '.').Replace(',', '.').Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        #endregion

        #region Preview and dragging

        private void Redraw()
        {
            // From millimetres to pixels, e.g. 50 × 25 mm → 189 × 94.5 px.
            _canvas.Width = _doc.WidthMm * PxPerMm;
            _canvas.Height = _doc.HeightMm * PxPerMm;
            // Every change rebuilds all the boxes, so a box seen by an earlier handler may no
            // longer be on the canvas.
            _canvas.Children.Clear();
            foreach (var e in _doc.Elements)
            {
                var box = new Border
                {
                    Width = Math.Max(1, e.Width),
                    Height = Math.Max(1, e.Height),
                    BorderThickness = new Thickness(0.5),
                    BorderBrush = ReferenceEquals(e, Selected) ? Brushes.DodgerBlue : Brushes.LightGray,
                    Background = Brushes.Transparent,
                    Child = e.IsBarcode ? BarcodePreview() : TextPreview(e),
                    Tag = e,
                    Cursor = Cursors.SizeAll
                };
                box.MouseLeftButtonDown += Element_MouseDown;
                box.MouseMove += Element_MouseMove;
                box.MouseLeftButtonUp += (s, _) => ((UIElement)s).ReleaseMouseCapture();
                Canvas.SetLeft(box, e.X);
                Canvas.SetTop(box, e.Y);
                _canvas.Children.Add(box);
            }
        }

        private static UIElement TextPreview(DesignElement e) => new TextBlock
        {
            Text = string.IsNullOrEmpty(e.StaticText) && !string.IsNullOrEmpty(e.FieldKey) ? "{" + e.FieldKey + "}" : e.StaticText,
            FontSize = Math.Max(1, e.FontSize),
            FontWeight = e.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontFamily = new FontFamily(string.IsNullOrWhiteSpace(e.FontFamilyName) ? "Arial" : e.FontFamilyName),
            TextAlignment = e.TextAlign switch { 0 => TextAlignment.Left, 2 => TextAlignment.Right, _ => TextAlignment.Center },
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };

        private static UIElement BarcodePreview()
        {
            // Absolute mapping keeps each stripe pair 3 px wide whatever the box size: 1.5 px
            // black, 1.5 px white, repeated.
            var stripes = new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(0, 0),
                EndPoint = new Point(3, 0),
                SpreadMethod = GradientSpreadMethod.Repeat
            };
            stripes.GradientStops.Add(new GradientStop(Colors.Black, 0));
            stripes.GradientStops.Add(new GradientStop(Colors.Black, 0.5));
            stripes.GradientStops.Add(new GradientStop(Colors.White, 0.5));
            stripes.GradientStops.Add(new GradientStop(Colors.White, 1));
            // The bottom margin leaves 8 px under the stripes.
            return new Border { Background = stripes, Margin = new Thickness(0, 0, 0, 8) };
        }

        private void Element_MouseDown(object sender, MouseButtonEventArgs args)
        {
            var box = (FrameworkElement)sender;
            var e = (DesignElement)box.Tag;
            // Selecting fires SelectionChanged, which redraws and replaces the sender box.
            if (!ReferenceEquals(Selected, e)) _list.SelectedItem = e;
            // Redraw made a new box for the selected element: take the mouse on that one.
            var target = _canvas.Children.OfType<FrameworkElement>().First(c => ReferenceEquals(c.Tag, e));
            // Canvas coordinates, inside the zoom, so a mouse delta equals an element delta.
            _dragStart = args.GetPosition(_canvas);
            _dragOrigin = (e.X, e.Y);
            // Capture keeps move events coming when the pointer leaves the box.
            target.CaptureMouse();
            args.Handled = true;
        }

        private void Element_MouseMove(object sender, MouseEventArgs args)
        {
            var box = (FrameworkElement)sender;
            // Without capture, hovering moves nothing.
            if (!box.IsMouseCaptured) return;
            var e = (DesignElement)box.Tag;
            var p = args.GetPosition(_canvas);
            // Rounded to 0.1 px, e.g. origin 4 plus a 10.26 px drag gives 14.3.
            e.X = Math.Round(_dragOrigin.X + p.X - _dragStart.X, 1);
            e.Y = Math.Round(_dragOrigin.Y + p.Y - _dragStart.Y, 1);
            // The box is moved in place, with no Redraw, so it keeps the mouse capture.
            Canvas.SetLeft(box, e.X);
            Canvas.SetTop(box, e.Y);
            // Updates the X and Y boxes without running ApplySelected.
            _filling = true;
            _x.Text = Num(e.X);
            _y.Text = Num(e.Y);
            _filling = false;
        }

        #endregion

        #region Saving

        private void Save(bool askForName)
        {
            // Save As, or the first save of a new label, asks for a path; otherwise the file is
            // overwritten.
            if (askForName || _path == null)
            {
                var folder = Path.Combine(AppContext.BaseDirectory, "Labels");
                Directory.CreateDirectory(folder);
                var dialog = new SaveFileDialog
                {
                    InitialDirectory = folder,
                    Filter = "تصميم ملصق (*.spl)|*.spl",
                    FileName = string.IsNullOrWhiteSpace(_doc.Name) ? "label" : _doc.Name
                };
                // Cancelling leaves _path as it was and saves nothing.
                if (dialog.ShowDialog(this) != true) return;
                _path = dialog.FileName;
            }
            try
            {
                // Written with the same JsonOptions as UniversalLabelPrinter, whose LoadTemplate
                // opens the file in the constructor.
                File.WriteAllText(_path, JsonSerializer.Serialize(_doc, UniversalLabelPrinter.JsonOptions));
                // The title changes only after a successful write.
                Title = "مصمم الملصقات — " + Path.GetFileName(_path);
                MessageBox.Show(this, "تم حفظ التصميم:\n" + _path, "حفظ", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "تعذر حفظ التصميم: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
