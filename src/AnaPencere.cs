/*
 * Main window of a remote-support client. It keeps a server connection through a retry loop, shows
 * this computer's number and one-time password, and sends connection requests built from the
 * target's number and password. It also answers incoming requests: it refuses them while busy,
 * limits wrong passwords, accepts the unattended password without a dialog, and otherwise asks the
 * user for approval. Server messages are raised on Baglanti events, passed to the dispatcher, and
 * routed by Geldi. An Eslesti message starts either a sharing session or a watching window. Pages
 * are rebuilt on every SayfaAc, and a 10-second timer refreshes online dots through a callback
 * that the current page sets.
 */
using System.Security.Authentication;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace IxriRa.Destek;

// Ana pencere: kendi bilgisayarın numarası/şifresi. Bir yandan karşı
// tarafın bilgilerini girip bağlanırsın. Bağlantı sunucu üzerinden kurulur;
// oturumu bu pencere değil, iki ayrı pencere (paylaşan / izleyen) yönetir.
// Kapatmak oturumu bitirmez: program arka planda (tepsi) çalışır.
internal sealed class AnaPencere : Window
{
    /// <summary>
    /// Current server connection, set only after BaglanAsync succeeds and cleared in Koptu. Geldi
    /// and Koptu compare their sender to this field by reference, so events from failed or replaced
    /// connections are ignored.
    /// </summary>
    Baglanti? baglanti;
    /// <summary>
    /// BaglanIste and GelenIstek both refuse a new session while this field or izleme is set. Its
    /// Bitti handler clears it.
    /// </summary>
    PaylasimOturumu? paylasim;
    OturumPenceresi? izleme;
    /// <summary>
    /// Set when an outgoing request is sent. It is cleared on a Hata reply, when the watching side
    /// is matched, or when the connection drops. While set, GelenIstek refuses incoming requests.
    /// </summary>
    bool istekBekliyor;
    /// <summary>
    /// True only while the approval dialog is open. ShowDialog runs a nested message loop, so
    /// another GelenIstek can arrive during it, and this flag makes that request get refused.
    /// </summary>
    bool onayAcik;
    /// <summary>
    /// One-time password compared in GelenIstek. It is replaced by SifreYenile after an accepted
    /// approval or when the user presses Yenile.
    /// </summary>
    string sifre;
    /// <summary>
    /// Set first thing in Cik. It stops the SunucuyaBaglan retry loop, makes Koptu return early,
    /// and lets the Closing handler go on to exit instead of hiding.
    /// </summary>
    bool kapaniyor;
    // Açık oturumun başlangıcı ve karşı taraf bilgisi; oturum bitince
    // geçmişe bir kayıt düşürülür.
    (DateTime Baslangic, EslestiMsg Eslesti)? acikOturum;
    /// <summary>
    /// Times of wrong one-time password attempts. GelenIstek drops entries older than five minutes
    /// and refuses every request while five or more remain.
    /// </summary>
    readonly List<DateTime> hataliDenemeler = [];
    // Rehberdeki ve geçmişteki "çevrimiçi mi" bilgisi; periyodik sorgulanır.
    HashSet<string> cevrimiciIdler = [];
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so CevrimiciSor can read page state and the
    /// connection without marshalling.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer cevrimiciSaat = new() { Interval = TimeSpan.FromSeconds(10) };

    System.Windows.Forms.NotifyIcon? tepsi;
    /// <summary>
    /// These controls are created once and moved into each rebuilt page. The page builders remove
    /// them from their old parent panel first, because a WPF element can have only one logical
    /// parent.
    /// </summary>
    readonly TextBlock benimId, ustId, durum, sifreYazi;
    readonly Ellipse durumNokta;
    readonly TextBox hedef;
    readonly TextBox hedefSifre;
    readonly Button baglanDugme;
    readonly TextBlock mesaj;
    /// <summary>
    /// Host whose Content is replaced by SayfaAc with the page that was just built.
    /// </summary>
    readonly ContentControl sayfa;
    /// <summary>
    /// Menu buttons paired with their page codes, so SayfaAc can highlight the active one.
    /// </summary>
    readonly List<(Button Dugme, string Kod)> menu = [];
    string seciliSayfa = "baglan";
    // Çevrimiçi sorgu sonucu gelince açık sayfa kendi listesini günceller.
    Action? cevrimiciGuncellendi;

    public AnaPencere()
    {
        // Generated before the controls are built so that sifreYazi can show it right away.
        sifre = Profil.YeniSifre();

        T.PencereAyarla(this, "IxriRa Destek", 1120, 720);
        MinWidth = 940;
        MinHeight = 620;

        durum = T.Metin("Sunucuya bağlanıyor…", 11, false, T.Sari);
        durumNokta = T.Nokta(T.Sari, 10);
        benimId = T.Metin("— — —", 30, true);
        ustId = T.Metin("—", 17, true);
        sifreYazi = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = T.Yazi,
            FontFamily = new FontFamily("Consolas"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        sifreYazi.Text = sifre;

        hedef = T.Giris("Karşı tarafın 9 haneli numarası", 18);
        hedefSifre = T.Giris("Karşı tarafın ekranındaki şifre", 16);
        // Starts disabled in BaglanGirisleriniHazirla and is enabled only once SunucuyaBaglan has
        // a connection.
        baglanDugme = T.Dugme("Bağlan", null, null, 46);
        mesaj = T.Metin("", 13, false, T.Sari);
        sayfa = new ContentControl();

        // The left menu docks to the left and the content panel fills the rest of the window.
        var kok = new DockPanel();
        kok.Children.Add(SolMenu());

        var icerik = new DockPanel { Margin = new Thickness(26, 20, 26, 20) };
        var ust = UstSerit();
        // The top strip docks to the top; sayfa is added last, so it fills the remaining space.
        DockPanel.SetDock(ust, Dock.Top);
        icerik.Children.Add(ust);
        sayfa.Margin = new Thickness(0, 20, 0, 0);
        icerik.Children.Add(sayfa);
        kok.Children.Add(icerik);

        Content = kok;

        // Input events are wired before the first page is built. SayfaAc then places the shared
        // input controls into the connect page.
        BaglanGirisleriniHazirla();
        SayfaAc("baglan");
        // The tray icon must exist before the Closing handler below tries to show a balloon tip on
        // it.
        TepsiKur();

        cevrimiciSaat.Tick += (_, _) => CevrimiciSor();
        cevrimiciSaat.Start();

        // The connection loop starts once the window has loaded, and SunucuyaBaglan returns only
        // after it connects or the program is exiting.
        Loaded += async (_, _) => await SunucuyaBaglan();
        Closing += (_, e) =>
        {
            // When the tray setting is on and Cik has not started, closing only hides the window;
            // otherwise Cik shuts the application down.
            if (!kapaniyor && Veri.Ayar().TepsiyeKucult)
            {
                // Oturum varken bile arka planda çalışmaya devam eder.
                e.Cancel = true;
                // Hiding keeps the server connection and any running session alive.
                Hide();
                tepsi?.ShowBalloonTip(3000, "IxriRa Destek",
                    "Program arka planda çalışmaya devam ediyor. Kapatmak için simgeye sağ tıklayın.",
                    System.Windows.Forms.ToolTipIcon.Info);
            }
            else Cik();
        };
    }

    // Yönetici olmadan başlatıldıysa ana pencere hiç gösterilmez; yalnızca
    // tepsi simgesi. Pencere WPF tarafından bu satır döndükten sonra ekrana
    // gelir; Show+Hide hızlı geçiş yapmadan oluşturma döngüsünü doldurur.
    public void TepsideBaslat()
    {
        // The window is minimized and kept off the taskbar so the brief Show does not flash on
        // screen. The normal state is restored afterwards so a later Goster appears as usual.
        WindowState = WindowState.Minimized;
        ShowInTaskbar = false;
        Show();
        Hide();
        ShowInTaskbar = true;
        WindowState = WindowState.Normal;
    }

    /// <summary>
    /// Shows the window, restores it from minimized (Eslesti minimizes it on the sharing side) and
    /// brings it forward. Both the tray menu and the closing watch window use it.
    /// </summary>
    void Goster()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    void Cik()
    {
        // kapaniyor is set before anything is disposed, so a Koptu raised by the disposal returns
        // early and the reconnect loop does not start again.
        kapaniyor = true;
        paylasim?.Kapat(true);
        izleme?.Kapat(true);
        baglanti?.Dispose();
        // The icon is hidden before disposal and the field is cleared, so a second Cik skips this
        // step.
        if (tepsi is not null) { tepsi.Visible = false; tepsi.Dispose(); tepsi = null; }
        System.Windows.Application.Current.Shutdown();
    }

    void TepsiKur()
    {
        // The tray icon reuses the icon associated with the running executable, and its context
        // menu offers open and exit.
        tepsi = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "IxriRa Destek",
            Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
        };
        tepsi.ContextMenuStrip.Items.Add("IxriRa Destek'i aç", null, (_, _) => Goster());
        tepsi.ContextMenuStrip.Items.Add("Çıkış", null, (_, _) => Cik());
        tepsi.DoubleClick += (_, _) => Goster();
    }

