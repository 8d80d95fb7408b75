/*
 * Shows a two-pane window: the left pane lists this machine's folders directly through
 * DosyaIslem.Listele, while the right pane sends a listing request over the connection and only
 * changes when the answer is handed to UzakListe. Uploads send the selected local files one after
 * another on a worker thread. Downloads send one request per file and record the local target
 * folder. IndirmeGeldi places an arriving file only if its target folder was recorded, and the
 * bottom status line reports each step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Brushes = System.Windows.Media.Brushes;

namespace IxriRa.Destek;

/// <summary>Yerel ve uzak bilgisayar arasında dosya aktarımı için iki bölmeli pencere.</summary>
sealed class DosyaYoneticisi : Window
{
    private readonly Baglanti baglanti;
    private readonly Bolme yerel, uzak;
    private readonly TextBlock durum = T.Metin("Dosya seçip ortadaki düğmelerle gönderin ya da indirin. Klasöre girmek için çift tıklayın.", 12, renk: T.Soluk);
    /// <summary>İndirme istenen hedef klasörler; yalnız bunlara gelen dosyalar bu pencereye ait sayılır.</summary>
    private readonly HashSet<string> bekleyenIndirmeler = new(StringComparer.OrdinalIgnoreCase);

    public DosyaYoneticisi(Baglanti b, string karsiAd)
    {
        baglanti = b;
        T.PencereAyarla(this, "Dosya aktarımı — " + karsiAd + " — IxriRa Destek", 1100, 680);
        // The callbacks read the yerel and uzak fields when they are invoked, not when they are
        // created, so they work once the constructor calls Ac below.
        yerel = new Bolme("BU BİLGİSAYAR", yol => yerel.Goster(DosyaIslem.Listele(yol)));
        // Nothing in the remote pane changes here; it updates only when a reply reaches UzakListe,
        // which passes it to Goster.
        uzak = new Bolme("UZAK BİLGİSAYAR · " + karsiAd, yol => baglanti.Gonder(Tip.DosyaListeIste, Cerceve.Json(new DosyaListeIsteMsg(yol))));

        var kok = new Grid { Margin = new Thickness(16) };
        kok.ColumnDefinitions.Add(new ColumnDefinition());
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        kok.ColumnDefinitions.Add(new ColumnDefinition());
        kok.RowDefinitions.Add(new RowDefinition());
        kok.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        kok.Children.Add(yerel);

        // Gönder/İndir sütunu.
        var dugmeler = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        var gonder = T.Dugme("Gönder  →", null, null, 42);
        gonder.Click += async (_, _) => await Gonder();
        var indir = T.Ikincil("←  İndir", yukseklik: 42);
        indir.Margin = new Thickness(0, 10, 0, 0);
        indir.Click += (_, _) => Indir();
        dugmeler.Children.Add(gonder);
        dugmeler.Children.Add(indir);
        Grid.SetColumn(dugmeler, 1);
        kok.Children.Add(dugmeler);

        Grid.SetColumn(uzak, 2);
        kok.Children.Add(uzak);
        Grid.SetRow(durum, 1);
        Grid.SetColumnSpan(durum, 3);
        durum.Margin = new Thickness(2, 12, 0, 0);
        kok.Children.Add(durum);
        Content = kok;

        // An empty path opens the root view: shortcuts and ready drives locally, and a root
        // listing request for the remote side.
        yerel.Ac("");
        uzak.Ac("");
    }

    public void UzakListe(DosyaListeMsg m) => uzak.Goster(m);

    private async Task Gonder()
    {
        // SeciliDosyalar leaves out folders, so a selection of only folders counts as empty.
        var secili = yerel.SeciliDosyalar().ToList();
        if (secili.Count == 0) { Bilgi("Soldan gönderilecek dosyaları seçin (klasörler henüz gönderilemez).", T.Sari); return; }
        if (string.IsNullOrEmpty(uzak.Yol)) { Bilgi("Sağda dosyanın gideceği klasörü açın.", T.Sari); return; }
        var tamam = 0;
        // The folders are fixed when the upload starts, so browsing either pane meanwhile does not
        // change where later files are read from or sent to.
        var (kaynak, hedef) = (yerel.Yol, uzak.Yol);
        foreach (var ad in secili)
        {
            Bilgi($"{ad} gönderiliyor… ({tamam + 1}/{secili.Count})");
            // Each file is awaited before the next starts, so at most one upload runs at a time;
            // the progress callback is ignored and a false result only leaves the counter
            // unchanged.
            if (await Task.Run(() => DosyaAktarim.GonderAsync(baglanti, Path.Combine(kaynak, ad), _ => { }, hedef)))
                tamam++;
        }
        Bilgi($"{tamam} / {secili.Count} dosya gönderildi.", tamam == secili.Count ? T.AcikYesil : T.Sari);
    }

    private void Indir()
    {
        var secili = uzak.SeciliDosyalar().ToList();
        if (secili.Count == 0) { Bilgi("Sağdan indirilecek dosyaları seçin (klasörler henüz indirilemez).", T.Sari); return; }
        if (string.IsNullOrEmpty(yerel.Yol)) { Bilgi("Solda dosyanın ineceği klasörü açın.", T.Sari); return; }
        // Only the folder is recorded, not the file names, so IndirmeGeldi accepts any arriving
        // file aimed at this folder; the set compares case-insensitively.
        bekleyenIndirmeler.Add(yerel.Yol);
        foreach (var ad in secili)
            baglanti.Gonder(Tip.DosyaIndirIste, Cerceve.Json(new DosyaMsg(Path.Combine(uzak.Yol, ad), 0, 0, yerel.Yol)));
        Bilgi($"{secili.Count} dosya isteniyor…");
    }

    /// <summary>İndirilen dosya istenen klasöre gidiyorsa yerleştirir ve true döner; başka bir hedefe gelen dosyaya dokunmaz.</summary>
    public bool IndirmeGeldi(string gecici, string ad, string hedef)
    {
        // Returning false leaves the temporary file untouched for the caller, for example when the
        // folder was never requested from this window.
        if (!bekleyenIndirmeler.Contains(hedef)) return false;

        // Yerlestir keeps only the file name and adds " (1)", " (2)" on name clashes. If the move
        // fails, it deletes the temporary file and returns null.
        var saklanan = DosyaIslem.Yerlestir(gecici, ad, hedef);
        Bilgi(saklanan is null ? ad + " kaydedilemedi." : "İndirildi: " + saklanan, saklanan is null ? T.Sari : T.AcikYesil);
        if (string.Equals(yerel.Yol, hedef, StringComparison.OrdinalIgnoreCase)) yerel.Ac(hedef); // açık klasöre indiyse listeyi yenile
        return true;
    }

    private void Bilgi(string s, System.Windows.Media.Brush? renk = null) { durum.Text = s; durum.Foreground = renk ?? T.Soluk; }

    /// <summary>Dosya yöneticisinin bir bölmesi: yol çubuğu ve klasör listesi.</summary>
    private sealed class Bolme : Border
    {
        /// <summary>
        /// An empty Yol means the root view of shortcuts and drives; it changes only in Goster,
        /// after a listing without an error.
        /// </summary>
        public string Yol { get; private set; } = "";
        private readonly Action<string> ac;
        private readonly TextBox yolKutu = T.Giris("", 14);
        private readonly ListBox liste = new() { Background = T.Kutu, BorderBrush = T.Cizgi, Foreground = T.Yazi, SelectionMode = SelectionMode.Extended, FontSize = 13 };
        private readonly TextBlock hata = T.Metin("", 12, renk: T.Sari);
        /// <summary>
        /// Kept in the same order as liste.Items, so an item's index also indexes this array in the
        /// double-click handler and in SeciliDosyalar.
        /// </summary>
        private DosyaOge[] ogeler = Array.Empty<DosyaOge>();

        public Bolme(string baslik, Action<string> ac)
        {
            this.ac = ac;
            Background = T.Panel; BorderBrush = T.Cizgi; BorderThickness = new Thickness(1); CornerRadius = new CornerRadius(14); Padding = new Thickness(14);
            var panel = new DockPanel();
            var onBaslik = T.Metin(baslik, 12, kalin: true, renk: T.Soluk);
            onBaslik.Margin = new Thickness(0, 0, 0, 8);
            DockPanel.SetDock(onBaslik, Dock.Top);
            panel.Children.Add(onBaslik);

            var cubuk = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var ust = T.Ikincil("↑", yukseklik: 38);
            ust.Width = 42; ust.Padding = new Thickness(0); ust.ToolTip = "Üst klasör";
            // Ust works only on the path string, so it serves the remote pane too; at a root such
            // as C:\ it returns an empty path and the drive view opens.
            ust.Click += (_, _) => Ac(DosyaIslem.Ust(Yol));
            var sur = T.Ikincil("⌂", yukseklik: 38);
            sur.Width = 42; sur.Padding = new Thickness(0); sur.Margin = new Thickness(6, 0, 6, 0); sur.ToolTip = "Sürücüler";
            sur.Click += (_, _) => Ac(""); // boş yol = sürücüler
            DockPanel.SetDock(ust, Dock.Left); DockPanel.SetDock(sur, Dock.Left);
            cubuk.Children.Add(ust); cubuk.Children.Add(sur);
            yolKutu.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Ac(yolKutu.Text.Trim()); };
            cubuk.Children.Add(yolKutu);
            DockPanel.SetDock(cubuk, Dock.Top);
            panel.Children.Add(cubuk);
            DockPanel.SetDock(hata, Dock.Bottom);
            panel.Children.Add(hata);
            liste.MouseDoubleClick += (_, _) =>
            {
                // In the root view Yol is empty and entry names are full paths, so Path.Combine
                // returns the name itself, e.g. "" and "D:\" give "D:\".
                if (liste.SelectedIndex >= 0 && ogeler[liste.SelectedIndex] is { Klasor: true } o) Ac(Path.Combine(Yol, o.Ad));
            };
            panel.Children.Add(liste);
            Child = panel;
        }

        public void Ac(string yol) => ac(yol);

        public void Goster(DosyaListeMsg m)
        {
            hata.Text = m.Hata ?? "";
            // On an error the old list, Yol and path box stay as they were, so a mistyped path
            // only shows the message.
            if (m.Hata is not null) return;
            Yol = m.Yol;
            yolKutu.Text = m.Yol.Length == 0 ? "Sürücüler ve klasörler" : m.Yol;
            ogeler = m.Ogeler;
            liste.Items.Clear();
            foreach (var o in ogeler)
            {
                var satir = new DockPanel();
                // In the root view only drives carry a size, namely their free space, so they show
                // "… boş" while shortcuts stay blank; elsewhere folders show nothing and files
                // show their size.
                var ek = T.Metin(o.Klasor ? (Yol.Length == 0 && o.Boyut > 0 ? SohbetKutusu.Boyut(o.Boyut) + " boş" : "") : SohbetKutusu.Boyut(o.Boyut), 12, renk: T.Soluk);
                DockPanel.SetDock(ek, Dock.Right);
                satir.Children.Add(ek);
                // Kök listesinde kısayollar ve sürücüler tam yol olarak gelir; tanıdık adlarıyla gösterilir.
                var ad = Yol.Length > 0 ? o.Ad
                    : o.Ad.EndsWith("\\Desktop", StringComparison.OrdinalIgnoreCase) ? "Masaüstü"
                    : o.Ad.EndsWith("\\Documents", StringComparison.OrdinalIgnoreCase) ? "Belgeler"
                    : o.Ad.EndsWith("\\Downloads", StringComparison.OrdinalIgnoreCase) ? "İndirilenler"
                    : "Yerel disk (" + o.Ad.TrimEnd('\\') + ")";
                // For example a root entry "D:\" matches none of the shortcut endings and becomes
                // "Yerel disk (D:)".
                satir.Children.Add(new TextBlock { Text = (o.Klasor ? "📁  " : "📄  ") + ad, Foreground = T.Yazi, TextTrimming = TextTrimming.CharacterEllipsis });
                liste.Items.Add(new ListBoxItem { Content = satir, Padding = new Thickness(6, 4, 6, 4), HorizontalContentAlignment = HorizontalAlignment.Stretch });
            }
        }

        /// <summary>
        /// Selected items are mapped back to their index to read the matching entry, dropping
        /// folders and any item not found in the list.
        /// </summary>
        public IEnumerable<string> SeciliDosyalar() =>
            liste.SelectedItems.Cast<ListBoxItem>().Select(i => liste.Items.IndexOf(i)).Where(i => i >= 0 && !ogeler[i].Klasor).Select(i => ogeler[i].Ad);
    }
}
