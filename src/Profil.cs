using System.IO;
using System.Security.Cryptography;

namespace IxriRa.Destek;

/// <summary>Kullanıcı klasörü, aktarma sunucusunun adresi, tek seferlik şifre ve günlük.</summary>
internal static class Profil
{
    /// <summary>Ayarların, defterin, lisansın ve numaranın durduğu klasör.</summary>
    public static string Klasor { get; private set; } = "";
    public static string Sunucu { get; private set; } = "sunucu.ixrira.example";
    public static int Port { get; private set; } = 443;

    /// <summary>Klasörü hazırlar; `--sunucu host:port` başka bir aktarma sunucusu seçer.</summary>
    public static void Hazirla(string[] args)
    {
        Klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "IxriRa Destek");
        Directory.CreateDirectory(Klasor);
        var i = Array.IndexOf(args, "--sunucu");
        if (i < 0 || i + 1 >= args.Length) return;
        var adres = args[i + 1];
        var iki = adres.LastIndexOf(':');
        if (iki > 0 && int.TryParse(adres[(iki + 1)..], out var port)) { Sunucu = adres[..iki]; Port = port; }
        else Sunucu = adres;
    }

    /// <summary>Harf ve rakamlardan 8 karakter, "xxxx-xxxx" biçiminde.</summary>
    public static string YeniSifre()
    {
        var s = RandomNumberGenerator.GetString("abcdefghjkmnpqrstuvwxyz23456789", 8);
        return s[..4] + "-" + s[4..];
    }

    /// <summary>"123456789" → "123 456 789"; 9 haneli olmayan olduğu gibi kalır.</summary>
    public static string IdBicim(string id) =>
        id.Length == 9 ? $"{id[..3]} {id[3..6]} {id[6..]}" : id;

    public static void Gunluk(string metin)
    {
        try { File.AppendAllText(Path.Combine(Klasor, "gunluk.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {metin}{Environment.NewLine}"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
