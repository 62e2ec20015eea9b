using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ZenviTix.WebShell;

/// <summary>The shell's look, built in code: brushes, text, buttons, line icons and round avatars.</summary>
internal static class ShellVisuals
{
    // Line icons drawn on a 24-unit square with a 2-unit round stroke.
    static readonly Dictionary<string, string> Icons = new()
    {
        ["mail"] = "M4,5 H20 V19 H4 Z M4,6 L12,13 L20,6",
        ["lock"] = "M5,11 H19 V21 H5 Z M8,11 V7 A4,4 0 0 1 16,7 V11",
        ["key"] = "M10,14 A4,4 0 1 1 10.01,14 M13,11 L21,3 M18,6 L21,9 M16,8 L18,10",
        ["x"] = "M6,6 L18,18 M18,6 L6,18",
        ["user"] = "M12,11 A4,4 0 1 1 12.01,11 M4,21 C4,16 20,16 20,21",
        ["upload"] = "M12,15 V3 M7,8 L12,3 L17,8 M4,15 V20 H20 V15",
        ["download"] = "M12,3 V15 M7,10 L12,15 L17,10 M4,15 V20 H20 V15",
        ["copy"] = "M9,9 H20 V20 H9 Z M5,15 H4 V4 H15 V5",
        ["settings"] = "M12,15 A3,3 0 1 1 12.01,15 M12,2 V5 M12,19 V22 M2,12 H5 M19,12 H22 M4.9,4.9 L7,7 M17,17 L19.1,19.1 M4.9,19.1 L7,17 M17,7 L19.1,4.9",
        ["building"] = "M5,21 V3 H15 V21 M15,9 H19 V21 M3,21 H21 M8,7 H12 M8,11 H12 M8,15 H12",
        ["trash"] = "M3,6 H21 M8,6 V3 H16 V6 M5,6 L6,21 H18 L19,6 M10,11 V17 M14,11 V17",
        ["plus"] = "M12,5 V19 M5,12 H19",
        ["plus-circle"] = "M12,2 A10,10 0 1 1 11.99,2 M12,8 V16 M8,12 H16",
        ["refresh-cw"] = "M20,12 A8,8 0 1 1 17.7,6.3 M21,3 V8 H16",
        ["check-circle"] = "M12,2 A10,10 0 1 1 11.99,2 M8,12 L11,15 L16,9",
        ["arrow-left"] = "M19,12 H5 M12,19 L5,12 L12,5",
        ["chevron-right"] = "M9,6 L15,12 L9,18",
        ["cloud"] = "M7,19 H18 A4,4 0 0 0 17,11 A6,6 0 0 0 5.5,12.5 A3.3,3.3 0 0 0 7,19 Z",
        ["help-circle"] = "M12,2 A10,10 0 1 1 11.99,2 M9.5,9 A2.5,2.5 0 1 1 12,11.5 V14 M12,17 V17.5",
        ["shield"] = "M12,22 C12,22 20,18 20,11 V5 L12,2 L4,5 V11 C4,18 12,22 12,22 Z",
        ["globe"] = "M12,2 A10,10 0 1 1 11.99,2 M2,12 H22 M12,2 C8,6 8,18 12,22 C16,18 16,6 12,2",
        ["image"] = "M3,3 H21 V21 H3 Z M8.5,10 A1.5,1.5 0 1 1 8.49,10 M21,15 L16,10 L5,21",
        ["link"] = "M10,13 A5,5 0 0 0 17,13 L20,10 A5,5 0 0 0 13,3 L11.5,4.5 M14,11 A5,5 0 0 0 7,11 L4,14 A5,5 0 0 0 11,21 L12.5,19.5",
        ["list"] = "M9,6 H20 M9,12 H20 M9,18 H20 M4,6 V6.01 M4,12 V12.01 M4,18 V18.01",
        ["signal"] = "M4,20 V16 M9,20 V12 M14,20 V8 M19,20 V4",
        ["palette"] = "M12,2 A10,10 0 1 0 12,22 C13.5,22 14,21 13.5,19.5 C13,18 14,17 15.5,17 H18 A4,4 0 0 0 22,13 C22,7 17.5,2 12,2 M7,12 V12.01 M9,7 V7.01 M15,7 V7.01",
    };