    // ---------- sol menü ----------
    StackPanel SolMenu()
    {
        // Narrow column with the logo and one button per page. Each button's Click opens its page
        // code, and the pair is kept in menu for highlighting.
        var m = new StackPanel { Width = 72, Background = T.Ray };
        m.Children.Add(new System.Windows.Controls.Image
        {
            Source = T.Logo,
            Width = 40,
            Height = 40,
            Margin = new Thickness(0, 18, 0, 18),
        });

        (string Ikon, string Ad, string Kod)[] ogeler =
        [
            ("\uE703", "Bağlan", "baglan"),
            ("\uE779", "Rehber", "defter"),
            ("\uE81C", "Geçmiş", "gecmis"),
            ("\uE713", "Ayarlar", "ayarlar"),
        ];
        // The foreach variable is fresh in each iteration, so every Click lambda opens its own
        // page code.
        foreach (var (ikon, ad, kod) in ogeler)
        {
            var dugme = T.MenuDugme(ikon, ad);
            dugme.Click += (_, _) => SayfaAc(kod);
            menu.Add((dugme, kod));
            m.Children.Add(dugme);
        }

        DockPanel.SetDock(m, Dock.Left);
        return m;
    }

    // ---------- sayfa anahtarı ----------
    void SayfaAc(string ad)
    {
        // The callback is cleared before the new page is built because only some pages set it. Any
        // unknown code falls through to the connect page.
        seciliSayfa = ad;
        cevrimiciGuncellendi = null;
        foreach (var (dugme, kod) in menu)
            dugme.Background = kod == ad ? T.Panel : System.Windows.Media.Brushes.Transparent;

        sayfa.Content = ad switch
        {
            "defter" => DefterSayfasi(),
            "gecmis" => GecmisSayfasi(),
            "ayarlar" => AyarlarSayfasi(),
            _ => BaglanSayfasi(),
        };
        // Queries right away so the new page's dots fill in without waiting up to ten seconds for
        // the timer.
        CevrimiciSor();
    }

    // Üst şerit: solda ürün adı, ortada bilgisayar kimliği kartı (durum noktasıyla
    // birlikte), sağda lisans düğmesi.
    System.Windows.Controls.Grid UstSerit()
    {
        // Three columns: the title sized to content, the identity card in the flexible middle
        // column, and the license button sized to content.
        var sut = new System.Windows.Controls.Grid();
        sut.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        sut.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        sut.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

        var baslik = new TextBlock { FontSize = 23, FontWeight = FontWeights.Bold, Foreground = T.Yazi, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 24, 0) };
        baslik.Inlines.Add("IxriRa ");
        baslik.Inlines.Add(new System.Windows.Documents.Run("Destek") { FontWeight = FontWeights.Normal, Foreground = T.Soluk });
        sut.Children.Add(baslik);

        var kimlik = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        durumNokta.Margin = new Thickness(0, 0, 12, 0);
        kimlik.Children.Add(durumNokta);
        var satir = new System.Windows.Controls.StackPanel();
        satir.Children.Add(ustId);
        satir.Children.Add(durum);
        kimlik.Children.Add(satir);
        var kimlikKart = new Border
        {
            Background = T.Panel,
            BorderBrush = T.Cizgi2,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(26),
            Padding = new Thickness(20, 8, 24, 8),
            Child = kimlik,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        System.Windows.Controls.Grid.SetColumn(kimlikKart, 1);
        sut.Children.Add(kimlikKart);

        // Sağ: ücretsiz/lisanslı sürüm göstergesi; tıklanınca lisans penceresi açılır.
        var lisans = T.Ikincil("", 40);
        // Chooses one of four labels: unlicensed with a pending code, unlicensed, licensed with an
        // end date, or licensed without one. The color follows the licensed flag alone.
        void LisansDurumu()
        {
            if (!Lisans.Lisansli)
                lisans.Content = Lisans.BekleyenKod != null
                    ? "Lisans hazırlanıyor…"
                    : "Ücretsiz sürüm · Lisans al";
            else
            {
                var bitis = Lisans.Gecerli.Bitis;
                lisans.Content = bitis != null ? $"Lisanslı · {bitis} tarihine kadar" : "Lisanslı";
            }
            lisans.Foreground = Lisans.Lisansli ? T.AcikYesil : T.Sari;
        }
        LisansDurumu();
        // Invoke moves the refresh onto the UI thread. UstSerit runs only from the constructor, so
        // this handler is attached once.
        Lisans.Degisti += () => Dispatcher.Invoke(LisansDurumu);
        lisans.Click += (_, _) => new LisansPenceresi { Owner = this }.ShowDialog();
        System.Windows.Controls.Grid.SetColumn(lisans, 2);
        sut.Children.Add(lisans);

        return sut;
    }

    /// <summary>
    /// Small section heading with a bottom gap, used above the recent connections list.
    /// </summary>
    static TextBlock Baslik(string s)
    {
        var t = T.Metin(s, 12, true, T.Soluk);
        t.Margin = new Thickness(0, 0, 0, 10);
        return t;
    }

