/*
 * Address-book entries, session history and user settings are stored as indented JSON files in
 * Profil.Klasor. Each change reads the whole file, edits the list and writes it back through a
 * temporary file; nothing is cached, so every read goes to disk. The same class also hashes the
 * unattended-access password with PBKDF2 and binds stored passwords to the current user with
 * ProtectedData.
 */
using System.IO;
using System.Text.Json;

namespace IxriRa.Destek;

/// <summary>Eşini elle eklemek için defter kaydı; şifre varsa korunmuş halde.</summary>
public record DefterKaydi(string Id, string Ad, string Not = "", string? SifreKorunmus = null);

public record GecmisKaydi(DateTime Baslangic, int Saniye, string KarsiId, string KarsiAd, bool Giden);

public record KullaniciAyar(bool GozetimsizAcik = false, string? GozetimsizOzet = null,
    string? GozetimsizTuz = null, bool BaslangictaAc = false, bool TepsiyeKucult = true,
    string? GorunenAd = null, int VarsayilanKalite = 1);

internal static class Veri
{
    static readonly JsonSerializerOptions Bicim = new() { WriteIndented = true };
    static string Yol(string ad) => Path.Combine(Profil.Klasor, ad);

    /// <summary>
    /// A missing file, an IO or JSON error, or a file holding the literal null all yield the given
    /// default; other exceptions still propagate.
    /// </summary>
    static T Oku<T>(string ad, T bos)
    {
        try
        {
            return File.Exists(Yol(ad))
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(Yol(ad))) ?? bos
                : bos;
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return bos; }
    }

    static void Yaz<T>(string ad, T deger)
    {
        // bozulmasın: geçici dosyaya yaz, sonra değiştir
        var tmp = Yol(ad) + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(deger, Bicim));
        File.Move(tmp, Yol(ad), true);
    }

    public static List<DefterKaydi> Defter() => Oku("defter.json", new List<DefterKaydi>());
    public static void DefterKaydet(List<DefterKaydi> l) => Yaz("defter.json", l);
    public static void DefterEkleGuncelle(DefterKaydi k)
    {
        var l = Defter();
        // An entry with the same Id is replaced in place, otherwise appended, and the list is
        // re-sorted by name, case-insensitively, in the current culture.
        var i = l.FindIndex(x => x.Id == k.Id);
        if (i >= 0) l[i] = k; else l.Add(k);
        DefterKaydet(l.OrderBy(x => x.Ad, StringComparer.CurrentCultureIgnoreCase).ToList());
    }
    /// <summary>
    /// Removal keeps the stored order and silently does nothing when the Id is absent.
    /// </summary>
    public static void DefterSil(string id) { var l = Defter(); l.RemoveAll(x => x.Id == id); DefterKaydet(l); }

    public static List<GecmisKaydi> Gecmis() => Oku("gecmis.json", new List<GecmisKaydi>());
    public static void GecmiseEkle(GecmisKaydi k)
    {
        var l = Gecmis();
        l.Insert(0, k);
        // New entries go first, so trimming to 300 drops the oldest; with 301 entries the last one
        // is removed.
        if (l.Count > 300)
            l.RemoveRange(300, l.Count - 300);
        Yaz("gecmis.json", l);
    }
    public static void GecmisiTemizle() => Yaz("gecmis.json", new List<GecmisKaydi>());

    public static KullaniciAyar Ayar() => Oku("ayarlar.json", new KullaniciAyar());
    public static void AyarKaydet(KullaniciAyar a) => Yaz("ayarlar.json", a);

    /// <summary>
    /// A null or empty display name falls back to the machine name.
    /// </summary>
    public static string GorunenAd => Ayar().GorunenAd is { Length: > 0 } s ? s : Environment.MachineName;

    /// <summary>PBKDF2-SHA256; tuz verilmezse yeni üretilir. (özet, tuz) döndürür.</summary>
    public static (string Ozet, string Tuz) SifreOzetle(string sifre, string? tuz = null)
    {
        // Passing the stored salt reproduces the stored hash for checking; omitting it creates a
        // fresh 16-byte salt for a new password.
        var tuzBytes = tuz is null ? System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)
                                   : Convert.FromBase64String(tuz);
        var ozet = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            System.Text.Encoding.UTF8.GetBytes(sifre), tuzBytes, 100_000,
            System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        return (Convert.ToBase64String(ozet), Convert.ToBase64String(tuzBytes));
    }
    public static bool GozetimsizSifreDogru(string sifre)
    {
        var a = Ayar();
        // Checking requires unattended access to be on, a stored hash and salt, and a password of
        // at least 8 characters.
        if (!a.GozetimsizAcik || a.GozetimsizOzet is null || a.GozetimsizTuz is null
            || sifre.Length < 8) return false;
        // FixedTimeEquals compares every byte instead of stopping at the first difference.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            Convert.FromBase64String(SifreOzetle(sifre, a.GozetimsizTuz).Ozet),
            Convert.FromBase64String(a.GozetimsizOzet));
    }

    /// <summary>Şifreyi (otomatik onayı) bu kullanıcıya bağlar; ele geçirilen dosya başka yerde işe yaramaz.</summary>
    public static string Koru(string s) => Convert.ToBase64String(
        System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(s), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser));
    /// <summary>
    /// Reverses Koru; empty input, bad Base64 or data protected for a different user give null
    /// instead of an exception.
    /// </summary>
    public static string? Coz(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        try
        {
            return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(s), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException) { return null; }
    }
}
