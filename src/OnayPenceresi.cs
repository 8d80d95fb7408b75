/*
 * Shows a fixed-size, topmost WPF window asking whether to accept an incoming support connection,
 * with the requester's name and formatted id, three permission checkboxes and a 30-second
 * countdown. Callers read Kabul, Kontrol and Dosya after the window closes. Refusing, closing the
 * window any other way, or letting the countdown run out all leave Kabul false. A one-second timer
 * updates the countdown text and closes the window at zero; it is stopped when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxriRa.Destek;

/// <summary>Destek isteği geldiğinde soran pencere — TeamViewer'daki gibi: izin ver / reddet.
/// İzin seçenekleri de burada sorulur; karşı tarafın neler yapabileceğini yardım alan seçer.</summary>
internal sealed class OnayPenceresi : Window
{
    /// <summary>
    /// Set to true only by the accept button, so every other way the window closes counts as a
    /// refusal.
    /// </summary>
    public bool Kabul { get; private set; }
    /// <summary>
    /// Read from the checkbox at the time of the call; both options start checked.
    /// </summary>
    public bool Kontrol => kontrol.IsChecked == true;
    public bool Dosya => dosya.IsChecked == true;

    /// <summary>
    /// Field initializers run before the constructor body, so these boxes already exist when the
    /// constructor sets their state.
    /// </summary>
    private readonly CheckBox kontrol = Kutu("Fare ve klavyeyi kullanabilsin");
    private readonly CheckBox dosya = Kutu("Dosya gönderip alabilsin");

    private readonly DispatcherTimer saat = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Seconds left: the first text shows 30, and the thirtieth tick brings this to 0 and closes
    /// the window without updating the text.
    /// </summary>
    private int kalan = 30;
    private readonly TextBlock sayac;

    public OnayPenceresi(string ad, string id)
    {
        T.PencereAyarla(this, "Bağlantı isteği — IxriRa Destek", 500, 430);
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;

        StackPanel govde = new() { Margin = new Thickness(24) };

        StackPanel baslik = new() { Orientation = Orientation.Horizontal };
        baslik.Children.Add(new Image { Source = T.Logo, Width = 44, Height = 44, Margin = new Thickness(0, 0, 12, 0) });
        StackPanel metinBaslik = new();
        metinBaslik.Children.Add(T.Metin("Bağlantı isteği", 18, true));
        metinBaslik.Children.Add(T.Metin(ad + " · " + Profil.IdBicim(id), 13, renk: T.Soluk));
        baslik.Children.Add(metinBaslik);
        govde.Children.Add(baslik);

        TextBlock aciklama = T.Metin("Bilgisayarınıza bağlanmak istiyor. İzin verirseniz ekranınızı görebilecek ve aşağıda seçtiğiniz işlemleri yapabilecek.",
            14, renk: T.Soluk);
        aciklama.Margin = new Thickness(0, 16, 0, 14);
        govde.Children.Add(aciklama);

        StackPanel secenekler = new();
        CheckBox ekran = Kutu("Ekranı görebilsin");
        ekran.IsChecked = true;
        ekran.IsEnabled = false; // Ekran görmeden destek verilmez, seçilemez
        kontrol.IsChecked = true;
        dosya.IsChecked = true;
        secenekler.Children.Add(ekran);
        secenekler.Children.Add(kontrol);
        secenekler.Children.Add(dosya);
        govde.Children.Add(new Border
        {
            Background = T.Kutu, BorderBrush = T.Cizgi, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 8, 14, 8),
            Child = secenekler
        });

        Grid dugmeler = new() { Margin = new Thickness(0, 18, 0, 0) };
        dugmeler.ColumnDefinitions.Add(new ColumnDefinition());
        // The narrow middle column is only a gap; reject stays in the default column 0.
        dugmeler.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        dugmeler.ColumnDefinitions.Add(new ColumnDefinition());
        Button reddet = T.Dugme("Reddet", Brushes.Transparent, T.Kirmizi);
        Button kabul = T.Dugme("İzin ver");
        Grid.SetColumn(kabul, 2);
        dugmeler.Children.Add(reddet);
        dugmeler.Children.Add(kabul);
        govde.Children.Add(dugmeler);

        sayac = T.Metin("", 12, renk: T.Soluk);
        sayac.HorizontalAlignment = HorizontalAlignment.Center;
        sayac.Margin = new Thickness(0, 12, 0, 0);
        govde.Children.Add(sayac);

        Content = govde;
        reddet.Click += (_, _) => Close();
        kabul.Click += (_, _) => { Kabul = true; Close(); };

        // Filled before the timer starts so the countdown line is not empty during the first
        // second.
        SayaciTazele();
        saat.Tick += (_, _) =>
        {
            kalan--;
            if (kalan <= 0) { Close(); return; } // süre bitti → reddedildi sayılır
            SayaciTazele();
        };
        saat.Start();
        // Stops the timer so it does not keep ticking after the window has closed.
        Closed += (_, _) => saat.Stop();
        // Activating on load brings the window to the foreground in addition to keeping it on top.
        Loaded += (_, _) => Activate();
    }

    private void SayaciTazele()
    {
        sayac.Text = $"{kalan} sn içinde yanıt verilmezse istek kendiliğinden reddedilir";
    }

    private static CheckBox Kutu(string s) => new()
    {
        Content = s, Foreground = T.Yazi, FontSize = 14, Margin = new Thickness(0, 6, 0, 6)
    };
}
