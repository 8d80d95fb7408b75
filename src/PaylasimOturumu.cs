using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace IxriRa.Destek;

/// <summary>Paylaşan taraf: ekranı değişen karolarla yayınlar; izleyenin fare, klavye, sohbet,
/// dosya, kalem ve yeniden başlatma isteklerini verilen izinlerle yerine getirir. Oturum boyunca
/// ekranın üstündeki kırmızı şerit kimin bağlı olduğunu gösterir.</summary>
internal sealed class PaylasimOturumu
{
    readonly Baglanti baglanti;
    readonly EslestiMsg es;
    readonly EkranYayini yayin = new();
    readonly CancellationTokenSource durdur = new();
    readonly DosyaAktarim alici = new();
    readonly SohbetKutusu sohbet;
    readonly GorusmePaneli gorusme;
    readonly PanoEsitleyici pano;
    readonly Window serit, yan;
    Window? cizim;
    readonly Canvas tuval = new();
    bool kapandi;

    public event Action? Bitti;

    public PaylasimOturumu(Baglanti b, EslestiMsg e)
    {
        baglanti = b; es = e;
        sohbet = new SohbetKutusu(e.Dosya);
        sohbet.MesajGonder += m => _ = baglanti.Gonder(Tip.Sohbet, Cerceve.Json(new SohbetMsg(m)));
        sohbet.DosyaGonderIste += DosyaSec;
        gorusme = new GorusmePaneli(b) { Visibility = Visibility.Collapsed };
        gorusme.MedyaGeldi += GorusmeAc;
        pano = new PanoEsitleyici(m => baglanti.Gonder(Tip.Pano, Cerceve.Json(new PanoMsg(m)))) { Acik = e.Kontrol };
        alici.Geldi += (gecici, ad, boy, hedef) =>
        {
            // Dosya yöneticisinden gelen istenen klasöre gider; sohbetten geleni kullanıcı kaydeder ya da reddeder.
            if (hedef != null) DosyaIslem.Yerlestir(gecici, ad, hedef);
            else { sohbet.DosyaGeldi(gecici, ad, boy); yan!.Show(); }
        };

        // Sohbet ve görüşme aynı yan pencerede.
        var yanKok = new DockPanel();
        DockPanel.SetDock(gorusme, Dock.Top);
        yanKok.Children.Add(gorusme);
        yanKok.Children.Add(sohbet);
        yan = new Window { Content = yanKok, Topmost = true, ShowInTaskbar = false };
        T.PencereAyarla(yan, "Sohbet — IxriRa Destek", 340, 600);
        yan.Closing += (_, a) => { if (!kapandi) { a.Cancel = true; yan.Hide(); } };

        serit = Serit();
    }

