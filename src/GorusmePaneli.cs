using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace IxriRa.Destek;

/// <summary>Görüşme paneli: mikrofon, kamera ve hoparlör; karşı tarafın kamerası burada görünür.
/// Lisans yoksa görüşme <see cref="Lisans.UcretsizGorusmeDakika"/> dakika sürer.</summary>
internal sealed class GorusmePaneli : Border
{
    readonly Baglanti baglanti;
    readonly Button mikrofonD, kameraD;
    readonly Slider ses = new() { Minimum = 0, Maximum = 1, Value = 1, Width = 120, VerticalAlignment = VerticalAlignment.Center };
    readonly Image karsiKamera = new() { Height = 180, Stretch = System.Windows.Media.Stretch.Uniform };
    readonly TextBlock karsiDurum = T.Metin("Karşı taraf: mikrofon ve kamera kapalı", 12, renk: T.Soluk);
    readonly TextBlock bilgi = T.Metin("", 12, renk: T.Sari);
    readonly DispatcherTimer saat = new() { Interval = TimeSpan.FromSeconds(1) };
    Mikrofon? mikrofon;
    Kamera? kamera;
    Hoparlor? hoparlor;
    DateTime? baslangic;

    /// <summary>Karşı taraf mikrofonunu ya da kamerasını açtı.</summary>
    public event Action? MedyaGeldi;

    public GorusmePaneli(Baglanti b)
    {
        baglanti = b;
        Background = T.Panel;
        BorderBrush = T.Cizgi;
        BorderThickness = new Thickness(1, 0, 0, 1);
        Padding = new Thickness(14, 12, 14, 12);

        var yigin = new StackPanel();
        yigin.Children.Add(T.Metin("Görüşme", 15, kalin: true));
        yigin.Children.Add(new Border { Background = System.Windows.Media.Brushes.Black, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 10, 0, 6), Child = karsiKamera, MinHeight = 60 });
        yigin.Children.Add(karsiDurum);

        var dugmeler = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        mikrofonD = T.Ikincil("Mikrofon: kapalı", 34);
        mikrofonD.Click += (_, _) => MikrofonDegistir();
        kameraD = T.Ikincil("Kamera: kapalı", 34);
        kameraD.Margin = new Thickness(8, 0, 0, 0);
        kameraD.Click += async (_, _) => await KameraDegistir();
        dugmeler.Children.Add(mikrofonD);
        dugmeler.Children.Add(kameraD);
        yigin.Children.Add(dugmeler);

        var sesSatiri = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var sesYazi = T.Metin("Hoparlör  ", 12, renk: T.Soluk);
        sesSatiri.Children.Add(sesYazi);
        sesSatiri.Children.Add(ses);
        ses.ValueChanged += (_, _) => { if (hoparlor != null) hoparlor.Seviye = ses.Value; };
        yigin.Children.Add(sesSatiri);
        bilgi.Margin = new Thickness(0, 8, 0, 0);
        yigin.Children.Add(bilgi);
        Child = yigin;

        saat.Tick += (_, _) => { if (SureDoldu()) { Durdur(); DurumGonder(); } };
    }

    /// <summary>Ücretsiz sürümde görüşmenin ilk açılışından bu yana süre doldu mu; dolduysa iletisi gösterilir.</summary>
    bool SureDoldu()
    {
        if (Lisans.Lisansli || baslangic is not { } b || DateTime.Now - b < TimeSpan.FromMinutes(Lisans.UcretsizGorusmeDakika)) return false;
        bilgi.Text = $"Ücretsiz sürümde görüşme {Lisans.UcretsizGorusmeDakika} dakika sürer. Kesintisiz görüşme için lisans alabilirsiniz.";
        return true;
    }

    bool Baslayabilir()
    {
        if (SureDoldu()) return false;
        baslangic ??= DateTime.Now;
        saat.Start();
        bilgi.Text = "";
        return true;
    }

    void MikrofonDegistir()
    {
        if (mikrofon != null) { mikrofon.Dispose(); mikrofon = null; }
        else if (Baslayabilir())
        {
            mikrofon = new Mikrofon();
            mikrofon.Parca += p => _ = baglanti.Gonder(Tip.Ses, p);
            if (!mikrofon.Baslat()) { mikrofon.Dispose(); mikrofon = null; bilgi.Text = "Mikrofon açılamadı."; }
        }
        DurumGonder();
    }

    async Task KameraDegistir()
    {
        if (kamera != null) { kamera.Dispose(); kamera = null; }
        else if (Baslayabilir())
        {
            kameraD.IsEnabled = false;
            kamera = new Kamera();
            kamera.Kare += k => _ = baglanti.Gonder(Tip.Kamera, k);
            if (await kamera.BaslatAsync() is { } hata) { kamera.Dispose(); kamera = null; bilgi.Text = hata; }
            kameraD.IsEnabled = true;
        }
        DurumGonder();
    }

    void DurumGonder()
    {
        mikrofonD.Content = mikrofon != null ? "Mikrofon: açık" : "Mikrofon: kapalı";
        kameraD.Content = kamera != null ? "Kamera: açık" : "Kamera: kapalı";
        _ = baglanti.Gonder(Tip.MedyaDurum, Cerceve.Json(new MedyaMsg(mikrofon != null, kamera != null)));
    }

    /// <summary>Karşıdan gelen Ses, Kamera ve MedyaDurum (arayüz iş parçacığında).</summary>
    public void Isle(Tip t, byte[] v)
    {
        switch (t)
        {
            case Tip.Ses:
                if (hoparlor == null)
                {
                    hoparlor = new Hoparlor { Seviye = ses.Value };
                    hoparlor.Baslat();
                }
                hoparlor.Cal(v);
                break;
            case Tip.Kamera:
                try { karsiKamera.Source = BitmapFrame.Create(new MemoryStream(v), BitmapCreateOptions.None, BitmapCacheOption.OnLoad); }
                catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException) { }
                break;
            case Tip.MedyaDurum:
                var m = Cerceve.Coz<MedyaMsg>(v);
                karsiDurum.Text = $"Karşı taraf: mikrofon {(m.Mikrofon ? "açık" : "kapalı")}, kamera {(m.Kamera ? "açık" : "kapalı")}";
                if (!m.Kamera) karsiKamera.Source = null;
                if (m.Mikrofon || m.Kamera) MedyaGeldi?.Invoke();
                break;
        }
    }

    void Durdur()
    {
        saat.Stop();
        mikrofon?.Dispose(); mikrofon = null;
        kamera?.Dispose(); kamera = null;
    }

    public void Kapat()
    {
        Durdur();
        hoparlor?.Dispose(); hoparlor = null;
    }
}
