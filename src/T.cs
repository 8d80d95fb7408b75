/*
 * Holds the app's shared look: a logo image, frozen colour brushes, a gradient, and factories for
 * text, buttons, inputs, cards and dots already styled with them. Every button comes from Dugme
 * and so uses the rounded template from Yuvarlak, whose triggers fade disabled and hovered
 * buttons. PencereAyarla gives a window the common background, font, icon and centred start
 * position. The brushes are static fields created once at type initialization and shared by all
 * controls that use them.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace IxriRa.Destek;

/// <summary>Renk paleti ve yardımcı fabrikalar.</summary>
internal static class T
{
    /// <summary>
    /// Loaded once from the application's resources through a pack URI and reused as the icon of
    /// each window passed to PencereAyarla.
    /// </summary>
    public static ImageSource Logo { get; } = new BitmapImage(new Uri("pack://application:,,,/logo.png"));

    private static LinearGradientBrush Gecis()
    {
        GradientStopCollection duraklar = new();
        duraklar.Add(new GradientStop(Renk("#8b5cf6"), 0));
        duraklar.Add(new GradientStop(Renk("#ec4899"), 0.55));
        duraklar.Add(new GradientStop(Renk("#f97316"), 1));
        // An angle of 0 runs the stops horizontally, from the first colour at the left edge to the
        // last at the right, with the middle stop at 55% of the width.
        LinearGradientBrush b = new(duraklar, 0);
        // Freezing makes the brush read-only, so one instance can be shared by many controls and
        // used from other threads.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// ColorConverter parses the hex string and returns the Color boxed as object, hence the cast.
    /// </summary>
    private static Color Renk(string h) => (Color)ColorConverter.ConvertFromString(h)!;

    private static SolidColorBrush Firca(string h)
    {
        SolidColorBrush b = new(Renk(h));
        b.Freeze();
        return b;
    }

    public static readonly SolidColorBrush Zemin = Firca("#0d0a1c");
    public static readonly SolidColorBrush Ray = Firca("#0b0818");
    public static readonly SolidColorBrush Panel = Firca("#16112b");
    public static readonly SolidColorBrush Kutu = Firca("#120e24");
    public static readonly SolidColorBrush Cizgi = Firca("#352a52");
    public static readonly SolidColorBrush Cizgi2 = Firca("#4a2f6e");
    public static readonly SolidColorBrush Yazi = Firca("#ece8f6");
    public static readonly SolidColorBrush Soluk = Firca("#a99fc4");
    public static readonly SolidColorBrush Yesil = Firca("#22c55e");
    public static readonly SolidColorBrush AcikYesil = Firca("#86efac");
    public static readonly SolidColorBrush Kirmizi = Firca("#dc2626");
    public static readonly SolidColorBrush Sari = Firca("#fde68a");
    public static readonly SolidColorBrush Mor = Firca("#a855f7");
    public static readonly SolidColorBrush BenBalon = Firca("#6d28d9");
    public static readonly SolidColorBrush OBalon = Firca("#2a1f45");
    /// <summary>Mor → pembe → turuncu ana gradyan.</summary>
    public static readonly LinearGradientBrush Marka = Gecis();

    /// <summary>
    /// Defaults to the Yazi colour and wraps, so long text breaks onto new lines instead of running
    /// past its container.
    /// </summary>
    public static TextBlock Metin(string s, double boy = 14, bool kalin = false, Brush? renk = null) => new()
    {
        Text = s,
        FontSize = boy,
        FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = renk ?? Yazi,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Falls back to the Marka gradient; a one-unit border is drawn only when kenar is given,
    /// otherwise it is transparent and zero wide. Focusable is false, so clicking a button leaves
    /// keyboard focus where it was, for example in a text box. Each call builds a fresh template
    /// through Yuvarlak.
    /// </summary>
    public static Button Dugme(string metin, Brush? zemin = null, Brush? kenar = null, double yukseklik = 44) => new()
    {
        Content = metin,
        Height = yukseklik,
        Padding = new Thickness(18, 0, 18, 0),
        Background = zemin ?? Marka,
        BorderBrush = kenar ?? Brushes.Transparent,
        BorderThickness = new Thickness(kenar is null ? 0 : 1),
        Foreground = Brushes.White,
        FontSize = 14,
        FontWeight = FontWeights.SemiBold,
        Cursor = System.Windows.Input.Cursors.Hand,
        Focusable = false,
        Template = Yuvarlak(10),
    };

    /// <summary>
    /// Secondary style: transparent fill with a Cizgi2 border.
    /// </summary>
    public static Button Ikincil(string metin, double yukseklik = 40) =>
        Dugme(metin, Brushes.Transparent, Cizgi2, yukseklik);

    /// <summary>
    /// An empty hint yields no tooltip at all rather than an empty one.
    /// </summary>
    public static TextBox Giris(string ipucu = "", double boy = 14) => new()
    {
        Background = Kutu,
        Foreground = Yazi,
        CaretBrush = Yazi,
        BorderBrush = Cizgi,
        BorderThickness = new Thickness(1),
        FontSize = boy,
        Padding = new Thickness(12, 9, 12, 9),
        ToolTip = string.IsNullOrEmpty(ipucu) ? null : ipucu,
    };

    /// <summary>
    /// Same look as Giris, for password entry, without a hint tooltip.
    /// </summary>
    public static PasswordBox Parola() => new()
    {
        Background = Kutu,
        Foreground = Yazi,
        CaretBrush = Yazi,
        BorderBrush = Cizgi,
        BorderThickness = new Thickness(1),
        FontSize = 14,
        Padding = new Thickness(12, 9, 12, 9),
    };

    public static CheckBox Secim(string s, bool deger = false) => new()
    {
        Content = s,
        IsChecked = deger,
        Foreground = Yazi,
        FontSize = 14,
        Margin = new Thickness(0, 6, 0, 6),
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>Kenar çubuğu düğmesi: simge + kısa etiket.</summary>
    public static Button MenuDugme(string simge, string ad)
    {
        StackPanel panel = new();
        // The font list lets WPF fall back to the second icon font when the first is missing, so
        // simge is meant to be an icon glyph.
        panel.Children.Add(new TextBlock { Text = simge, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 20, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Foreground = Yazi });
        panel.Children.Add(new TextBlock { Text = ad, FontSize = 10.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Foreground = Soluk, Margin = new Thickness(0, 4, 0, 0) });
        Button dugme = Dugme("", Brushes.Transparent, null, 62);
        dugme.Content = panel;
        dugme.Width = 58;
        dugme.Padding = new Thickness(0);
        dugme.Margin = new Thickness(0, 6, 0, 0);
        // Because the content is a panel rather than a string, the label is set as the automation
        // name so accessibility tools can announce the button.
        AutomationProperties.SetName(dugme, ad);
        return dugme;
    }

    public static Border Kart(UIElement icerik, double bosluk = 18) => new()
    {
        Background = Panel,
        BorderBrush = Cizgi,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(bosluk),
        Child = icerik,
    };

    /// <summary>
    /// Equal width and height make the ellipse a circle, 10 units across by default.
    /// </summary>
    public static Ellipse Nokta(Brush renk, double cap = 10) => new()
    {
        Width = cap,
        Height = cap,
        Fill = renk,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static void PencereAyarla(Window w, string baslik, double gen, double yuk)
    {
        w.Title = baslik;
        w.Width = gen;
        w.Height = yuk;
        w.Background = Zemin;
        w.Foreground = Yazi;
        w.FontFamily = new FontFamily("Segoe UI");
        w.Icon = Logo;
        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// <summary>Köşeleri yuvarlanmış; devre dışıyken ve fare üstündeyken şeffaflaşan düğme şablonu.</summary>
    private static ControlTemplate Yuvarlak(double radius)
    {
        // The visual tree is a Border with a fixed corner radius whose fill, border and padding
        // come from the button through TemplatedParent bindings, so values Dugme sets on each
        // Button show up.
        FrameworkElementFactory gorsel = new(typeof(Border));
        gorsel.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        foreach ((DependencyProperty ozellik, string yol) in new[]
        {
            (Border.BackgroundProperty, "Background"),
            (Border.BorderBrushProperty, "BorderBrush"),
            (Border.BorderThicknessProperty, "BorderThickness"),
            (Border.PaddingProperty, "Padding"),
        })
        {
            gorsel.SetBinding(ozellik, new System.Windows.Data.Binding(yol) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        }
        // The ContentPresenter centres the button's content both ways inside the border.
        FrameworkElementFactory icerik = new(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        gorsel.AppendChild(icerik);

        ControlTemplate sablon = new(typeof(Button)) { VisualTree = gorsel };
        Trigger etkin = new() { Property = UIElement.IsEnabledProperty, Value = false };
        etkin.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        // Both triggers set Opacity; where both match, the one added later takes effect.
        Trigger ustte = new() { Property = UIElement.IsMouseOverProperty, Value = true };
        ustte.Setters.Add(new Setter(UIElement.OpacityProperty, 0.86));
        sablon.Triggers.Add(etkin);
        sablon.Triggers.Add(ustte);
        return sablon;
    }
}