    // ---------- sayfalar ----------
    static ScrollViewer Kaydir(System.Windows.UIElement e) => new()
    {
        Content = e,
        VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
        PanningMode = PanningMode.VerticalOnly,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    /// <summary>
    /// Builds the connect page. It shows an admin notice when the program is not elevated, then
    /// this computer's card and the connect card side by side, then the shared message line, then
    /// up to eight recent outgoing targets.
    /// </summary>
    System.Windows.UIElement BaglanSayfasi()
    {
        var yigin = new StackPanel();
        if (!Sistem.Yonetici)
        {
            var oncu = new DockPanel();
            var buton = T.Ikincil("Yönetici olarak yeniden başlat", 34);
            // The current process exits through Cik only when the elevated restart reports
            // success.
            buton.Click += (_, _) => { if (Sistem.YoneticiOlarakYenidenBaslat()) Cik(); };
            DockPanel.SetDock(buton, Dock.Right);
            oncu.Children.Add(buton);
            oncu.Children.Add(T.Metin("Destek alırken yönetici izni isteyen pencereler (kurulumlar, Görev Yöneticisi) uzaktan kullanılamaz. Gerekirse programı yönetici olarak yeniden başlatın.", 12, false, T.Soluk));
            var kart = T.Kart(oncu, 12);
            kart.Margin = new Thickness(0, 0, 0, 16);
            yigin.Children.Add(kart);
        }

        // Two equal flexible columns with a fixed 20-pixel gap column between them.
        var satir = new Grid();
        satir.ColumnDefinitions.Add(new ColumnDefinition());
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        satir.ColumnDefinitions.Add(new ColumnDefinition());
        satir.Children.Add(BuBilgisayarKarti());
        var bagla = BaglanKarti();
        System.Windows.Controls.Grid.SetColumn(bagla, 2);
        satir.Children.Add(bagla);
        yigin.Children.Add(satir);

        mesaj.Margin = new Thickness(2, 14, 0, 0);
        // mesaj keeps its text across rebuilds, so it is detached from the previous page before
        // being added here.
        if (mesaj.Parent is System.Windows.Controls.Panel eski) eski.Children.Remove(mesaj);
        yigin.Children.Add(mesaj);

        // Son bağlantılar: aynı karşı taraf üst üste yazılmaz, bir kez değin.
        var son = Veri.Gecmis().Where(g => g.Giden).GroupBy(g => g.KarsiId).Select(g => g.First()).Take(8).ToList();
        // For example, outgoing entries for A, B, A, C become cards for A, B and C, each using the
        // first entry of its group.
        if (son.Count > 0)
        {
            var sonBaslik = Baslik("SON BAĞLANTILAR");
            sonBaslik.Margin = new Thickness(0, 22, 0, 10);
            yigin.Children.Add(sonBaslik);

            var liste = new WrapPanel();
            var noktalar = new List<(Ellipse Nokta, string Id)>();
            foreach (var g in son)
            {
                // The saved address book name takes priority over the name recorded in history.
                var kayitli = Veri.Defter().FirstOrDefault(d => d.Id == g.KarsiId);
                var hucre = new StackPanel { Width = 190 };
                var ad = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                // The first color comes from the last known online set; the callback below
                // recolors the dot when a new reply arrives.
                var nokta = T.Nokta(cevrimiciIdler.Contains(g.KarsiId) ? T.Yesil : T.Cizgi2, 9);
                nokta.Margin = new Thickness(0, 0, 8, 0);
                noktalar.Add((nokta, g.KarsiId));
                ad.Children.Add(nokta);
                ad.Children.Add(new TextBlock
                {
                    Text = kayitli?.Ad ?? g.KarsiAd,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = T.Yazi,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 170,
                });
                hucre.Children.Add(ad);
                hucre.Children.Add(T.Metin(Profil.IdBicim(g.KarsiId), 13, false, T.Soluk));
                hucre.Children.Add(T.Metin(Zaman(g.Baslangic), 11, false, T.Soluk));

                var kart = T.Kart(hucre, 14);
                kart.Margin = new Thickness(0, 0, 12, 12);
                kart.Cursor = System.Windows.Input.Cursors.Hand;
                kart.ToolTip = "Bağlanmak için tıklayın";
                // A click goes through KayittanBaglan, which connects at once only when a saved
                // password is available.
                kart.MouseLeftButtonUp += async (_, _) => await KayittanBaglan(g.KarsiId);
                liste.Children.Add(kart);
            }
            // The callback covers only the dots of this build. The next SayfaAc clears or replaces
            // it.
            cevrimiciGuncellendi = () =>
            {
                foreach (var (nokta, id) in noktalar) nokta.Fill = cevrimiciIdler.Contains(id) ? T.Yesil : T.Cizgi2;
            };
            yigin.Children.Add(liste);
        }
        return Kaydir(yigin);
    }

    /// <summary>
    /// Card showing this computer's number with a copy button, the one-time password with a refresh
    /// button, and an unattended access notice when that setting is on.
    /// </summary>
    Border BuBilgisayarKarti()
    {
        var yigin = new StackPanel();
        yigin.Children.Add(T.Metin("BU BİLGİSAYAR", 12, true, T.Soluk));
        var aciklama = T.Metin("Destek almak için bu numarayı ve şifreyi karşı tarafa söyleyin", 12, false, T.Soluk);
        aciklama.Margin = new Thickness(0, 6, 0, 10);
        yigin.Children.Add(aciklama);
        var numara = new DockPanel();
        var kopyala = T.Ikincil("Kopyala", 36);
        kopyala.Click += (_, _) =>
        {
            // Copies nothing until the server has assigned a number. The clipboard text holds both
            // the formatted number and the current password.
            var id = baglanti?.Id;
            if (!string.IsNullOrEmpty(id))
                Clipboard.SetText($"Numara: {Profil.IdBicim(id)}  Şifre: {sifre}");
        };
        DockPanel.SetDock(kopyala, Dock.Right);
        numara.Children.Add(kopyala);
        // benimId keeps the number set by SunucuyaBaglan, so it is moved rather than recreated.
        if (benimId.Parent is System.Windows.Controls.Panel s) s.Children.Remove(benimId);
        numara.Children.Add(benimId);
        yigin.Children.Add(numara);

        yigin.Children.Add(new Border { Height = 1, Background = T.Cizgi, Margin = new Thickness(0, 14, 0, 12) });
        var satirSifre = new DockPanel();
        var yenile = T.Ikincil("Yenile", 34);
        // A new password takes effect at once, because GelenIstek compares against the field on
        // every request.
        yenile.Click += (_, _) => SifreYenile();
        DockPanel.SetDock(yenile, Dock.Right);
        satirSifre.Children.Add(yenile);
        var etiket = T.Metin("Tek seferlik şifre   ", 13, false, T.Soluk);
        DockPanel.SetDock(etiket, Dock.Left);
        satirSifre.Children.Add(etiket);
        if (sifreYazi.Parent is System.Windows.Controls.Panel ss) ss.Children.Remove(sifreYazi);
        satirSifre.Children.Add(sifreYazi);
        yigin.Children.Add(satirSifre);

        // The notice depends on the setting read at build time; the page is rebuilt on the next
        // SayfaAc.
        if (Veri.Ayar().GozetimsizAcik)
        {
            var gozetimsiz = T.Metin("Gözetimsiz erişim açık: kalıcı şifrenizle de bağlanılabilir.", 12, false, T.AcikYesil);
            gozetimsiz.Margin = new Thickness(0, 10, 0, 0);
            yigin.Children.Add(gozetimsiz);
        }

        return T.Kart(yigin, 22);
    }

    // Karşı tarafın bilgileri aynı tabloda: numara, şifre ve bağlan düğmesi.
    // Numara gerçek zamanlı olarak aranır; şifre Enter'la da gönderilebilir.
    void BaglanGirisleriniHazirla()
    {
        // Every change to the number box, including pastes, goes through YapistirilaniAyikla.
        hedef.TextChanged += (_, _) => YapistirilaniAyikla();
        hedefSifre.TextChanged += (_, _) =>
        {
            // When a short pasted text in the password box contains the label "Şifre", only the
            // XXXX-XXXX match is kept. For example, "Şifre: AB12-CD34" becomes "AB12-CD34". Plain
            // typing without the label is left alone.
            var m = System.Text.RegularExpressions.Regex.Match(hedefSifre.Text, @"[A-Za-z0-9]{4}-[A-Za-z0-9]{4}");
            if (m.Success && m.Value != hedefSifre.Text && hedefSifre.Text.Length <= 40 && hedefSifre.Text.Contains("Şifre"))
                hedefSifre.Text = m.Value;
        };
        baglanDugme.IsEnabled = false;
        baglanDugme.Click += async (_, _) => await BaglanIste(hedef.Text, hedefSifre.Text);
        // Enter is accepted only while the button is enabled, so the same guard applies as for a
        // click.
        hedefSifre.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter && baglanDugme.IsEnabled) await BaglanIste(hedef.Text, hedefSifre.Text);
        };
    }

    Border BaglanKarti()
    {
        var yigin = new StackPanel();
        yigin.Children.Add(T.Metin("UZAK BİLGİSAYARA BAĞLAN", 12, true, T.Soluk));
        var numaraEtiket = T.Metin("Karşı tarafın numarası", 12, false, T.Soluk);
        numaraEtiket.Margin = new Thickness(0, 10, 0, 6);
        yigin.Children.Add(numaraEtiket);
        // The three shared controls may still belong to a previous page, so they are detached
        // before this card adds them.
        foreach (var e in new System.Windows.UIElement[] { hedef, hedefSifre, baglanDugme })
        {
            if (e is System.Windows.FrameworkElement fe && fe.Parent is System.Windows.Controls.Panel eski) eski.Children.Remove(e);
        }
        yigin.Children.Add(hedef);
        var etiket = T.Metin("Karşı tarafın şifresi", 12, false, T.Soluk);
        etiket.Margin = new Thickness(0, 10, 0, 6);
        yigin.Children.Add(etiket);
        yigin.Children.Add(hedefSifre);
        baglanDugme.Margin = new Thickness(0, 14, 0, 0);
        yigin.Children.Add(baglanDugme);
        return T.Kart(yigin, 22);
    }

    // Çevrimiçi olanları tek istekle sorgular (defter + son bağlantılar).
    void CevrimiciSor()
    {
        // Runs only while connected and on a page that shows online dots. It sends at most 300
        // distinct ids taken from the address book and the history, and sends nothing when there
        // are none. The reply comes back as CevrimiciYanit in Geldi.
        if (baglanti == null || (seciliSayfa != "defter" && seciliSayfa != "baglan")) return;
        string[] idler = Veri.Defter().Select(d => d.Id).Concat(Veri.Gecmis().Select(g => g.KarsiId)).Distinct().Take(300).ToArray();
        if (idler.Length > 0)
            baglanti.Gonder(Tip.CevrimiciSor, Cerceve.Json(new CevrimiciMsg(idler)));
    }

    /// <summary>
    /// Cleans the number box. Any XXXX-XXXX password match is removed first so its digits are not
    /// counted, then digits are collected and cut to nine, and nine digits are formatted. For
    /// example, pasting a text that holds nine number digits and "AB12-CD34" fills the password box
    /// and rewrites the number. Typing "12345" matches no password, is not over 11 characters and
    /// has fewer than nine digits, so the user's own text is kept.
    /// </summary>
    void YapistirilaniAyikla()
    {
        var metin = hedef.Text;
        var m = System.Text.RegularExpressions.Regex.Match(metin, @"[A-Za-z0-9]{4}-[A-Za-z0-9]{4}");
        var sonek = m.Success ? metin.Remove(m.Index, m.Length) : metin;
        var rakamlar = new string(Array.FindAll(sonek.ToCharArray(), char.IsDigit));
        if (rakamlar.Length > 9) rakamlar = rakamlar[..9];
        var temiz = rakamlar.Length == 9 ? Profil.IdBicim(rakamlar) : rakamlar;
        if (m.Success) hedefSifre.Text = m.Value;
        // Setting Text raises TextChanged again. The temiz != metin check ends that re-entry once
        // the text is already clean.
        if (temiz != metin && (m.Success || metin.Length > 11 || rakamlar.Length == 9))
        {
            hedef.Text = temiz;
            // After a rewrite the caret would otherwise jump, so it is moved to the end.
            hedef.CaretIndex = temiz.Length;
        }
    }

    /// <summary>
    /// Switches to the connect page first, which rebuilds it and places the number box, then fills
    /// in the number. With a decoded saved password it connects at once; otherwise it clears the
    /// password box and asks for the password.
    /// </summary>
    async Task KayittanBaglan(string id)
    {
        SayfaAc("baglan");
        hedef.Text = Profil.IdBicim(id);
        var karsiSifre = Veri.Coz(Veri.Defter().FirstOrDefault(d => d.Id == id)?.SifreKorunmus);
        if (karsiSifre != null)
        {
            hedefSifre.Text = karsiSifre;
            await BaglanIste(hedef.Text, karsiSifre);
        }
        else
        {
            hedefSifre.Text = "";
            hedefSifre.Focus();
            mesaj.Foreground = T.Soluk;
            mesaj.Text = "Karşı tarafın şifresini girip Bağlan'a basın.";
        }
    }

    // ---------- adres defteri ----------
    System.Windows.UIElement DefterSayfasi()
    {
        // Address book page: a header with a new entry button, then one card per entry with
        // buttons to connect, edit and delete, and an online dot and label.
        var yigin = new StackPanel();
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var yeni = T.Dugme("+ Yeni kayıt", null, null, 38);
        // The page is rebuilt only when the dialog returns true, so a cancelled dialog changes
        // nothing.
        yeni.Click += (_, _) => { if (new DefterPenceresi(null) { Owner = this }.ShowDialog() == true) SayfaAc("defter"); };
        DockPanel.SetDock(yeni, Dock.Right);
        ust.Children.Add(yeni);
        ust.Children.Add(T.Metin("Adres defteri", 20, true));
        yigin.Children.Add(ust);

        var kayitlar = Veri.Defter();
        // With no entries no callback is set, so online replies leave this page unchanged.
        if (kayitlar.Count == 0)
        {
            yigin.Children.Add(T.Kart(T.Metin("Henüz kayıt yok. Sık bağlandığınız bilgisayarları ekleyin; çevrimiçi olanlar yeşil görünür ve tek tıkla bağlanırsınız. Kalıcı şifresini kaydettiğiniz bilgisayara, karşıda kimse olmasa da bağlanabilirsiniz (gözetimsiz erişim).", 13, false, T.Soluk), 18));
            return Kaydir(yigin);
        }

        var noktalar = new List<(Ellipse Nokta, TextBlock Etiket, string Id)>();
        foreach (var k in kayitlar)
        {
            var satir = new DockPanel();
            var nokta = T.Nokta(T.Cizgi2, 11);
            nokta.Margin = new Thickness(0, 0, 14, 0);
            DockPanel.SetDock(nokta, Dock.Left);
            satir.Children.Add(nokta);
            var dugmeler = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var baglan = T.Dugme("Bağlan", null, null, 34);
            // k is per-iteration, so each row's buttons act on their own entry.
            baglan.Click += async (_, _) => await KayittanBaglan(k.Id);
            var duzenle = T.Ikincil("Düzenle", 34);
            duzenle.Margin = new Thickness(8, 0, 0, 0);
            duzenle.Click += (_, _) => { if (new DefterPenceresi(k) { Owner = this }.ShowDialog() == true) SayfaAc("defter"); };
            var sil = T.Ikincil("Sil", 34);
            sil.Margin = new Thickness(8, 0, 0, 0);
            sil.Click += (_, _) =>
            {
                // Deleting needs an explicit Yes; the page is then rebuilt without the entry.
                if (MessageBox.Show(this, $"\"{k.Ad}\" adres defterinden silinsin mi?", "IxriRa Destek", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                Veri.DefterSil(k.Id);
                SayfaAc("defter");
            };
            dugmeler.Children.Add(baglan);
            dugmeler.Children.Add(duzenle);
            dugmeler.Children.Add(sil);
            DockPanel.SetDock(dugmeler, Dock.Right);
            satir.Children.Add(dugmeler);

            var bilgiler = new StackPanel();
            bilgiler.Children.Add(T.Metin(k.Ad, 15, true));
            var durum = T.Metin("", 12, false, T.Soluk);
            // The detail line is the formatted number, then "şifre kayıtlı" when a protected
            // password exists, then the note when it is not empty.
            durum.Text = $"{Profil.IdBicim(k.Id)}{(k.SifreKorunmus != null ? "  ·  şifre kayıtlı" : "")}{(k.Not.Length > 0 ? "  ·  " + k.Not : "")}";
            bilgiler.Children.Add(durum);
            // Every row starts as offline until the callback applies the next reply.
            var etiket = T.Metin("çevrimdışı", 11, false, T.Soluk);
            bilgiler.Children.Add(etiket);
            satir.Children.Add(bilgiler);
            noktalar.Add((nokta, etiket, k.Id));

            var kart = T.Kart(satir, 14);
            kart.Margin = new Thickness(0, 0, 0, 10);
            yigin.Children.Add(kart);
        }
        cevrimiciGuncellendi = () =>
        {
            foreach (var (nokta, etiket, id) in noktalar)
            {
                var acik = cevrimiciIdler.Contains(id);
                nokta.Fill = acik ? T.Yesil : T.Cizgi2;
                etiket.Text = acik ? "çevrimiçi" : "çevrimdışı";
                etiket.Foreground = acik ? T.AcikYesil : T.Soluk;
            }
        };
        return Kaydir(yigin);
    }

    /// <summary>
    /// History page: a clear button that is disabled when the history is empty, and one card per
    /// entry showing direction, name, number, start time and duration.
    /// </summary>
    System.Windows.UIElement GecmisSayfasi()
    {
        var yigin = new StackPanel();
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var temizle = T.Ikincil("Geçmişi temizle", 36);
        temizle.Click += (_, _) =>
        {
            // Clearing needs an explicit Yes; the page is then rebuilt empty.
            if (MessageBox.Show(this, "Bütün oturum geçmişi silinsin mi?", "IxriRa Destek", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            Veri.GecmisiTemizle();
            SayfaAc("gecmis");
        };
        DockPanel.SetDock(temizle, Dock.Right);
        ust.Children.Add(temizle);
        ust.Children.Add(T.Metin("Oturum geçmişi", 20, true));
        yigin.Children.Add(ust);

        var kayitlar = Veri.Gecmis();
        temizle.IsEnabled = kayitlar.Count > 0;
        if (kayitlar.Count == 0)
        {
            yigin.Children.Add(T.Kart(T.Metin("Henüz oturum yok. Yaptığınız ve aldığınız her bağlantı burada tarih ve süresiyle listelenir.", 13, false, T.Soluk), 18));
            return Kaydir(yigin);
        }
        // Geçmişte olup defterde olmayanlara "Deftere ekle" düğmesi.
        var defter = Veri.Defter();
        foreach (var g in kayitlar)
        {
            var satir = new DockPanel();
            // Giden marks a session this side started as the watcher; the other entries are
            // labelled incoming.
            var yon = T.Metin(g.Giden ? "GİDEN" : "GELEN", 11, true, g.Giden ? T.Mor : T.AcikYesil);
            yon.Width = 64;
            DockPanel.SetDock(yon, Dock.Left);
            satir.Children.Add(yon);

            var dugmeler = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Offered only when the number is not already in the address book. The dialog is
            // prefilled with the number and name, an empty note and no password.
            if (!defter.Any(d => d.Id == g.KarsiId))
            {
                var deftereEkle = T.Ikincil("Deftere ekle", 32);
                deftereEkle.Click += (_, _) =>
                {
                    if (new DefterPenceresi(new DefterKaydi(g.KarsiId, g.KarsiAd, "", null)) { Owner = this }.ShowDialog() == true)
                        SayfaAc("gecmis");
                };
                dugmeler.Children.Add(deftereEkle);
            }
            var bunuBagla = T.Ikincil("Bağlan", 32);
            bunuBagla.Margin = new Thickness(8, 0, 0, 0);
            bunuBagla.Click += async (_, _) => await KayittanBaglan(g.KarsiId);
            dugmeler.Children.Add(bunuBagla);
            DockPanel.SetDock(dugmeler, Dock.Right);
            satir.Children.Add(dugmeler);

            var bilgi = new StackPanel();
            // The address book name takes priority over the name stored with the session.
            var ad = defter.FirstOrDefault(d => d.Id == g.KarsiId)?.Ad ?? g.KarsiAd;
            bilgi.Children.Add(T.Metin($"{ad}  ·  {Profil.IdBicim(g.KarsiId)}", 14, true));
            bilgi.Children.Add(T.Metin($"{g.Baslangic:dd.MM.yyyy HH:mm}  ·  süre {Sure(g.Saniye)}", 12, false, T.Soluk));
            satir.Children.Add(bilgi);

            var kart = T.Kart(satir, 12);
            kart.Margin = new Thickness(0, 0, 0, 8);
            yigin.Children.Add(kart);
        }
        return Kaydir(yigin);
    }

    /// <summary>
    /// Formats a duration. For example, 3725 gives "1 sa 2 dk" with the seconds dropped, 125 gives
    /// "2 dk 5 sn", and 59 gives "59 sn".
    /// </summary>
    static string Sure(int sn)
    {
        if (sn >= 3600) return $"{sn / 3600} sa {sn % 3600 / 60} dk";
        if (sn >= 60) return $"{sn / 60} dk {sn % 60} sn";
        return $"{sn} sn";
    }

    /// <summary>
    /// Relative time for recent cards. For example, 90 minutes ago gives "1 sa önce", three days
    /// ago gives "3 gün önce", and a week or more shows the date. A future time counts as "az
    /// önce".
    /// </summary>
    static string Zaman(DateTime t)
    {
        var fark = DateTime.Now - t;
        if (fark.TotalMinutes < 1) return "az önce";
        if (fark.TotalHours < 1) return $"{(int)fark.TotalMinutes} dk önce";
        if (fark.TotalDays < 1) return $"{(int)fark.TotalHours} sa önce";
        if (fark.TotalDays < 7) return $"{(int)fark.TotalDays} gün önce";
        return t.ToString("dd.MM.yyyy");
    }

    /// <summary>
    /// Settings page: display name, unattended access password, startup and tray options, and the
    /// admin status. Each change is saved as soon as its control is used.
    /// </summary>
    System.Windows.UIElement AyarlarSayfasi()
    {
        var ayar = Veri.Ayar();
        var yigin = new StackPanel { MaxWidth = 760, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var ayarlarBaslik = T.Metin("Ayarlar", 20, true);
        ayarlarBaslik.Margin = new Thickness(0, 0, 0, 14);
        yigin.Children.Add(ayarlarBaslik);

        // Bilgisayar adı
        var adKutu = T.Giris("Karşı tarafın göreceği ad", 14);
        adKutu.Text = Veri.GorunenAd;
        var adKaydet = T.Ikincil("Kaydet", 40);
        adKaydet.Margin = new Thickness(10, 0, 0, 0);
        var adSatiri = new DockPanel();
        DockPanel.SetDock(adKaydet, Dock.Right);
        adSatiri.Children.Add(adKaydet);
        adSatiri.Children.Add(adKutu);
        var adBilgi = T.Metin("", 12, false, T.AcikYesil);
        adKaydet.Click += (_, _) =>
        {
            // The name is trimmed; an empty name is stored as null, and anything longer is cut to
            // 60 characters.
            var d = adKutu.Text.Trim();
            // Settings are read again at click time and changed with `with`, so choices saved
            // since the page was built are not overwritten by the older ayar value.
            Veri.AyarKaydet(Veri.Ayar() with { GorunenAd = d.Length == 0 ? null : d[..Math.Min(d.Length, 60)] });
            adBilgi.Text = "Kaydedildi. Yeni ad bir sonraki bağlantıda görünür.";
        };
        yigin.Children.Add(Bolum("BU BİLGİSAYARIN ADI", "Bağlandığınız kişinin ekranında görünen ad.", adSatiri, adBilgi));

        // Gözetimsiz erişim: başında kimse yokken de bağlanabilmek için kalıcı
        // şifre.
        var gozAcik = T.Secim("Gözetimsiz erişimi aç", ayar.GozetimsizAcik);
        var p1 = T.Parola();
        var p2 = T.Parola();
        var gozBilgi = T.Metin("", 12, false, T.AcikYesil);
        var gozKaydet = T.Dugme("Kalıcı şifreyi kaydet", null, null, 40);
        gozKaydet.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        gozKaydet.Margin = new Thickness(0, 10, 0, 0);
        var sifreAlani = new StackPanel();
        sifreAlani.Children.Add(Etiket("Kalıcı şifre (en az 8 karakter)"));
        sifreAlani.Children.Add(p1);
        sifreAlani.Children.Add(Etiket("Kalıcı şifre (tekrar)"));
        sifreAlani.Children.Add(p2);
        sifreAlani.Children.Add(gozKaydet);
        // The password fields are visible only while the checkbox is checked.
        void SifreGorunurlugu() => sifreAlani.Visibility = gozAcik.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SifreGorunurlugu();
        // The status line shows only when access is enabled and a stored hash exists.
        if (ayar.GozetimsizAcik && ayar.GozetimsizOzet != null)
            gozBilgi.Text = "Gözetimsiz erişim açık. Şifreyi değiştirmek için yenisini yazıp kaydedin.";
        // Checking the box only reveals the fields; nothing is saved until the save button.
        // Unchecking saves the disabled state and removes the stored hash and salt together.
        gozAcik.Click += (_, _) =>
        {
            SifreGorunurlugu();
            // Kapatmak, kalıcı şifreyi de unutturur.
            if (gozAcik.IsChecked != true)
            {
                Veri.AyarKaydet(Veri.Ayar() with { GozetimsizAcik = false, GozetimsizOzet = null, GozetimsizTuz = null });
                gozBilgi.Foreground = T.Soluk;
                gozBilgi.Text = "Gözetimsiz erişim kapatıldı; kalıcı şifre silindi.";
            }
        };
        gozKaydet.Click += (_, _) =>
        {
            // Rejects passwords under eight characters or a mismatched repeat, and shows why in
            // yellow.
            if (p1.Password.Length < 8) { gozBilgi.Foreground = T.Sari; gozBilgi.Text = "Şifre en az 8 karakter olmalı."; return; }
            if (p1.Password != p2.Password) { gozBilgi.Foreground = T.Sari; gozBilgi.Text = "İki şifre aynı değil."; return; }
            // Only the hash and salt from SifreOzetle are stored, and both password boxes are
            // cleared after saving.
            var (ozet, tuz) = Veri.SifreOzetle(p1.Password);
            Veri.AyarKaydet(Veri.Ayar() with { GozetimsizAcik = true, GozetimsizOzet = ozet, GozetimsizTuz = tuz });
            p1.Clear();
            p2.Clear();
            gozBilgi.Foreground = T.AcikYesil;
            gozBilgi.Text = "Kaydedildi. Bu bilgisayara artık numara + kalıcı şifreyle, onay beklemeden bağlanılabilir.";
        };
        yigin.Children.Add(Bolum("GÖZETİMSİZ ERİŞİM", "Başında kimse yokken bu bilgisayara bağlanabilmek için kalıcı bir şifre belirleyin. Bağlanan kişi onay beklemeden ekranı, fareyi, klavyeyi ve dosyaları kullanabilir; ekranın üstündeki kırmızı şerit bağlantıyı yine gösterir. Şifre bu bilgisayarda yalnızca geri çevrilemez özet olarak saklanır.", gozAcik, sifreAlani, gozBilgi));

        // Başlangıç
        var basla = T.Secim("Windows açılınca IxriRa Destek'i arka planda başlat", ayar.BaslangictaAc);
        basla.Click += (_, _) =>
        {
            // The startup registration is updated first, then the choice is saved so the checkbox
            // matches on the next build.
            Sistem.BaslangictaCalistir(basla.IsChecked == true);
            Veri.AyarKaydet(Veri.Ayar() with { BaslangictaAc = basla.IsChecked == true });
        };
        var tepsiSec = T.Secim("Pencere kapatılınca programı simge durumunda (saatin yanında) çalışır bırak", ayar.TepsiyeKucult);
        // Read by the Closing handler each time, so the change applies to the next close.
        tepsiSec.Click += (_, _) => Veri.AyarKaydet(Veri.Ayar() with { TepsiyeKucult = tepsiSec.IsChecked == true });
        yigin.Children.Add(Bolum("BAŞLANGIÇ", "Gözetimsiz erişim için programın açık olması gerekir.", basla, tepsiSec));

        // Yönetici izni
        var izin = new DockPanel();
        // The restart button is offered only when not elevated, and the label wording follows the
        // same check.
        if (!Sistem.Yonetici)
        {
            var yonetici = T.Ikincil("Yönetici olarak yeniden başlat", 36);
            yonetici.Click += (_, _) => { if (Sistem.YoneticiOlarakYenidenBaslat()) Cik(); };
            DockPanel.SetDock(yonetici, Dock.Right);
            izin.Children.Add(yonetici);
        }
        izin.Children.Add(T.Metin(Sistem.Yonetici ? "Program yönetici olarak çalışıyor: yönetici pencereleri de uzaktan kullanılabilir." : "Program normal kullanıcı olarak çalışıyor.", 13, false, Sistem.Yonetici ? T.AcikYesil : T.Soluk));
        yigin.Children.Add(Bolum("YÖNETİCİ İZNİ", "Kurulum ekranları ve Görev Yöneticisi gibi pencereler yalnız yönetici olarak çalışırken uzaktan kullanılabilir.", izin));

        var surum = T.Metin("IxriRa Destek 0.9.0  ·  BRIVAREL  ·  ixrira.com", 12, false, T.Soluk);
        surum.Margin = new Thickness(0, 6, 0, 0);
        yigin.Children.Add(surum);
        return Kaydir(yigin);
    }

    /// <summary>
    /// Field label with the spacing used between the password boxes.
    /// </summary>
    static TextBlock Etiket(string s)
    {
        var t = T.Metin(s, 12, false, T.Soluk);
        t.Margin = new Thickness(0, 10, 0, 6);
        return t;
    }

    /// <summary>
    /// Settings section card: a heading, a faded description, then the given elements in order.
    /// </summary>
    static Border Bolum(string baslik, string aciklama, params System.Windows.UIElement[] icerik)
    {
        var yigin = new StackPanel();
        yigin.Children.Add(T.Metin(baslik, 12, true, T.Soluk));
        var aciklamaYazi = T.Metin(aciklama, 12, false, T.Soluk);
        aciklamaYazi.Margin = new Thickness(0, 4, 0, 10);
        aciklamaYazi.Opacity = 0.85;
        yigin.Children.Add(aciklamaYazi);
        foreach (var e in icerik) yigin.Children.Add(e);
        var kart = T.Kart(yigin, 18);
        kart.Margin = new Thickness(0, 0, 0, 14);
        return kart;
    }

    /// <summary>
    /// Called from the Yenile button and after an accepted approval, so a one-time password opens
    /// at most one approved session.
    /// </summary>
    void SifreYenile()
    {
        sifre = Profil.YeniSifre();
        sifreYazi.Text = sifre;
    }

    /// <summary>
    /// The status text and the status dot always share one color.
    /// </summary>
    void Durum(string yazi, Brush renk)
    {
        durum.Text = yazi;
        durum.Foreground = renk;
        durumNokta.Fill = renk;
    }

    // ---------- sunucu bağlantısı ----------
    async Task SunucuyaBaglan()
    {
        // Each attempt uses a fresh Baglanti. Handlers are attached before connecting and capture
        // that instance, so Geldi and Koptu can tell it apart from older ones, and BeginInvoke
        // moves its events onto the UI thread. On success it publishes the connection and returns.
        // On failure it disposes the attempt, reports a certificate or reachability problem, waits
        // five seconds and tries again until exit.
        while (!kapaniyor)
        {
            var b = new Baglanti();
            b.Geldi += (t, v) => Dispatcher.BeginInvoke(() => Geldi(b, t, v));
            b.Koptu += _ => Dispatcher.BeginInvoke(async () => await Koptu(b));
            try
            {
                Durum("Sunucuya bağlanıyor…", T.Sari);
                await b.BaglanAsync();
                // Assigned only after a successful connect, so events from a failed attempt never
                // pass the reference checks.
                baglanti = b;
                benimId.Text = Profil.IdBicim(b.Id);
                ustId.Text = Profil.IdBicim(b.Id);
                Durum("Bağlantıya hazır", T.Yesil);
                baglanDugme.IsEnabled = true;
                if (tepsi is not null) tepsi.Text = $"IxriRa Destek · {Profil.IdBicim(b.Id)}";
                // Loads online states as soon as a connection exists instead of waiting for the
                // timer.
                CevrimiciSor();
                return;
            }
            catch (Exception ex)
            {
                b.Dispose();
                Durum(ex is AuthenticationException
                    ? "Sunucunun kimliği doğrulanamadı (güvenlik). Yeniden deneniyor…"
                    : "Sunucuya ulaşılamadı, yeniden deneniyor…", T.Kirmizi);
                // Waits five seconds between attempts so an unreachable server is not retried in a
                // tight loop.
                await Task.Delay(5000);
            }
        }
    }

    /// <summary>
    /// Ignores drops from replaced connections and during exit. Otherwise it clears the connection
    /// and pending request, closes any session with a reason for the watcher, disposes the
    /// connection and starts the retry loop again.
    /// </summary>
    async Task Koptu(Baglanti b)
    {
        if (!ReferenceEquals(b, baglanti) || kapaniyor) return;
        baglanti = null;
        baglanDugme.IsEnabled = false;
        istekBekliyor = false;
        paylasim?.Kapat();
        izleme?.Kapat(false, "Sunucu bağlantısı koptu.");
        b.Dispose();
        await SunucuyaBaglan();
    }

    /// <summary>
    /// Checks in order: nine digits (for example "123 456 789" becomes "123456789"), a live
    /// connection, not this computer's own number, no open session, and a non-empty password. The
    /// first failure is shown in mesaj; otherwise it sends the request with the trimmed password
    /// and the display name.
    /// </summary>
    async Task BaglanIste(string numara, string karsiSifre)
    {
        var temiz = new string(Array.FindAll(numara.ToCharArray(), char.IsDigit));
        mesaj.Foreground = T.Sari;
        if (temiz.Length != 9) { mesaj.Text = "Numara 9 haneli olmalı."; return; }
        if (baglanti is null) { mesaj.Text = "Sunucuya bağlı değilsiniz; birkaç saniye sonra yeniden deneyin."; return; }
        if (temiz == baglanti.Id) { mesaj.Text = "Kendi bilgisayarınıza bağlanamazsınız."; return; }
        if (paylasim is not null || izleme is not null) { mesaj.Text = "Önce açık bağlantıyı bitirin."; return; }
        if (karsiSifre.Trim().Length == 0) { mesaj.Text = "Karşı tarafın şifresini girin."; return; }

        // The button stays disabled and incoming requests are refused until a Hata or Eslesti
        // reply arrives or the connection drops.
        istekBekliyor = true;
        baglanDugme.IsEnabled = false;
        mesaj.Foreground = T.Soluk;
        mesaj.Text = "Karşı tarafın onayı bekleniyor…";
        await baglanti.Gonder(Tip.BaglanIste, Cerceve.Json(new BaglanMsg(temiz, karsiSifre.Trim(), Veri.GorunenAd)));
    }

    void Geldi(Baglanti b, Tip t, byte[] v)
    {
        // Eski bağlantıdan gelen geç artıklar yok sayılır.
        if (!ReferenceEquals(b, baglanti)) return;
        // Control messages are handled here; any other type is session traffic.
        switch (t)
        {
            case Tip.GelenIstek:
                GelenIstek(Cerceve.Coz<GelenMsg>(v));
                break;
            case Tip.Eslesti:
                Eslesti(Cerceve.Coz<EslestiMsg>(v));
                break;
            case Tip.Hata:
                // The server rejected the request, so the button is enabled again and the reason
                // is shown.
                istekBekliyor = false;
                baglanDugme.IsEnabled = true;
                mesaj.Foreground = T.Sari;
                mesaj.Text = Cerceve.Coz<HataMsg>(v).Mesaj;
                break;
            case Tip.Bitir:
                // Either open session ends; the watcher window is given the reason to display.
                paylasim?.Kapat();
                izleme?.Kapat(false, "Karşı taraf bağlantıyı bitirdi.");
                break;
            case Tip.CevrimiciYanit:
                // The whole set is replaced, a null list counts as empty, and the current page's
                // dots are then refreshed.
                cevrimiciIdler = [.. Cerceve.Coz<CevrimiciMsg>(v).Idler ?? []];
                cevrimiciGuncellendi?.Invoke();
                break;
            default:
                // Session traffic goes to the sharing session when there is one, otherwise to the
                // watcher window.
                if (paylasim is not null) paylasim.Isle(t, v);
                else izleme?.Isle(t, v);
                break;
        }
    }

    /// <summary>
    /// Sends a negative answer with every flag false and the given reason.
    /// </summary>
    void Reddet(Baglanti b, string neden) => b.Gonder(Tip.Yanit, Cerceve.Json(new YanitMsg(false, false, false, neden)));

    /// <summary>
    /// Checks in order: busy, too many wrong passwords, unattended password, one-time password, and
    /// finally user approval. A request counts as a wrong attempt only when it matches neither
    /// password.
    /// </summary>
    void GelenIstek(GelenMsg g)
    {
        // Geldi dispatches only when the sender is the current connection, so this is non-null
        // here. The local copy keeps the answer on the connection the request came in on, even
        // across the modal dialog.
        var b = baglanti!;

        // Only one session at a time: an incoming request is refused while this side is sharing,
        // watching, waiting for its own outgoing request to be answered or showing an approval.
        if (paylasim is not null || izleme is not null || istekBekliyor || onayAcik)
        {
            Reddet(b, "Karşı bilgisayar şu an başka bir bağlantıda.");
            return;
        }

        // For example, after five wrong attempts within five minutes every request, including one
        // with the unattended password, is refused until the oldest attempt ages out.
        hataliDenemeler.RemoveAll(z => DateTime.Now - z > TimeSpan.FromMinutes(5));
        if (hataliDenemeler.Count >= 5)
        {
            Reddet(b, "Çok fazla yanlış şifre denendi. Birkaç dakika sonra yeniden deneyin.");
            return;
        }

        // Gözetimsiz erişim şifresi: geçerliyse pencere açılmaz, bağlantı
        // doğrudan paylaşmaya geçer. Geçici şifreye dokunulmaz.
        if (Veri.GozetimsizSifreDogru(g.Sifre))
        {
            // Accepts with control and file flags set and shows no dialog.
            b.Gonder(Tip.Yanit, Cerceve.Json(new YanitMsg(true, true, true)));
            return;
        }
        // An exact, case-sensitive comparison.
        if (!string.Equals(g.Sifre, sifre, StringComparison.Ordinal))
        {
            hataliDenemeler.Add(DateTime.Now);
            Reddet(b, "Şifre yanlış. Karşı tarafın ekranındaki şifreyi girin.");
            return;
        }

        // The dialog is owned by this window only while the window is visible.
        var onay = new OnayPenceresi(g.Ad, g.KimdenId);
        if (IsVisible) onay.Owner = this;
        onayAcik = true;
        onay.ShowDialog();
        onayAcik = false;
        // Once a request is accepted, the same password cannot be used again.
        if (onay.Kabul) SifreYenile();
        // The answer carries the user's control and file choices; a reason is included only on
        // rejection.
        b.Gonder(Tip.Yanit, Cerceve.Json(new YanitMsg(onay.Kabul, onay.Kontrol, onay.Dosya, onay.Kabul ? null : "Bağlantı isteği reddedildi.")));
    }

    // Sonlanan oturum geçmişe düşer (iki tarafta da tutulur).
    void OturumuKaydet()
    {
        // Returns when no session is recorded. The field is cleared before writing, so one session
        // produces a single history entry.
        if (acikOturum is not { } oturum) return;
        var (baslangic, karsi) = oturum;
        acikOturum = null;
        var saniye = (int)(DateTime.Now - baslangic).TotalSeconds;
        // Duration is whole seconds. The entry counts as outgoing when this side was the watcher,
        // meaning not the one sharing.
        Veri.GecmiseEkle(new GecmisKaydi(baslangic, saniye, karsi.KarsiId, karsi.KarsiAd, !karsi.Paylasan));
        // Geçmiş ya da bağlan sayfasındaysa tazele.
        if (seciliSayfa is "gecmis" or "baglan") SayfaAc(seciliSayfa);
    }

    /// <summary>
    /// Records the start time and the peer, then starts the side given by Paylasan. The sharing
    /// side runs a session and minimizes this window; the watching side opens a session window
    /// whose close records history and brings this window back.
    /// </summary>
    void Eslesti(EslestiMsg e)
    {
        var b = baglanti!;
        mesaj.Text = "";
        acikOturum = (DateTime.Now, e);
        if (e.Paylasan)
        {
            paylasim = new PaylasimOturumu(b, e);
            // When sharing ends, the field is cleared before recording so a new session can start.
            paylasim.Bitti += () => { paylasim = null; OturumuKaydet(); };
            paylasim.Baslat();
            // Minimized only when visible, so a window already in the tray stays hidden.
            if (IsVisible) WindowState = WindowState.Minimized;
        }
        else
        {
            // Only the watching side had sent a request, so the pending flag is cleared here.
            istekBekliyor = false;
            izleme = new OturumPenceresi(b, e);
            izleme.Closed += (_, _) =>
            {
                // The reason is read before the field is cleared.
                var neden = izleme?.KapanisNedeni;
                izleme = null;
                // Connecting is allowed again only if the server connection is still up.
                baglanDugme.IsEnabled = baglanti != null;
                OturumuKaydet();
                if (neden != null)
                {
                    mesaj.Foreground = T.Sari;
                    mesaj.Text = neden;
                }
                Goster();
                // Ücretsiz sürümde oturum süresi dolunca lisans ekranı öne gelir.
                if (!Lisans.Lisansli && neden?.StartsWith("Ücretsiz sürümde") == true)
                    Dispatcher.BeginInvoke(() => new LisansPenceresi { Owner = this }.ShowDialog());
            };
            izleme.Show();
        }
    }
}
