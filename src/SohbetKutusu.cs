/*
 * Builds the chat side panel: a title on top, a bottom row with a file button, a text box and a
 * send button, and a scrolling list of bubbles filling the rest. Typed text is first shown locally
 * as the user's own bubble and then raised through MesajGonder. The + button only raises
 * DosyaGonderIste, and is enabled only when the constructor gets permission. DosyaGeldi adds a
 * card for a received temporary file that either deletes it or moves it into the user's Downloads
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IxriRa.Destek;

/// <summary>Sağ kenardaki metin sohbeti paneli.</summary>
internal sealed class SohbetKutusu : Border
{
    private readonly StackPanel mesajlar;
    private readonly ScrollViewer kaydirici;
    private readonly TextBox giris;

    /// <summary>Kullanıcı mesaj gönderdi.</summary>
    public event Action<string>? MesajGonder;

    /// <summary>Dosya gönderme isteği.</summary>
    public event Action? DosyaGonderIste;

    public SohbetKutusu(bool dosyaIzni)
    {
        Background = T.Panel;
        BorderBrush = T.Cizgi;
        BorderThickness = new Thickness(1, 0, 0, 0);

        // Title and input row are docked before the scroll viewer is added; as the DockPanel's
        // last child, the viewer fills the remaining space.
        DockPanel ana = new();
        TextBlock baslik = T.Metin("Sohbet", 15, kalin: true);
        baslik.Margin = new Thickness(14, 12, 14, 12);
        DockPanel.SetDock(baslik, Dock.Top);
        ana.Children.Add(baslik);

        DockPanel alt = new() { Margin = new Thickness(10) };
        DockPanel.SetDock(alt, Dock.Bottom);

        Button ekle = T.Ikincil("+", 40);
        ekle.Width = 44;
        ekle.Padding = new Thickness(0);
        ekle.FontSize = 20;
        ekle.ToolTip = "Dosya gönder";
        ekle.IsEnabled = dosyaIzni;
        ekle.Click += (_, _) => DosyaGonderIste?.Invoke();

        Button gonder = T.Dugme("Gönder", null, null, 40);
        gonder.Click += (_, _) => Gonder();

        giris = T.Giris("Mesaj yazın");
        giris.KeyDown += (_, e) =>
        {
            // Enter sends, and marking the key handled stops the text box from processing it
            // further.
            if (e.Key == Key.Enter)
            {
                Gonder();
                e.Handled = true;
            }
        };
        giris.Margin = new Thickness(8, 0, 8, 0);

        DockPanel.SetDock(ekle, Dock.Left);
        DockPanel.SetDock(gonder, Dock.Right);
        alt.Children.Add(ekle);
        alt.Children.Add(gonder);
        // The text box is added after the two docked buttons so, as the last child, it stretches
        // between them.
        alt.Children.Add(giris);
        ana.Children.Add(alt);

        mesajlar = new StackPanel { Margin = new Thickness(12) };
        kaydirici = new ScrollViewer
        {
            Content = mesajlar,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = T.Kutu,
        };
        ana.Children.Add(kaydirici);
        Child = ana;
    }

    private void Gonder()
    {
        // Surrounding whitespace is trimmed; empty or whitespace-only input sends nothing and
        // leaves the box untouched.
        string metin = giris.Text.Trim();
        if (metin.Length == 0)
        {
            return;
        }
        giris.Clear();
        Ekle(metin, ben: true);
        MesajGonder?.Invoke(metin);
    }

    /// <summary>ben = kendi mesajımız (sağda), değilse karşı taraftan gelen (solda).</summary>
    public void Ekle(string metin, bool ben)
    {
        // The 40-unit margin is on the side away from the alignment: own messages align right with
        // space on the left, others align left with space on the right.
        Border balon = new()
        {
            Background = ben ? T.BenBalon : T.OBalon,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(11, 8, 11, 8),
            Margin = new Thickness(ben ? 40 : 0, 4, ben ? 0 : 40, 4),
            HorizontalAlignment = ben ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
            Child = new TextBlock { Text = metin, Foreground = T.Yazi, TextWrapping = TextWrapping.Wrap, FontSize = 13 },
        };
        mesajlar.Children.Add(balon);
        kaydirici.ScrollToEnd();
    }

    /// <summary>Sisteme bilgi mesajı (ör. "Masaüstü paylaşımı başladı").</summary>
    public void Bilgi(string metin)
    {
        TextBlock yazi = T.Metin(metin, 12, renk: T.Soluk);
        yazi.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        yazi.TextAlignment = TextAlignment.Center;
        yazi.Margin = new Thickness(0, 6, 0, 6);
        mesajlar.Children.Add(yazi);
        kaydirici.ScrollToEnd();
    }

    /// <summary>Karşıdan dosya geldi; kaydet veya reddet sorulur.</summary>
    public void DosyaGeldi(string gecici, string ad, long boyut)
    {
        StackPanel ic = new();
        ic.Children.Add(T.Metin($"{ad}  ·  {Boyut(boyut)}", 13, kalin: true));
        StackPanel dugmeler = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        Button reddet = T.Ikincil("Reddet", 34);
        Button kaydet = T.Dugme("Kaydet", yukseklik: 34);
        kaydet.Margin = new Thickness(8, 0, 0, 0);
        dugmeler.Children.Add(reddet);
        dugmeler.Children.Add(kaydet);
        ic.Children.Add(dugmeler);
        Border cerceve = new()
        {
            Background = T.Panel,
            BorderBrush = T.Cizgi,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 4, 0, 4),
            Child = ic,
        };

        reddet.Click += (_, _) =>
        {
            // Rejecting deletes the temporary file, ignoring IO errors, and replaces the card's
            // content with a note so neither button can be used again.
            try { File.Delete(gecici); } catch (IOException) { }
            cerceve.Child = T.Metin(ad + " reddedildi", 12, renk: T.Soluk);
        };
        kaydet.Click += (_, _) =>
        {
            try
            {
                // Files are saved under the user profile in Downloads\IxriRa Destek, and the
                // folder is created when it is missing.
                string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "IxriRa Destek");
                Directory.CreateDirectory(klasor);
                string hedef = Path.Combine(klasor, ad);
                // Finds a free name by adding a counter before the extension: if report.pdf exists
                // it tries "report (1).pdf", then "report (2).pdf", and so on.
                int sayac = 1;
                while (File.Exists(hedef))
                {
                    hedef = Path.Combine(klasor, $"{Path.GetFileNameWithoutExtension(ad)} ({sayac}){Path.GetExtension(ad)}");
                    sayac++;
                }
                // After the move the file no longer exists at gecici; the card then shows the
                // final path and Explorer opens with the file selected.
                File.Move(gecici, hedef);
                cerceve.Child = T.Metin("Kaydedildi: " + hedef, 12, renk: T.AcikYesil);
                Process.Start("explorer.exe", "/select,\"" + hedef + "\"");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // On an IO or access error the card shows the message in place of the buttons, so
                // this card offers no second attempt.
                cerceve.Child = T.Metin("Kaydedilemedi: " + ex.Message, 12, renk: T.Sari);
            }
        };

        mesajlar.Children.Add(cerceve);
        kaydirici.ScrollToEnd();
    }

    /// <summary>
    /// Picks the unit by binary thresholds of 1024, 1024² and 1024³: 500 gives "500 B" and 1536
    /// gives "1.5 KB", with the decimal separator taken from the current culture. GB keeps two
    /// decimals, KB and MB one.
    /// </summary>
    public static string Boyut(long b) => b switch
    {
        < 1024 => $"{b} B",
        < 1048576 => $"{b / 1024.0:0.#} KB",
        < 1073741824 => $"{b / 1048576.0:0.#} MB",
        _ => $"{b / 1073741824.0:0.##} GB",
    };
}
