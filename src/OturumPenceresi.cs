/*
 * Shows a remote machine's screen in a WPF window and forwards the viewer's mouse, keyboard,
 * shortcut and pen input over one Baglanti connection. The same window hosts the chat, call,
 * clipboard and file-transfer panels. Incoming messages arrive through Isle, which decodes each
 * type and sends it to its consumer. Screen tiles are painted into one shared WriteableBitmap on
 * the UI thread. A one-second timer refreshes elapsed time and frame rate and closes unlicensed
 * sessions after twenty minutes. Kapat tears the session down once, whether it starts from the
 * window closing or from an outside call.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace IxriRa.Destek;

/// <summary>Müşteri makinesinin ekranı — Uzak Masaüstü benzeri pencere.</summary>
sealed class OturumPenceresi : Window
{
    readonly Baglanti baglanti;
    /// <summary>
    /// Pairing result whose Kontrol and Dosya flags gate control, shortcut, clipboard and file
    /// features throughout the window.
    /// </summary>
    readonly EslestiMsg es;
    readonly Image ekran;
    /// <summary>
    /// Null until the first tile batch arrives; replaced with a new, blank bitmap whenever the
    /// incoming frame size changes.
    /// </summary>
    WriteableBitmap? tuval;
    readonly TextBlock bilgi;
    readonly TextBlock sinir;                         // ücretsiz sınırı
    readonly SohbetKutusu sohbet;
    readonly GorusmePaneli gorusme;
    readonly PanoEsitleyici pano;
    readonly DockPanel sag;                           // sohbet + görüşme aynı çekmecede
    /// <summary>
    /// At most one file manager window exists; the reference is cleared when it closes so the next
    /// click creates a fresh one.
    /// </summary>
    DosyaYoneticisi? yonetici;
    readonly DosyaAktarim alici = new();
    /// <summary>
    /// Starts from the customer's permission; while false, Fare and Tus send nothing.
    /// </summary>
    bool kontrolAcik;
    bool kalem;
    /// <summary>
    /// Flat list of normalized x,y values, so each point takes two entries; null whenever no stroke
    /// is in progress.
    /// </summary>
    List<double>? cizgi;                              // işaretlenen nokta dizisi
    /// <summary>
    /// Counts list entries, not points, already sent for the current stroke.
    /// </summary>
    int gonderilen;                                   // henüz iletilmemiş ilk nokta
    readonly DispatcherTimer saat = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DateTime baslangic = DateTime.Now;
    /// <summary>
    /// Throttles mouse traffic: moves go out at most every 15 ms in control mode and pen chunks at
    /// most every 60 ms.
    /// </summary>
    readonly System.Diagnostics.Stopwatch hareketSaati = System.Diagnostics.Stopwatch.StartNew();
    bool kapandi;                                     // bağlantı koptu mesajı
    bool pencereKapandi;                              // pencere artık kapalı mı
    public string? KapanisNedeni { get; private set; }
    EkranBilgiMsg? ekranBilgi;
    WindowState oncekiDurum;
    /// <summary>
    /// kareSayisi counts decoded tile messages; each second it is moved into sonFps and reset.
    /// </summary>
    int kareSayisi, sonFps;
    /// <summary>
    /// The array index is the quality number sent in EkranAyarMsg and compared with
    /// EkranBilgiMsg.Kalite.
    /// </summary>
    static readonly string[] KaliteAdlari = ["En iyi görüntü", "Dengeli", "En hızlı (yavaş internet)"];
    /// <summary>
    /// Each entry pairs a menu label with the virtual-key codes sent together in one KisayolMsg.
    /// </summary>
    static readonly (string ad, ushort[] tuslar)[] Kisayollar =
    [
        ("Görev Yöneticisi (Ctrl+Shift+Esc)", [0x11, 0x10, 0x1B]),
        ("Başlat menüsü (Win)", [0x5B]),
        ("Pencere değiştir (Alt+Tab)", [0x12, 0x09]),
        ("Çalıştır (Win+R)", [0x5B, 0x52]),
        ("Masaüstünü göster (Win+D)", [0x5B, 0x44]),
        ("Dosya Gezgini (Win+E)", [0x5B, 0x45]),
        ("Ayarlar (Win+I)", [0x5B, 0x49]),
        ("Pencereyi kapat (Alt+F4)", [0x12, 0x73]),
        ("Ekran görüntüsü aracı (Win+Shift+S)", [0x5B, 0x10, 0x53]),
        ("Bilgisayarı kilitle (Win+L)", [0x5B, 0x4C]),
    ];

    /// <summary>
    /// Callback handed to PanoEsitleyici for sending local clipboard text; it returns the result of
    /// the send.
    /// </summary>
    async Task<bool> PanoGonder(string m) =>
        await baglanti.Gonder(Tip.Pano, Cerceve.Json(new PanoMsg(m)));

    /// <summary>
    /// The shared right drawer stays visible while either the chat or the call panel is visible.
    /// </summary>
    void SagGuncelle() =>
        sag.Visibility = sohbet.Visibility == Visibility.Visible || gorusme.Visibility == Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;

    public OturumPenceresi(Baglanti b, EslestiMsg e)
    {
        // kontrolAcik takes its initial value from the permission the customer granted.
        baglanti = b; es = e; kontrolAcik = e.Kontrol;
        T.PencereAyarla(this, $"{e.KarsiAd} ({Profil.IdBicim(e.KarsiId)}) — IxriRa Destek", 1280, 800);
        WindowState = WindowState.Maximized;

        ekran = new Image
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Arrow,
        };
        bilgi = T.Metin("", 12, renk: T.Soluk);
        sinir = T.Metin("", 11, kalin: true, renk: T.Sari);

        sohbet = new SohbetKutusu(e.Dosya) { Visibility = Visibility.Collapsed };
        // Clipboard syncing is switched on only when the customer allowed control.
        pano = new PanoEsitleyici(PanoGonder) { Acik = e.Kontrol };
        gorusme = new GorusmePaneli(b) { Visibility = Visibility.Collapsed };
        // İkisi de DockPanel.LastChildFill ile Grid'in kalanını kaplar; birlikte
        // açılınca üsttekini diğerini örterek kapatıyordu — bu yüzden tek kapta.
        sag = new DockPanel { Width = 330, Visibility = Visibility.Collapsed, Background = T.Panel };
        // Watching the Visibility property through its descriptor catches changes made anywhere,
        // such as incoming chat or MedyaGeldi. The drawer then follows without each caller having
        // to call SagGuncelle.
        var yenile = System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(VisibilityProperty, typeof(UIElement));
        EventHandler sagDegisti = (_, _) => SagGuncelle();
        yenile.AddValueChanged(sohbet, sagDegisti);
        yenile.AddValueChanged(gorusme, sagDegisti);
        // The descriptor's table holds the handlers; removing them on close lets the window go.
        Closed += (_, _) => { yenile.RemoveValueChanged(sohbet, sagDegisti); yenile.RemoveValueChanged(gorusme, sagDegisti); };
        gorusme.MedyaGeldi += () => gorusme.Visibility = Visibility.Visible;
        sohbet.MesajGonder += m => _ = baglanti.Gonder(Tip.Sohbet, Cerceve.Json(new SohbetMsg(m)));
        sohbet.DosyaGonderIste += DosyaSec;
        // The handler posts its work to the dispatcher so the chat and file manager are touched
        // only on the UI thread.
        alici.Geldi += (yol, ad, boy, hedef) => Dispatcher.BeginInvoke(() =>
        {
            // Hedef varsa otomatik indirmedir; sohbete eklenmez.
            if (hedef != null && yonetici != null && yonetici.IndirmeGeldi(yol, ad, hedef)) return;
            // Reached when there is no target or no manager, or when the manager does not claim
            // the download.
            sohbet.DosyaGeldi(yol, ad, boy);
            sohbet.Visibility = Visibility.Visible;
        });

        var d = new DockPanel();
        var ust = UstCubuk();
        DockPanel.SetDock(ust, Dock.Top);
        d.Children.Add(ust);
        // The call panel is docked on top and added first, so the chat box, as the last child,
        // fills the remaining height.
        DockPanel.SetDock(gorusme, Dock.Top);
        sag.Children.Add(gorusme);
        sag.Children.Add(sohbet);
        DockPanel.SetDock(sag, Dock.Right);
        d.Children.Add(sag);

        // ClipToBounds keeps the scaled screen image inside the grid.
        var izgara = new Grid { Background = Brushes.Black, ClipToBounds = true };
        izgara.Children.Add(ekran);
        var bekle = T.Metin("Ekran görüntüsü bekleniyor…", 14, renk: T.Soluk);
        bekle.HorizontalAlignment = HorizontalAlignment.Center;
        // The placeholder is inserted beneath the image, so the picture covers it once frames
        // arrive.
        izgara.Children.Insert(0, bekle);
        d.Children.Add(izgara);
        Content = d;

        ekran.MouseMove += (_, a) =>
        {
            // In pen mode every move is collected but sent at most every 60 ms; otherwise moves
            // are forwarded as event 0 at most every 15 ms.
            if (kalem) { if (cizgi != null) { CizgiyeEkle(a); if (hareketSaati.ElapsedMilliseconds >= 60) { hareketSaati.Restart(); CizgiGonder(false); } } }
            else if (hareketSaati.ElapsedMilliseconds >= 15) { hareketSaati.Restart(); Fare(0, a); }
        };
        ekran.MouseDown += (_, a) =>
        {
            // In pen mode only the left button starts a stroke; capturing the mouse makes MouseUp
            // arrive even when released outside the image.
            if (kalem) { if (a.ChangedButton == MouseButton.Left) { cizgi = []; CizgiyeEkle(a); ekran.CaptureMouse(); } a.Handled = true; return; }
            // Taking focus pulls keyboard focus off a chat TextBox, so later keys are forwarded by
            // Tus instead of staying local.
            ekran.Focus();
            // Event codes are left 1/2, right 3/4, middle 6/7, wheel 5 and move 0 (down/up pairs);
            // 255 marks other buttons, and Fare drops it.
            Fare(a.ChangedButton == MouseButton.Left ? 1 : a.ChangedButton == MouseButton.Right ? 3 : a.ChangedButton == MouseButton.Middle ? 6 : 255, a);
            a.Handled = true;
        };
        ekran.MouseUp += (_, a) =>
        {
            // Releasing the button adds the last point and sends the final chunk with bitti set,
            // which clears the stroke.
            if (kalem) { if (cizgi != null) { CizgiyeEkle(a); CizgiGonder(true); ekran.ReleaseMouseCapture(); } a.Handled = true; return; }
            Fare(a.ChangedButton == MouseButton.Left ? 2 : a.ChangedButton == MouseButton.Right ? 4 : a.ChangedButton == MouseButton.Middle ? 7 : 255, a);
            a.Handled = true;
        };
        ekran.MouseWheel += (_, a) => Fare(5, a, a.Delta);
        // Preview events on the window see keys before child controls can handle them.
        PreviewKeyDown += (_, a) => Tus(a, true);
        PreviewKeyUp += (_, a) => Tus(a, false);
        saat.Tick += (_, _) => Saniye();
        saat.Start();
        // Called once at once so the time and limit labels are filled before the first tick.
        Saniye();
        // pencereKapandi is set first so Kapat does not call Close again on a window that is
        // already closing.
        Closed += (_, _) => { pencereKapandi = true; Kapat(true, null); };
    }

    /// <summary>
    /// Builds the top bar: the peer's name and ID with status lines on the left, and feature
    /// buttons plus the disconnect button on the right.
    /// </summary>
    Border UstCubuk()
    {
        var iki = new DockPanel { LastChildFill = false };
        var solUst = new StackPanel { Orientation = Orientation.Horizontal };
        var yesil = T.Nokta(T.Yesil, 10);
        yesil.Margin = new Thickness(0, 0, 10, 0);
        solUst.Children.Add(yesil);
        var sol = new StackPanel();
        sol.Children.Add(T.Metin(es.KarsiAd + "  ·  " + Profil.IdBicim(es.KarsiId), 14, kalin: true));
        sol.Children.Add(bilgi);
        solUst.Children.Add(sol);
        sol.Children.Add(sinir);
        DockPanel.SetDock(solUst, Dock.Left);
        iki.Children.Add(solUst);

        var sag = new StackPanel { Orientation = Orientation.Horizontal };
        var kontrol = T.Ikincil(KontrolYazi());
        kontrol.IsEnabled = es.Kontrol;
        kontrol.ToolTip = es.Kontrol ? null : "Müşteri fare ve klavye izni vermedi";
        // The toggle only flips kontrolAcik; the button is disabled without permission, so control
        // cannot be switched on then.
        kontrol.Click += (_, _) => { kontrolAcik = !kontrolAcik; kontrol.Content = KontrolYazi(); };

        var dosyaD = T.Ikincil("Dosyalar");
        dosyaD.IsEnabled = es.Dosya;
        dosyaD.ToolTip = es.Dosya ? "İki bölmeli dosya aktarımı" : "Müşteri dosya izni vermedi";
        // Opens the file manager once and later clicks only bring it forward.
        dosyaD.Click += (_, _) =>
        {
            if (yonetici == null)
            {
                yonetici = new DosyaYoneticisi(baglanti, es.KarsiAd) { Owner = this };
                yonetici.Closed += (_, _) => yonetici = null;
                yonetici.Show();
            }
            else yonetici.Activate();
        };
        var goruntuD = T.Ikincil("Görüntü ▾");
        goruntuD.Click += (_, _) => GoruntuMenusu(goruntuD);
        var tuslarD = T.Ikincil("Tuşlar ▾");
        tuslarD.IsEnabled = es.Kontrol;
        tuslarD.Click += (_, _) => TusMenusu(tuslarD);
        var kalemD = T.Ikincil("Kalem");
        kalemD.ToolTip = "Müşterinin ekranına çizerek gösterin (8 sn sonra silinir)";
        kalemD.Click += (_, _) =>
        {
            kalem = !kalem;
            // A translucent red background marks pen mode as active.
            kalemD.Background = kalem ? new SolidColorBrush(Color.FromArgb(70, 239, 68, 68)) : Brushes.Transparent;
            ekran.Cursor = kalem ? Cursors.Pen : Cursors.Arrow;
        };
        var tam = T.Ikincil("Tam ekran");
        tam.ToolTip = "Tam ekran (F11)";
        tam.Click += (_, _) => TamEkran();
        var gorusmeD = T.Ikincil("Görüşme");
        // Changing the panel's Visibility triggers SagGuncelle through the descriptor hook, so the
        // drawer opens or closes with it.
        gorusmeD.Click += (_, _) => gorusme.Visibility = gorusme.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        var sohbetD = T.Ikincil("Sohbet");
        sohbetD.Click += (_, _) => sohbet.Visibility = sohbet.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        var kes = T.Dugme("Bağlantıyı kes", T.Kirmizi, null);
        foreach (var e in new[] { goruntuD, tuslarD, kalemD, tam, kontrol, dosyaD, gorusmeD, sohbetD })
        { e.Margin = new Thickness(0, 0, 8, 0); sag.Children.Add(e); }
        kes.Margin = new Thickness(8, 0, 0, 0);
        kes.Click += (_, _) => Close();
        sag.Children.Add(kes);
        DockPanel.SetDock(sag, Dock.Right);
        iki.Children.Add(sag);

        var cubuk = new Border { Background = T.Ray, BorderBrush = T.Cizgi, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(16, 10, 16, 10) };
        cubuk.Child = iki;
        return cubuk;
    }

    /// <summary>Hangi ekran + kalite: karşı tarafta çoklu ekran olabilir.</summary>
    void GoruntuMenusu(Button d)
    {
        var m = new ContextMenu();
        // A local snapshot keeps every menu item's lambda on the same screen info even if
        // ekranBilgi is replaced later.
        var bilgi = ekranBilgi;
        if (bilgi != null)
        {
            m.Items.Add(new MenuItem { Header = "EKRAN", IsEnabled = false });
            for (int i = 0; i < bilgi.Ekranlar.Length; i++)
            {
                int no = i;
                var mi = new MenuItem { Header = bilgi.Ekranlar[i], IsCheckable = true, IsChecked = bilgi.Secili == i };
                // Changing the screen keeps the current quality, and a quality item below keeps
                // the current screen.
                mi.Click += (_, _) => AyarGonder(no, bilgi.Kalite);
                m.Items.Add(mi);
            }
            if (bilgi.Ekranlar.Length > 1)
            {
                // The all-screens choice is sent as screen -1 and is offered only when there is
                // more than one screen.
                var hepsi = new MenuItem { Header = "Tüm ekranlar", IsCheckable = true, IsChecked = bilgi.Secili == -1 };
                hepsi.Click += (_, _) => AyarGonder(-1, bilgi.Kalite);
                m.Items.Add(hepsi);
            }
            m.Items.Add(new Separator());
            m.Items.Add(new MenuItem { Header = "KALİTE", IsEnabled = false });
            for (int i = 0; i < KaliteAdlari.Length; i++)
            {
                int no = i;
                var mi = new MenuItem { Header = KaliteAdlari[i], IsCheckable = true, IsChecked = bilgi.Kalite == i };
                mi.Click += (_, _) => AyarGonder(bilgi.Secili, no);
                m.Items.Add(mi);
            }
        }
        else m.Items.Add(new MenuItem { Header = "Ekran bilgisi bekleniyor…", IsEnabled = false });
        // Assigning the menu and setting IsOpen makes a left click show it under the button.
        d.ContextMenu = m;
        m.PlacementTarget = d;
        m.IsOpen = true;
    }

    /// <summary>
    /// Sends the screen and quality choice; the returned task is not awaited.
    /// </summary>
    void AyarGonder(int ekranNo, int kalite) =>
        baglanti.Gonder(Tip.EkranAyar, Cerceve.Json(new EkranAyarMsg(ekranNo, kalite)));

    void TusMenusu(Button d)
    {
        var m = new ContextMenu();
        foreach (var (ad, tuslar) in Kisayollar)
        {
            var mi = new MenuItem { Header = ad };
            mi.Click += (_, _) => baglanti.Gonder(Tip.Kisayol, Cerceve.Json(new KisayolMsg(tuslar)));
            m.Items.Add(mi);
        }
        m.Items.Add(new Separator());
        var temizle = new MenuItem { Header = "Ekrandaki çizimleri temizle" };
        // The clear request carries an empty point array with its third argument set to true.
        temizle.Click += (_, _) => baglanti.Gonder(Tip.Cizim, Cerceve.Json(new CizimMsg(Array.Empty<double>(), "", true)));
        m.Items.Add(temizle);
        var yeniden = new MenuItem { Header = "Bilgisayarı yeniden başlat…" };
        yeniden.Click += (_, _) =>
        {
            if (MessageBox.Show(this,
                "Karşı bilgisayar 10 saniye içinde yeniden başlatılacak. Açık, kaydedilmemiş işler kaybolabilir.\n\n" +
                "Karşıda gözetimsiz erişim ve \"Windows açılınca başlat\" açıksa, yeniden açıldıktan sonra rehberden tekrar bağlanabilirsiniz.\n\nDevam edilsin mi?",
                "Yeniden başlat", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                baglanti.Gonder(Tip.YenidenBaslat, []);
        };
        m.Items.Add(yeniden);
        m.Items.Add(new Separator());
        m.Items.Add(new MenuItem { Header = "Ctrl+Alt+Del Windows güvenliği gereği uzaktan gönderilemez;\nyerine Görev Yöneticisi'ni kullanın.", IsEnabled = false });
        d.ContextMenu = m;
        m.PlacementTarget = d;
        m.IsOpen = true;
    }

    /// <summary>
    /// Stores the point as a fraction of the rendered image size, so it does not depend on
    /// resolution. For example, (320,180) on a 640×360 image becomes 0.5, 0.5. Nothing is stored
    /// before the image has a layout width.
    /// </summary>
    void CizgiyeEkle(MouseEventArgs a)
    {
        if (cizgi == null || ekran.ActualWidth < 1) return;
        var p = a.GetPosition(ekran);
        cizgi.Add(Math.Clamp(p.X / ekran.ActualWidth, 0, 1));
        cizgi.Add(Math.Clamp(p.Y / ekran.ActualHeight, 0, 1));
    }

    /// <summary>Yeni noktalar + birer nokta geriden: parçalar birleşsin.
    /// Uzun çizgide geçmiş budanır, her gönderim baştan yapmak zorunda kalmaz.</summary>
    void CizgiGonder(bool bitti)
    {
        if (cizgi == null) return;
        // Stepping back two entries resends the last point, so consecutive chunks join up. For
        // example, with gonderilen 10 and 16 entries, entries 8 to 15 (four points) are sent.
        int geri = Math.Max(0, gonderilen - 2);
        // At least four entries, that is two points, are needed to draw a segment; smaller
        // remainders are not sent, but gonderilen still advances.
        if (cizgi.Count - geri >= 4)
            baglanti.Gonder(Tip.Cizim, Cerceve.Json(new CizimMsg(cizgi.GetRange(geri, cizgi.Count - geri).ToArray(), "#ef4444", false)));
        gonderilen = cizgi.Count;
        // A finished stroke clears the list, which stops MouseMove collecting. Past 1500 entries
        // (750 points), only the last point is kept, so the next chunk continues from it.
        if (bitti || cizgi.Count > 1500)
        {
            cizgi = bitti ? null : [cizgi[^2], cizgi[^1]];
            gonderilen = 0;
        }
    }

    void TamEkran()
    {
        // Passing through Normal before Maximized makes the maximize apply under the new border
        // style; leaving full screen restores the state saved in oncekiDurum.
        if (WindowStyle == WindowStyle.None) { WindowStyle = WindowStyle.SingleBorderWindow; WindowState = WindowState.Normal; WindowState = oncekiDurum; }
        else { oncekiDurum = WindowState; WindowStyle = WindowStyle.None; WindowState = WindowState.Normal; WindowState = WindowState.Maximized; }
    }

    string KontrolYazi() => kontrolAcik ? "Kontrol: açık" : "Kontrol: kapalı";

    void Saniye()
    {
        var sure = DateTime.Now - baslangic;
        // Tiles counted since the previous tick become the shown frames-per-second value.
        sonFps = kareSayisi; kareSayisi = 0;
        bilgi.Text = $"Süre {sure:hh\\:mm\\:ss}  ·  {sonFps} kare/sn";
        if (!Lisans.Lisansli)
        {
            // The free limit counts from window creation. For example, 19:30 elapsed shows 00:30
            // remaining.
            var kalan = TimeSpan.FromMinutes(20) - sure;
            if (kalan <= TimeSpan.Zero)
            { KapanisNedeni = $"Ücretsiz sürümde bağlantı {20} dakikada bir kesilir. Kesintisiz kullanım için lisans alabilirsiniz."; Close(); return; }
            sinir.Text = $"Ücretsiz sürüm: {kalan:mm\\:ss} sonra bağlantı kesilir";
        }
    }

    /// <summary>
    /// Tile batches use a synchronous Invoke at Render priority, so the caller waits until they are
    /// painted. Screen info and chat are posted with BeginInvoke, and the other types are passed
    /// straight to their handlers.
    /// </summary>
    public void Isle(Tip t, byte[] v)
    {
        switch (t)
        {
            case Tip.KareParca: Dispatcher.Invoke(() => KaroUygula(v), DispatcherPriority.Render); break;
            case Tip.EkranBilgi:
                var eb = Cerceve.Coz<EkranBilgiMsg>(v);
                Dispatcher.BeginInvoke(() => ekranBilgi = eb);
                break;
            case Tip.Sohbet:
                {
                    string m = Cerceve.Coz<SohbetMsg>(v).Metin;
                    Dispatcher.BeginInvoke(() => { sohbet.Ekle(m, false); sohbet.Visibility = Visibility.Visible; });
                }
                break;
            case Tip.Ses: case Tip.Kamera: case Tip.MedyaDurum: gorusme.Isle(t, v); break;
            // The list is dropped when no file manager window is open.
            case Tip.DosyaListe: yonetici?.UzakListe(Cerceve.Coz<DosyaListeMsg>(v)); break;
            case Tip.Pano: pano.Geldi(Cerceve.Coz<PanoMsg>(v).Metin); break;
            // File messages are ignored unless the customer granted file permission.
            case Tip.DosyaBasla or Tip.DosyaParca or Tip.DosyaBitti: if (es.Dosya) alici.Isle(t, v); break;
        }
    }

    /// <summary>
    /// The payload is three Int32 values (width, height, tile count). Each tile then has Int16 x,
    /// y, width and height, an Int32 length, and that many encoded image bytes.
    /// </summary>
    void KaroUygula(byte[] v)
    {
        try
        {
            using var m = new MemoryStream(v);
            using var r = new BinaryReader(m);
            int w = r.ReadInt32(), h = r.ReadInt32(), n = r.ReadInt32();
            // Frames with non-positive size, sides over 8192, or a negative tile count are dropped
            // whole.
            if (w <= 0 || h <= 0 || w > 8192 || h > 8192 || n < 0) return;
            if (tuval == null || tuval.PixelWidth != w || tuval.PixelHeight != h)
            {
                tuval = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
                ekran.Source = tuval;
            }
            for (int i = 0; i < n; i++)
            {
                int x = r.ReadInt16(), y = r.ReadInt16(), pw = r.ReadInt16(), ph = r.ReadInt16();
                int len = r.ReadInt32();
                var bytes = r.ReadBytes(len);
                // The tile bytes are already read before the bounds check, so skipping a bad tile
                // keeps the reader aligned with the next one.
                if (x < 0 || y < 0 || x + pw > w || y + ph > h) continue;
                var kare = BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // The decoded image is converted to Bgr32 to match the canvas, and it must match
                // the declared tile size.
                var conv = new FormatConvertedBitmap(kare, PixelFormats.Bgr32, null, 0);
                if (conv.PixelWidth != pw || conv.PixelHeight != ph) continue;
                // Four bytes per pixel; a 64×32 tile uses a 256-byte stride and 8192 bytes.
                var px = new byte[pw * ph * 4];
                conv.CopyPixels(px, pw * 4, 0);
                tuval.WritePixels(new Int32Rect(x, y, pw, ph), px, pw * 4, 0);
            }
            // Counts once per message, whatever the number of tiles.
            kareSayisi++;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or System.IO.FileFormatException or ArgumentException) { }
    }

    void Fare(int olay, MouseEventArgs a, int teker = 0)
    {
        // Nothing is sent when control is off, for unmapped buttons, before the first frame, or
        // before the image has layout.
        if (!kontrolAcik || olay == 255 || ekran.Source == null || ekran.ActualWidth < 1) return;
        var p = a.GetPosition(ekran);
        // Coordinates are normalized to 0..1 like the pen points; wheel events carry Delta in the
        // last field.
        var msg = new FareMsg((byte)olay,
            Math.Clamp(p.X / ekran.ActualWidth, 0, 1),
            Math.Clamp(p.Y / ekran.ActualHeight, 0, 1),
            teker);
        baglanti.Gonder(Tip.Fare, Cerceve.Json(msg));
    }

    void Tus(KeyEventArgs a, bool basildi)
    {
        var key = a.Key == Key.System ? a.SystemKey : a.Key;   // Alt+tuş SystemKey üzerinden gelir
        // F11 always toggles full screen locally, even without control, and neither its press nor
        // its release is forwarded.
        if (key == Key.F11)
        {
            if (basildi) TamEkran();
            a.Handled = true;
            return;
        }
        // Keys typed into a TextBox, such as the chat input, stay on this machine.
        if (!kontrolAcik || a.OriginalSource is TextBox) return;
        // The WPF key is converted to a Windows virtual-key code; zero means there is no mapping,
        // and the key is not sent.
        int vk = KeyInterop.VirtualKeyFromKey(key);
        if (vk <= 0) return;
        baglanti.Gonder(Tip.Klavye, Cerceve.Json(new KlavyeMsg((ushort)vk, basildi)));
        a.Handled = true;
    }

    /// <summary>
    /// The file is sent on the thread pool and its progress is ignored; the chat shows a line
    /// before and after the send.
    /// </summary>
    async void DosyaSec()
    {
        if (!es.Dosya) return;
        var d = new Microsoft.Win32.OpenFileDialog { Title = "Gönderilecek dosyayı seçin" };
        if (d.ShowDialog(this) != true) return;
        string ad = Path.GetFileName(d.FileName);
        sohbet.Visibility = Visibility.Visible;
        sohbet.Bilgi(ad + " gönderiliyor…");
        bool ok = await Task.Run(() => DosyaAktarim.GonderAsync(baglanti, d.FileName, _ => { }));
        sohbet.Bilgi(ok ? ad + " gönderildi, karşı taraf onaylayınca kaydedilir" : ad + " gönderilemedi");
    }

    /// <summary>
    /// Can run from the window's Closed event or be called from outside with a reason; the kapandi
    /// flag makes every later call return at once.
    /// </summary>
    public void Kapat(bool bildir, string? neden = null)
    {
        if (kapandi) return;
        kapandi = true;
        // A reason already set, such as the free-limit message, wins over the one passed in.
        if (KapanisNedeni == null) KapanisNedeni = neden;       // "Bağlantıyı kes" gerekçe taşımaz: sessiz çıkış
        Profil.Gunluk($"Oturum bitti (bildir={bildir}, neden={KapanisNedeni}){Environment.NewLine}{Environment.StackTrace}");
        saat.Stop();
        alici.Temizle();
        gorusme.Kapat();
        pano.Durdur();
        yonetici?.Close();
        // With bildir set, the peer is told the session ended through an empty Bitir message.
        if (bildir) baglanti.Gonder(Tip.Bitir, []);
        // When called from outside, this closes the window; the resulting Closed event calls Kapat
        // again, which returns at the guard.
        if (!pencereKapandi) Close();
    }
}
