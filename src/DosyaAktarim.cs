/*
 * Sends a file over a Baglanti as one start message, a series of chunk messages and one end
 * message. On the receiving side it rebuilds each incoming file into a temporary file, keyed by
 * the sender's transfer number. Isle must see DosyaBasla before that transfer's chunks, because
 * chunks for unknown numbers are dropped. After DosyaBitti the stream is closed and Geldi hands
 * the temporary path to the handler, while Temizle discards whatever is still half received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace IxriRa.Destek;

/// <summary>Dosya paketlerini parçalara bölüp gönderen ve gelenleri yeniden birleştiren taraf.</summary>
internal sealed class DosyaAktarim
{
    /// <summary>
    /// Shared by every send in the process; Interlocked.Increment gives concurrent GonderAsync
    /// calls distinct numbers, the first being 1.
    /// </summary>
    private static int sayac;

    /// <summary>Dosya indirildi; (geçici yol, ad, boyut, hedef klasör).</summary>
    public event Action<string, string, long, string>? Geldi;

    /// <summary>Dosyayı gönderir; <paramref name="hedef"/> verilirse karşıda o klasöre konur.</summary>
    public static async Task<bool> GonderAsync(Baglanti b, string yol, Action<double> ilerleme, string? hedef = null)
    {
        int no = Interlocked.Increment(ref sayac);
        FileInfo bilgi = new(yol);
        DosyaMsg baslik = new(bilgi.Name, bilgi.Length, no, hedef);
        if (!await b.Gonder(Tip.DosyaBasla, Cerceve.Json(baslik)))
        {
            return false;
        }
        byte[] tampon = new byte[64 * 1024];
        long giden = 0;
        await using FileStream fs = new(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, tampon.Length, true);
        int n;
        while ((n = await fs.ReadAsync(tampon)) > 0)
        {
            if (!await b.Gonder(Tip.DosyaParca, Cerceve.Parca(no, tampon, n)))
            {
                return false;
            }
            giden += n;
            // Progress is a fraction: after 65536 bytes of a 262144-byte file it reports 0.25; a
            // zero length reports 1 instead of dividing by zero.
            ilerleme(bilgi.Length == 0 ? 1 : (double)giden / bilgi.Length);
        }
        return await b.Gonder(Tip.DosyaBitti, Cerceve.Json(baslik));
    }

    private readonly Dictionary<int, (FileStream Akis, string Ad, long Boyut, string Gecici, string Hedef)> gelenler = new();

    public void Isle(Tip t, byte[] v)
    {
        switch (t)
        {
            case Tip.DosyaBasla:
                {
                    DosyaMsg m = Cerceve.Coz<DosyaMsg>(v);
                    string ad = Path.GetFileName(m.Ad); // gösterim için temizle; takip numarasıyla eşleriz
                    // A blank name or a number that is already open makes the start message be
                    // ignored, so an open transfer is never replaced.
                    if (string.IsNullOrWhiteSpace(ad) || gelenler.ContainsKey(m.No))
                    {
                        return;
                    }
                    string dizin = Path.Combine(Path.GetTempPath(), "ZendeRa");
                    Directory.CreateDirectory(dizin);
                    string yol = Path.Combine(dizin, Guid.NewGuid().ToString("N") + ".part");
                    gelenler[m.No] = (new FileStream(yol, FileMode.CreateNew, FileAccess.Write), ad, m.Boyut, yol, m.Hedef);
                    break;
                }
            case Tip.DosyaParca:
                {
                    var (no, veri) = Cerceve.ParcaCoz(v);
                    if (gelenler.TryGetValue(no, out var akis))
                    {
                        akis.Akis.Write(veri.Span);
                    }
                    break;
                }
            case Tip.DosyaBitti:
                {
                    DosyaMsg m = Cerceve.Coz<DosyaMsg>(v);
                    if (!gelenler.Remove(m.No, out var a))
                    {
                        return;
                    }
                    // Geldi receives the number of bytes actually written, read before Dispose,
                    // not the size announced in the start message.
                    long boyut = a.Akis.Length;
                    a.Akis.Dispose();
                    Geldi?.Invoke(a.Gecici, a.Ad, boyut, a.Hedef);
                    break;
                }
        }
    }

    /// <summary>Bağlantı koptuğunda yarım kalan geçici dosyaları temizler.</summary>
    public void Temizle()
    {
        // Each unfinished transfer's stream is closed before its file is deleted; an IOException
        // on delete is swallowed so the remaining entries are still handled.
        foreach (var a in gelenler.Values)
        {
            a.Akis.Dispose();
            try
            {
                File.Delete(a.Gecici);
            }
            catch (IOException)
            {
            }
        }
        gelenler.Clear();
    }
}