    public static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    public static LinearGradientBrush Gradient(string from, string to, double angle = 90)
    {
        var brush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(from), (Color)ColorConverter.ConvertFromString(to), angle);
        brush.Freeze();
        return brush;
    }

    public static TextBlock Text(string text, double size, string color, bool bold = false) => new()
    {
        Text = text, FontSize = size, Foreground = Brush(color), TextWrapping = TextWrapping.Wrap,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
    };

    public static FrameworkElement Glyph(string icon, string color, double size)
    {
        var path = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(Icons.GetValueOrDefault(icon, Icons["help-circle"])), Stroke = Brush(color), StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
        };
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(path);
        return new Viewbox { Child = canvas, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
    }

    public static Button Action(string label, string glyph, bool primary = false)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(Glyph(glyph, primary ? "#FFFFFF" : "#087EFF", 18));
        content.Children.Add(new TextBlock { Text = label, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var button = new Button
        {
            Content = content, Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(0, 6, 0, 6), MinHeight = 44,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Foreground = primary ? Brushes.White : Brush("#087EFF"),
            Background = primary ? Gradient("#00ACFF", "#0066F5") : Brush("#FFFFFF"),
            BorderBrush = Brush(primary ? "#00A1FF" : "#CFE0F3"), BorderThickness = new Thickness(1)
        };
        System.Windows.Automation.AutomationProperties.SetName(button, label);
        return button;
    }

    public static FrameworkElement Avatar(ImageSource image, double size) => new Ellipse
    {
        Width = size, Height = size, Fill = new ImageBrush(image) { Stretch = Stretch.UniformToFill }
    };

    /// <summary>Rounds the corners of a borderless window, square when maximized.</summary>
    public static void RoundWindow(Window window, bool rounded)
    {
        if (System.Windows.Shell.WindowChrome.GetWindowChrome(window) is { } chrome)
            chrome.CornerRadius = new CornerRadius(rounded ? 12 : 0);
    }

    /// <summary>Gives a window the shell's font and colours and the <c>BareButton</c> style: a button that shows only its content.</summary>
    public static void Theme(Window window)
    {
        window.FontFamily = new FontFamily("Segoe UI");
        window.Background = Brush("#F5F9FE");
        window.Foreground = Brush("#102345");
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        var bare = new Style(typeof(Button));
        bare.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = border }));
        bare.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        bare.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        bare.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        window.Resources["BareButton"] = bare;
    }
}

/// <summary>The rail's background: the theme's gradient, an edge line, and an optional accent bar on top.</summary>
internal sealed class RailBackdrop : FrameworkElement
{
    public AppearanceTheme Palette { get; set; } = AppearanceThemes.All[0];
    public string BaseColor { get; set; } = "#123E64";
    public bool Accent { get; set; }

    protected override void OnRender(DrawingContext dc)
    {
        var area = new Rect(RenderSize);
        // The base colour is the top of the default theme; other themes keep their own gradient.
        dc.DrawRectangle(ShellVisuals.Gradient(Palette.Id == "original" ? BaseColor : Palette.Top, Palette.Bottom), null, area);
        dc.DrawRectangle(ShellVisuals.Brush(Palette.Edge), null, new Rect(Math.Max(0, area.Width - 1), 0, Math.Min(1, area.Width), area.Height));
        if (Accent)
            dc.DrawRectangle(ShellVisuals.Brush(Palette.Accent), null, new Rect(0, 0, area.Width, Math.Min(4, area.Height)));
    }
}
