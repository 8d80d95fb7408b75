using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxriRa.Destek;

/// <summary>
/// Dosya yöneticisinin arkası: klasör listeleme, üst klasöre çıkma ve gelen
/// dosyayı hedef klasöre yerleştirme.
/// </summary>
static class DosyaIslem
{
    /// <summary>
    /// Gizli ve sistem öğeleri hariç; önce klasörler, sonra dosyalar, ikisi de
    /// ad sırasıyla; en çok 5000 öğe.
    ///
    /// Boş yol istendiğinde Masaüstü/Belgeler/İndirilenler kısayolları ve
    /// hazır sürücüler gelir.
    /// </summary>
    public static DosyaListeMsg Listele(string yol)
    {
        try
        {
            if (string.IsNullOrEmpty(yol))
            {
                // The root listing holds full paths in DosyaOge.Ad; Bolme.Goster maps them back to
                // display names by their path ending, so the display name here goes unused.
                var k = new List<DosyaOge>();
                foreach (var (Yol, Ad) in Kisayollar())
                    if (System.IO.Directory.Exists(Yol))
                        k.Add(new(Yol, true, 0, System.IO.Directory.GetLastWriteTime(Yol)));
                foreach (var d in System.IO.DriveInfo.GetDrives().Where(d => d.IsReady))
                    k.Add(new(d.Name, true, d.TotalFreeSpace, DateTime.MinValue));
                return new DosyaListeMsg("", k.ToArray(), null);
            }
            var dizin = new System.IO.DirectoryInfo(yol);
            // Folders and files are sorted separately and then concatenated, so the 5000 cap drops
            // files first, never folders ahead of files.
            var ogeler = dizin.EnumerateDirectories()
                .Where(d => (d.Attributes & (System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System)) == 0)
                .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(d => new DosyaOge(d.Name, true, 0, d.LastWriteTime))
                .Concat(dizin.EnumerateFiles()
                    .Where(f => (f.Attributes & (System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System)) == 0)
                    .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(f => new DosyaOge(f.Name, false, f.Length, f.LastWriteTime)))
                .Take(5000)
                .ToArray();
            return new DosyaListeMsg(dizin.FullName, ogeler, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            // On failure the requested path is echoed back with the error; Bolme.Goster then keeps
            // the previous listing and only shows the message.
            return new(yol, Array.Empty<DosyaOge>(), "Klasör açılamadı: " + e.Message);
        }
    }

    /// <summary>
    /// Masaüstü/Belgeler/İndirilenler dizinleri ve görünen adları.
    /// </summary>
    private static IEnumerable<(string Yol, string Ad)> Kisayollar()
    {
        yield return (System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), "Masaüstü");
        yield return (System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Belgeler");
        // Downloads is built from the profile path, not a special folder; if it does not exist,
        // Listele simply leaves it out.
        yield return (Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads"), "İndirilenler");
    }

    /// <summary>Üst klasör; kök (C:\) yukarısı boş — "sürücüler" (bkz. Listele).</summary>
    public static string Ust(string yol) =>
        string.IsNullOrEmpty(yol) || yol.Length <= 3 ? "" : Directory.GetParent(yol.TrimEnd('\\'))?.FullName ?? "";

    /// <summary>Geçici dosyayı klasöre taşı (zaten varsa (1), (2)... diye numaralandır); yeni yolu döner, taşınamazsa null.</summary>
    public static string? Yerlestir(string gecici, string ad, string klasor)
    {
        try
        {
            // GetFileName strips any directory part, so "..\\x.txt" becomes "x.txt" and stays
            // inside klasor.
            ad = Path.GetFileName(ad); // ada bir yol gömülmüşse hedef klasörden dışarı kaçırma
            var hedef = Path.Combine(klasor, ad);
            var s = 1;
            // Numbering counts from 1 and tries names until a free one turns up, e.g. "a.txt",
            // then "a (1).txt", then "a (2).txt".
            while (File.Exists(hedef))
                hedef = Path.Combine(klasor, $"{Path.GetFileNameWithoutExtension(ad)} ({s++}){Path.GetExtension(ad)}");
            File.Move(gecici, hedef);
            return hedef;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // On failure the temporary file is deleted so it does not pile up; a failed delete is
            // ignored, and null still tells the caller nothing was saved.
            try { File.Delete(gecici); } catch (IOException) { }
            return null;
        }
    }
}