    Window Serit()
    {
        var satir = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 5, 8, 5) };
        satir.Children.Add(T.Metin($"{es.KarsiAd} ({Profil.IdBicim(es.KarsiId)}) bu bilgisayara bağlı" +
            (es.Kontrol ? " · fare ve klavyeyi kullanabilir" : " · yalnız ekranı görüyor"), 13, true, Brushes.White));
        var sohbetD = T.Dugme("Sohbet", Brushes.Transparent, Brushes.White, 28);
        sohbetD.Click += (_, _) => yan.Show();
        var gorusmeD = T.Dugme("Görüşme", Brushes.Transparent, Brushes.White, 28);
        gorusmeD.Click += (_, _) => GorusmeAc();
        var kes = T.Dugme("Bağlantıyı kes", Brushes.Transparent, Brushes.White, 28);
        kes.Click += (_, _) => Kapat(true);
        foreach (var d in new[] { sohbetD, gorusmeD, kes })
        {
            d.Margin = new Thickness(10, 0, 0, 0);
            satir.Children.Add(d);
        }
        var w = new Window
        {
            Content = satir, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight, Topmost = true, ShowInTaskbar = false,
            ShowActivated = false, Background = T.Kirmizi, Top = 0,
        };
        w.Loaded += (_, _) => w.Left = (SystemParameters.PrimaryScreenWidth - w.ActualWidth) / 2;
        w.Closing += (_, a) => a.Cancel = !kapandi;
        return w;
    }

    void GorusmeAc()
    {
        gorusme.Visibility = Visibility.Visible;
        yan.Show();
    }

    public void Baslat()
    {
        serit.Show();
        yayin.Ayarla(yayin.Ekran, Veri.Ayar().VarsayilanKalite);
        BilgiGonder();
        var iptal = durdur.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!iptal.IsCancellationRequested)
                {
                    byte[]? kare = null;
                    // Güvenli masaüstü (UAC, kilit ekranı) yakalanamaz; biraz sonra yeniden denenir.
                    try { lock (yayin) kare = yayin.Yakala(); }
                    catch (ExternalException ex) { Profil.Gunluk("Ekran yakalanamadı: " + ex.Message); await Task.Delay(500); }
                    if (kare != null && !await baglanti.Gonder(Tip.KareParca, kare)) break;
                    await Task.Delay(kare == null ? 60 : 20);
                }
            }
            finally { lock (yayin) yayin.Dispose(); }
        });
    }

    void BilgiGonder() =>
        _ = baglanti.Gonder(Tip.EkranBilgi, Cerceve.Json(new EkranBilgiMsg(EkranYayini.EkranAdlari(), yayin.Ekran, yayin.Kalite)));

    /// <summary>İzleyenden gelen oturum çerçevesi (arayüz iş parçacığında).</summary>
    public void Isle(Tip t, byte[] v)
    {
        if (kapandi) return;
        switch (t)
        {
            case Tip.EkranAyar:
                var ayar = Cerceve.Coz<EkranAyarMsg>(v);
                lock (yayin) yayin.Ayarla(ayar.Ekran, ayar.Kalite);
                BilgiGonder();
                break;
            case Tip.Fare when es.Kontrol: Girdi.Fare(Cerceve.Coz<FareMsg>(v), yayin.Alan); break;
            case Tip.Klavye when es.Kontrol: Girdi.Klavye(Cerceve.Coz<KlavyeMsg>(v)); break;
            case Tip.Kisayol when es.Kontrol: Girdi.Kisayol(Cerceve.Coz<KisayolMsg>(v).Tuslar); break;
            case Tip.Sohbet:
                sohbet.Ekle(Cerceve.Coz<SohbetMsg>(v).Metin, false);
                yan.Show();
                break;
            case Tip.DosyaBasla or Tip.DosyaParca or Tip.DosyaBitti when es.Dosya: alici.Isle(t, v); break;
            case Tip.DosyaListeIste when es.Dosya:
                var yol = Cerceve.Coz<DosyaListeIsteMsg>(v).Yol;
                _ = Task.Run(() => baglanti.Gonder(Tip.DosyaListe, Cerceve.Json(DosyaIslem.Listele(yol))));
                break;
            case Tip.DosyaIndirIste when es.Dosya:
                var m = Cerceve.Coz<DosyaMsg>(v);
                _ = Task.Run(async () =>
                {
                    try { await DosyaAktarim.GonderAsync(baglanti, m.Ad, _ => { }, m.Hedef); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Profil.Gunluk("İndirme gönderilemedi: " + ex.Message); }
                });
                break;
            case Tip.Pano when es.Kontrol: pano.Geldi(Cerceve.Coz<PanoMsg>(v).Metin); break;
            case Tip.Ses or Tip.Kamera or Tip.MedyaDurum: gorusme.Isle(t, v); break;
            case Tip.Cizim: Ciz(Cerceve.Coz<CizimMsg>(v)); break;
            case Tip.YenidenBaslat when es.Kontrol:
                Process.Start(new ProcessStartInfo("shutdown", "/r /t 10") { CreateNoWindow = true, UseShellExecute = false });
                break;
        }
    }

    /// <summary>Kalem çizgisi yayınlanan alanın üstünde, tıklamaları geçiren saydam pencerede 8 sn durur.</summary>
    void Ciz(CizimMsg m)
    {
        if (cizim == null)
        {
            cizim = new Window
            {
                Content = tuval, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false, ShowActivated = false,
            };
            cizim.SourceInitialized += (_, _) =>
            {
                var h = new WindowInteropHelper(cizim).Handle;
                // WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE: fare tıklamaları alttaki pencerelere gider.
                SetWindowLong(h, -20, GetWindowLong(h, -20) | 0x20 | 0x80 | 0x08000000);
            };
            cizim.Show();
        }
        // Yayınlanan alan piksel; pencere konumu aygıttan bağımsız birimde.
        var olcek = VisualTreeHelper.GetDpi(cizim);
        var alan = yayin.Alan;
        cizim.Left = alan.Left / olcek.DpiScaleX; cizim.Top = alan.Top / olcek.DpiScaleY;
        cizim.Width = alan.Width / olcek.DpiScaleX; cizim.Height = alan.Height / olcek.DpiScaleY;
        if (m.Temizle) { tuval.Children.Clear(); return; }

        Brush renk;
        try { renk = (Brush)new BrushConverter().ConvertFromString(m.Renk)!; }
        catch (FormatException) { renk = Brushes.Red; }
        var cizgi = new Polyline
        {
            Stroke = renk, StrokeThickness = 4, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        };
        for (var i = 0; i + 1 < m.Noktalar.Length; i += 2)
            cizgi.Points.Add(new Point(m.Noktalar[i] * cizim.Width, m.Noktalar[i + 1] * cizim.Height));
        tuval.Children.Add(cizgi);
        var saat = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        saat.Tick += (_, _) => { saat.Stop(); tuval.Children.Remove(cizgi); };
        saat.Start();
    }

    [DllImport("user32.dll")] static extern int GetWindowLong(nint h, int yer);
    [DllImport("user32.dll")] static extern int SetWindowLong(nint h, int yer, int deger);

    async void DosyaSec()
    {
        var d = new Microsoft.Win32.OpenFileDialog { Title = "Gönderilecek dosyayı seçin" };
        if (d.ShowDialog(yan) != true) return;
        string ad = System.IO.Path.GetFileName(d.FileName);
        sohbet.Bilgi(ad + " gönderiliyor…");
        bool ok = await Task.Run(() => DosyaAktarim.GonderAsync(baglanti, d.FileName, _ => { }));
        sohbet.Bilgi(ok ? ad + " gönderildi, karşı taraf onaylayınca kaydedilir" : ad + " gönderilemedi");
    }

    /// <summary>Bir kez çalışır: yayını durdurur, pencereleri kapatır; bildir ise karşıya Bitir gider.</summary>
    public void Kapat(bool bildir = false)
    {
        if (kapandi) return;
        kapandi = true;
        durdur.Cancel();
        gorusme.Kapat();
        pano.Durdur();
        alici.Temizle();
        serit.Close();
        yan.Close();
        cizim?.Close();
        if (bildir) _ = baglanti.Gonder(Tip.Bitir, []);
        Bitti?.Invoke();
    }

    /// <summary>İzleyenin fare ve klavyesi SendInput ile bu bilgisayarda uygulanır.</summary>
    static class Girdi
    {
        [StructLayout(LayoutKind.Sequential)] struct Kayit { public int Tur; public Birlik U; }
        [StructLayout(LayoutKind.Explicit)] struct Birlik { [FieldOffset(0)] public FareG Fare; [FieldOffset(0)] public TusG Tus; }
        [StructLayout(LayoutKind.Sequential)] struct FareG { public int X, Y, Veri; public uint Bayrak, Zaman; public nint Ek; }
        [StructLayout(LayoutKind.Sequential)] struct TusG { public ushort Vk, Tarama; public uint Bayrak, Zaman; public nint Ek; }

        [DllImport("user32.dll")] static extern uint SendInput(uint n, Kayit[] g, int boy);

        static void Gonder(Kayit[] g) => SendInput((uint)g.Length, g, Marshal.SizeOf<Kayit>());

        /// <summary>X/Y yayınlanan alanın 0..1 kesri; Olay 0 hareket, 1/2 sol, 3/4 sağ, 6/7 orta bas/bırak, 5 tekerlek.</summary>
        public static void Fare(FareMsg m, System.Drawing.Rectangle alan)
        {
            var masaustu = System.Windows.Forms.SystemInformation.VirtualScreen;
            double x = alan.Left + m.X * (alan.Width - 1), y = alan.Top + m.Y * (alan.Height - 1);
            // MOVE | VIRTUALDESK | ABSOLUTE ve düğme ya da tekerlek bayrağı
            uint bayrak = 0x0001 | 0x4000 | 0x8000 | m.Olay switch
            {
                1 => 0x0002u, 2 => 0x0004u, 3 => 0x0008u, 4 => 0x0010u, 6 => 0x0020u, 7 => 0x0040u, 5 => 0x0800u, _ => 0u,
            };
            Gonder([new Kayit { Tur = 0, U = new Birlik { Fare = new FareG
            {
                X = (int)((x - masaustu.Left) * 65535 / Math.Max(1, masaustu.Width - 1)),
                Y = (int)((y - masaustu.Top) * 65535 / Math.Max(1, masaustu.Height - 1)),
                Veri = m.Olay == 5 ? m.Teker : 0,
                Bayrak = bayrak,
            } } }]);
        }

        // Ok, Home/End, Insert/Delete, Win ve sağ Ctrl/Alt "genişletilmiş" tuşlardır.
        static Kayit Tus(ushort vk, bool basildi) => new()
        {
            Tur = 1,
            U = new Birlik { Tus = new TusG { Vk = vk, Bayrak = (basildi ? 0u : 0x0002u) | (vk is >= 0x21 and <= 0x2E or 0x5B or 0x5C or 0x5D or 0x6F or 0x90 or 0xA3 or 0xA5 ? 0x0001u : 0u) } },
        };

        public static void Klavye(KlavyeMsg m) => Gonder([Tus(m.Vk, m.Basildi)]);

        /// <summary>Tuşlar sırayla basılır, ters sırayla bırakılır.</summary>
        public static void Kisayol(ushort[] tuslar) =>
            Gonder([.. tuslar.Select(t => Tus(t, true)), .. Enumerable.Reverse(tuslar).Select(t => Tus(t, false))]);
    }
}
