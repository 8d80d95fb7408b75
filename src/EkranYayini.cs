/*
 * Captures the chosen screen, or the whole virtual screen, with the cursor drawn in, and shrinks
 * it when the quality profile's width limit requires. It then compares the frame with the previous
 * one in 128-pixel tiles. Changed tiles go out as JPEG in one packet: width, height and tile
 * count, then for each tile its x, y, width and height as 16-bit values, the JPEG length and the
 * JPEG bytes. Bitmaps, the previous frame's bytes and the full-frame flag persist between Yakala
 * calls, and Ayarla or any size change forces a whole frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace IxriRa.Destek;

/// <summary>
/// Ekranı her seferinde bütünüyle göndermek yerine önceki kareyle aynı olan 128×128'lik
/// karolar hiç gönderilmez; değişenler JPEG olarak gider.
/// </summary>
sealed class EkranYayini : IDisposable
{
    public const int Karo = 128;

    /// <summary>Son yakalanan ekran alanı.</summary>
    public System.Drawing.Rectangle Alan { get; private set; }
    private Bitmap? ham, olcekli;
    /// <summary>
    /// Raw pixel bytes of the last frame, row padding included; tiles are compared against it byte
    /// for byte.
    /// </summary>
    private byte[]? onceki;
    /// <summary>Yayınlanan ekranın indisi; geçersizse (-1 dahil) tüm sanal ekran yakalanır.</summary>
    private int ekran;
    public int Ekran => ekran;
    /// <summary>Profiller'deki seçili profilin indisi.</summary>
    public int Kalite => kalite;
    public static string[] EkranAdlari() =>
        Screen.AllScreens.Select((s, i) => $"Ekran {i + 1}{(s.Primary ? " (ana)" : "")} · {s.Bounds.Width}×{s.Bounds.Height}").ToArray();

    private int kalite = 1; // varsayılan orta profil
    /// <summary>
    /// While true, the next Yakala sends every tile instead of only the changed ones.
    /// </summary>
    private bool tamGonder = true;

    /// <summary>
    /// If no screen is marked primary, FindIndex gives -1 and the whole virtual screen is captured.
    /// </summary>
    public EkranYayini() =>
        ekran = Array.FindIndex(Screen.AllScreens, s => s.Primary);

    public void Ayarla(int yeniEkran, int yeniKalite)
    {
        var ekranlar = Screen.AllScreens;
        // An out-of-range index keeps the current screen, while -1 is accepted and selects all
        // screens; the quality is clamped, e.g. 5 becomes 2.
        ekran = yeniEkran >= -1 && yeniEkran < ekranlar.Length ? yeniEkran : ekran;
        kalite = Math.Clamp(yeniKalite, 0, Profiller.Length - 1);
        tamGonder = true;
    }

    private Rectangle SecilenAlan()
    {
        var ekranlar = Screen.AllScreens;
        if (ekran < 0 || ekran >= ekranlar.Length) return SystemInformation.VirtualScreen;
        return ekranlar[ekran].Bounds;
    }

    /// <summary>Ekranı yakalar; yalnız değişen karoları JPEG olarak paketler, değişiklik yoksa null döner.</summary>
    public byte[]? Yakala()
    {
        var alan = SecilenAlan();

        var (maks, kal) = Profiller[kalite];
        var w = alan.Width; var h = alan.Height;
        // For example a 3840×2160 screen with the 1920 limit gives h = 2160·1920/3840 = 1080 and w
        // = 1920.
        if (w > maks) { h = (int)((double)h * maks / w); w = maks; }
        w &= ~1; h &= ~1; // genişlik ve yükseklik çift sayıya yuvarlanır

        if (ham is null || ham.Width != alan.Width || ham.Height != alan.Height)
        {
            ham?.Dispose();
            ham = new Bitmap(alan.Width, alan.Height, PixelFormat.Format32bppRgb);
            tamGonder = true;
        }

        // Yakalanan alan değiştiyse önceki kareyle karşılaştırma anlamsız; tam kare gönderilir.
        if (alan != Alan) tamGonder = true;
        Alan = alan;

        using (var g = Graphics.FromImage(ham))
        {
            g.CopyFromScreen(alan.Left, alan.Top, 0, 0, alan.Size, CopyPixelOperation.SourceCopy);
            Imlec.Ciz(g, alan.Left, alan.Top); // imleç de karenin içine çizilir
        }
        var kaynak = ham;
        // Scaling also happens when only the rounding changed the size, e.g. a 1365-wide capture
        // is redrawn at 1364.
        if (w != alan.Width || h != alan.Height)
        {
            if (olcekli is null || olcekli.Width != w || olcekli.Height != h) { olcekli?.Dispose(); olcekli = new Bitmap(w, h, PixelFormat.Format32bppRgb); tamGonder = true; }
            using var g = Graphics.FromImage(olcekli);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(ham, 0, 0, w, h);
            kaynak = olcekli;
        }

        var veri = kaynak.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        var adim = veri.Stride; // satır adımı genişliğin 4 katından farklı olabilir
        var son = new byte[adim * h];
        System.Runtime.InteropServices.Marshal.Copy(veri.Scan0, son, 0, son.Length);
        kaynak.UnlockBits(veri);

        var karolar = new List<Rectangle>();
        // A differing byte length also forces a full frame, which keeps Farkli from comparing
        // buffers of different sizes.
        var tamKare = tamGonder || onceki is null || onceki.Length != son.Length;
        for (var y = 0; y < h; y += Karo)
            for (var x = 0; x < w; x += Karo)
            {
                // Edge tiles are cut short: at width 1366 the last column starts at 1280 and is 86
                // pixels wide.
                var k = new Rectangle(x, y, Math.Min(Karo, w - x), Math.Min(Karo, h - y));
                if (tamKare || Farkli(son, onceki!, adim, k)) karolar.Add(k);
            }
        // The new frame becomes the reference even when nothing changed and null is returned.
        onceki = son;
        tamGonder = false;
        if (karolar.Count == 0) return null;

        var toplam = ((w + Karo - 1) / Karo) * ((h + Karo - 1) / Karo);
        // The tile count rounds up: 1920×1080 gives 15×9 = 135 tiles, so more than 81 changed
        // tiles are sent as one whole-frame JPEG instead.
        if (karolar.Count > toplam * 0.6) karolar = [new Rectangle(0, 0, w, h)];

        using var cikis = new MemoryStream();
        using var b = new BinaryWriter(cikis);
        b.Write(w); b.Write(h); b.Write(karolar.Count);
        using var kodlayici = new EncoderParameters(1);
        kodlayici.Param[0] = new EncoderParameter(Encoder.Quality, kal);
        foreach (var k in karolar)
        {
            using var parca = kaynak.Clone(k, PixelFormat.Format24bppRgb);
            using var jmem = new MemoryStream();
            parca.Save(jmem, Jpeg, kodlayici);
            // Width is at most the profile limit of 2560, so x and width fit in 16 bits.
            b.Write((short)k.X); b.Write((short)k.Y); b.Write((short)k.Width); b.Write((short)k.Height);
            b.Write((int)jmem.Length);
            jmem.WriteTo(cikis);
        }
        b.Flush();
        return cikis.ToArray();
    }

    private static bool Farkli(byte[] a, byte[] b, int adim, Rectangle k)
    {
        // Format32bppRgb uses four bytes per pixel, so pixel column x starts at byte x·4 within
        // its row.
        var x0 = k.X * 4;
        var genislik = k.Width * 4;
        for (var y = k.Y; y < k.Bottom; y++)
        {
            var i = y * adim + x0;
            if (!a.AsSpan(i, genislik).SequenceEqual(b.AsSpan(i, genislik))) return true;
        }
        return false;
    }

    public void Dispose() { ham?.Dispose(); olcekli?.Dispose(); }
    /// <summary>
    /// Looked up once; First throws if no JPEG encoder is installed.
    /// </summary>
    private static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);

    /// <summary>Kalite profilleri: en büyük genişlik, JPEG kalitesi.</summary>
    private static readonly (int Genislik, long Kalite)[] Profiller = { (2560, 80L), (1920, 62L), (1366, 45L) };
}
