using System.Windows;
using System.Windows.Controls;

namespace IxriRa.Destek;

/// <summary>Lisans penceresi: makine kodu, lisans durumu, anahtar ya da aktivasyon kodu girişi,
/// satın alma ve lisansı kaldırma. Denetimin tamamı <see cref="Lisans"/>'tadır.</summary>
internal sealed class LisansPenceresi : Window
{
    readonly StackPanel durum = new();
    readonly TextBox kod = T.Giris("SZL1-… lisans anahtarı ya da aktivasyon kodu", 14);
    readonly TextBlock sonuc = T.Metin("", 12, renk: T.Soluk);

    public LisansPenceresi()
    {
        T.PencereAyarla(this, "Lisans — IxriRa Destek", 560, 600);
        ResizeMode = ResizeMode.NoResize;
        var yigin = new StackPanel { Margin = new Thickness(24) };
        yigin.Children.Add(T.Metin("IxriRa Destek lisansı", 20, true));

        var makine = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        var kopyala = T.Ikincil("Kopyala", 36);
        kopyala.Margin = new Thickness(10, 0, 0, 0);
        kopyala.Click += (_, _) => Clipboard.SetText(Lisans.MakineKodu);
        DockPanel.SetDock(kopyala, Dock.Right);
        makine.Children.Add(kopyala);
        var makineKodu = T.Giris("", 16);
        makineKodu.Text = Lisans.MakineKodu;
        makineKodu.IsReadOnly = true;
        makine.Children.Add(makineKodu);
        yigin.Children.Add(Bolum("BU BİLGİSAYARIN MAKİNE KODU", makine));

        durum.Margin = new Thickness(0, 14, 0, 0);
        yigin.Children.Add(durum);

        var gir = T.Dugme("Etkinleştir", null, null, 40);
        gir.Margin = new Thickness(0, 10, 0, 0);
        gir.HorizontalAlignment = HorizontalAlignment.Left;
        gir.Click += async (_, _) =>
        {
            gir.IsEnabled = false;
            sonuc.Foreground = T.Soluk;
            sonuc.Text = "Denetleniyor…";
            var s = await Lisans.KodGonder(kod.Text);
            sonuc.Foreground = s.Ok ? T.AcikYesil : T.Sari;
            sonuc.Text = s.Mesaj ?? "";
            if (s.Ok) kod.Clear();
            gir.IsEnabled = true;
        };
        sonuc.Margin = new Thickness(0, 8, 0, 0);
        var giris = new StackPanel();
        giris.Children.Add(kod);
        giris.Children.Add(gir);
        giris.Children.Add(sonuc);
        yigin.Children.Add(Bolum("LİSANS ANAHTARI YA DA AKTİVASYON KODU", giris));

        var alt = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        var satinAl = T.Dugme("Satın al", null, null, 40);
        satinAl.Click += (_, _) => Lisans.SatinAl();
        var kaldir = T.Ikincil("Lisansı kaldır", 40);
        kaldir.Margin = new Thickness(10, 0, 0, 0);
        kaldir.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "Bu bilgisayardaki lisans kaldırılsın mı?", "IxriRa Destek", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                Lisans.Kaldir();
        };
        alt.Children.Add(satinAl);
        alt.Children.Add(kaldir);
        yigin.Children.Add(alt);
        Content = yigin;

        void Degisti() => Dispatcher.Invoke(Yenile);
        Lisans.Degisti += Degisti;
        Closed += (_, _) => Lisans.Degisti -= Degisti;
        Yenile();
    }

    static StackPanel Bolum(string baslik, UIElement icerik)
    {
        var yigin = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        var b = T.Metin(baslik, 12, true, T.Soluk);
        b.Margin = new Thickness(0, 0, 0, 6);
        yigin.Children.Add(b);
        yigin.Children.Add(icerik);
        return yigin;
    }

    /// <summary>Lisansın durumu: geçerli, süresi dolmuş, geçersiz, bekleyen ya da reddedilen kod, ücretsiz sürüm.</summary>
    void Yenile()
    {
        durum.Children.Clear();
        if (Lisans.Gecerli is { } g)
            durum.Children.Add(T.Metin($"Lisanslı: {g.Ad} · No {g.No}" + (g.Bitis != null ? $" · {g.Bitis} tarihine kadar" : " · süresiz"), 14, true, T.AcikYesil));
        else
        {
            if (Lisans.SuresiDoldu is { } doldu) durum.Children.Add(T.Metin(doldu, 13, false, T.Sari));
            if (Lisans.Hata is { } hata) durum.Children.Add(T.Metin(hata, 13, false, T.Kirmizi));
            durum.Children.Add(T.Metin($"Ücretsiz sürüm: bağlantılar {Lisans.UcretsizDakika} dakikada, görüşmeler {Lisans.UcretsizGorusmeDakika} dakikada kesilir.", 13, false, T.Soluk));
        }
        if (Lisans.BekleyenKod is { } bekleyen)
        {
            var satir = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var vazgec = T.Ikincil("Vazgeç", 32);
            vazgec.Click += (_, _) => Lisans.KodVazgec();
            DockPanel.SetDock(vazgec, Dock.Right);
            satir.Children.Add(vazgec);
            satir.Children.Add(T.Metin($"{bekleyen} kodu bekleniyor: lisans hazırlanınca kendiliğinden etkinleşecek.", 13, false, T.Sari));
            durum.Children.Add(satir);
        }
        if (Lisans.Reddedilen is { } red)
            durum.Children.Add(T.Metin($"{red.Kod} kodu reddedildi: {red.Neden}", 13, false, T.Kirmizi));
    }
}
