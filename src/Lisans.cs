/*
 * Checks license keys of the form SZL1-payload.signature and ties them to this computer. Coz
 * verifies the ECDSA signature and the payload shape, then Denetle checks product, machine code,
 * expiry and clock rollback. Yukle and Etkinlestir store the outcome in Gecerli, Hata and
 * SuresiDoldu. Short activation codes are sent to a server, and a pending or rejected code is kept
 * in aktivasyon.json for later polling. A purchase token in satin-alma.json links a browser
 * payment to this machine, and YoklamayiBaslat polls on a timer for both; Degisti fires after most
 * state changes.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxriRa.Destek;

/// <summary>
/// IxriRa Destek lisansı: `SZL1-{payload}.{imza}` biçimli, ECDSA ile imzalı ve bu bilgisayara
/// bağlı anahtarları yerelde doğrular; aktivasyon kodlarını sunucuyla lisansa çevirir.
/// </summary>
internal static class Lisans
{
    public const string Urun = "DESTEK";
    public static readonly DateTime KampanyaSonGun = new(2027, 6, 1);
    /// <summary>
    /// AddDays(1) keeps the whole final day inside the campaign: at 23:59 local time on
    /// KampanyaSonGun this is still true, and at midnight after it, false.
    /// </summary>
    public static bool KampanyaSuruyor => DateTime.Now < KampanyaSonGun.AddDays(1);
    public const int UcretsizDakika = 20;
    public const int UcretsizGorusmeDakika = 5;
    private const string AktiveAdres = "https://ixrira.example/api/aktive";
    /// <summary>
    /// Base64 SubjectPublicKeyInfo that Coz imports on every call to verify the signature half of a
    /// key.
    /// </summary>
    private const string AcikAnahtar =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEGyzlKR62QWZPfcBUbuXYQ4HTzkX4ihTrnphKDPCHMtWqT4Aw6jqUDdG1EyZ5KmKdutEdNddOTViyErG/dWUJzQ==";

    private static string LisansYolu => Path.Combine(Profil.Klasor, "lisans.key");
    private static string AktivasyonYolu => Path.Combine(Profil.Klasor, "aktivasyon.json");
    /// <summary>
    /// Holds the latest UTC time seen, in milliseconds, plus its HMAC seal, so SaatGeriAlindi can
    /// notice the clock moving backwards.
    /// </summary>
    private static string SonGorulenYolu => Path.Combine(Profil.Klasor, "durum.dat");

    /// <summary>
    /// Denetle fills these from payload fields c, id, i and e; Bitis stays null for a license with
    /// no expiry.
    /// </summary>
    public record Bilgi(string Ad, string No, string? Baslangic, string? Bitis);

    /// <summary>
    /// Null until Yukle accepts the stored key; at most one of Gecerli, Hata and SuresiDoldu is set
    /// after each Yukle.
    /// </summary>
    public static Bilgi? Gecerli { get; private set; }
    public static string? Hata { get; private set; }
    public static string? SuresiDoldu { get; private set; }
    public static bool Lisansli => Gecerli != null;

    /// <summary>
    /// Raised after a license is saved or removed, an activation code is stored or dropped, or a
    /// purchase starts or finishes.
    /// </summary>
    public static event Action? Degisti;

    // ---- imza denetimi -------------------------------------------------

    private static string? _kod;

    /// <summary>
    /// Bu bilgisayarın lisans kodu.
    /// </summary>
    public static string MakineKodu
    {
        get
        {
            // The derived code is cached in _kod, so the registry is read at most once per
            // process.
            if (_kod != null) return _kod;
            string ham;
            try
            {
                using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // MachineGuid is read from the 64-bit registry view; if the key or value is
                // missing, or reading throws, the computer name is used instead.
                ham = k?.GetValue("MachineGuid") as string ?? Environment.MachineName;
            }
            catch (Exception) { ham = Environment.MachineName; }
            // Trimming and lower-casing make the hash ignore case and stray spaces, and the fixed
            // prefix keeps this hash separate from other uses of the same GUID.
            var bayt = SHA256.HashData(Encoding.UTF8.GetBytes("IXRIRA-DESTEK|" + ham.Trim().ToLowerInvariant()));
            const string alfabe = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
            var sb = new StringBuilder();
            // Takes the first 16 hash bytes and maps each to the 32-symbol alphabet, giving
            // XXXX-XXXX-XXXX-XXXX; for example, byte 65 gives 65 % 32 = 1, which is '3'.
            for (int i = 0; i < 16; i++)
            {
                if (i > 0 && i % 4 == 0) sb.Append('-');
                sb.Append(alfabe[bayt[i] % 32]);
            }
            return _kod = sb.ToString();
        }
    }

    /// <summary>
    /// Upper-cases and keeps only ASCII letters and digits, so "abcd-efgh" and "ABCDEFGH" compare
    /// equal when machine codes are checked.
    /// </summary>
    private static string Sade(string? s) => new((s ?? "").ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());

    /// <summary>
    /// Converts base64url to standard base64 and restores the padding: length 86 gives (4 - 2) % 4
    /// = 2 '=' signs, and length 88 gives none.
    /// </summary>
    private static byte[] B64u(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    /// <summary>Kodun biçimini ve imzasını doğrular, içeriği döndürür. Geçersizse FormatException.</summary>
    private static JsonElement Coz(string metin)
    {
        // Whitespace is removed first, so a key pasted across several lines still parses.
        string kod = new(metin.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!kod.StartsWith("SZL1-")) throw new FormatException("Lisans anahtarı biçimi geçersiz (SZL1- ile başlar).");
        // The key must contain exactly one '.', and both halves must be non-empty; two dots or a
        // missing half is rejected.
        var parcalar = kod[5..].Split('.');
        if (parcalar.Length != 2 || parcalar[0].Length == 0 || parcalar[1].Length == 0)
            throw new FormatException("Lisans anahtarı bozuk.");

        bool imzaDogru;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(AcikAnahtar), out _);
            var imza = B64u(parcalar[1]);
            // The signed bytes are "SZL1." plus the payload's base64url text, not the decoded
            // JSON. The signature must be exactly 64 bytes in fixed-field r||s form. Any exception
            // here, such as bad base64, counts as a failed signature.
            imzaDogru = imza.Length == 64 &&
                ec.VerifyData(Encoding.ASCII.GetBytes("SZL1." + parcalar[0]), imza,
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception) { imzaDogru = false; }
        if (!imzaDogru)
            throw new FormatException("Lisans anahtarı doğrulanamadı (imza geçersiz). Anahtarı eksiksiz yapıştırın.");

        try
        {
            // Payload fields are read only after the signature passes. A missing v, p or m makes
            // GetProperty throw, and that error, like the explicit throws, is rewrapped below as
            // one "bozuk" FormatException.
            var doc = JsonDocument.Parse(B64u(parcalar[0])).RootElement;
            if (doc.GetProperty("v").GetInt32() != 1) throw new FormatException();
            if (doc.GetProperty("p").ValueKind != JsonValueKind.String) throw new FormatException();
            if (doc.GetProperty("m").ValueKind != JsonValueKind.String) throw new FormatException();
            return doc;
        }
        catch (Exception) { throw new FormatException("Lisans anahtarı bozuk."); }
    }

    /// <summary>
    /// Returns null for a missing or JSON-null field, the string for a string, and raw JSON text
    /// for anything else; for example, a numeric id 42 becomes "42".
    /// </summary>
    private static string? Al(JsonElement L, string ad) =>
        L.TryGetProperty(ad, out var v) && v.ValueKind != JsonValueKind.Null
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString())
            : null;

    /// <summary>
    /// Zero-padded yyyy-MM-dd text lets Denetle compare dates with an ordinal string comparison.
    /// </summary>
    private static string Bugun => DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>
    /// HMAC keyed with the machine code over the decimal timestamp, cut to 24 hex characters. A
    /// durum.dat copied from another computer, or edited by hand, fails the seal check.
    /// </summary>
    private static string Muhur(long t) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("DS-saat|" + MakineKodu),
            Encoding.UTF8.GetBytes(t.ToString())))[..24];

    /// <summary>Kayıtlı son görülen zamandan 36 saatten fazla geriye gidilmişse saat geri alınmış sayılır.</summary>
    private static bool SaatGeriAlindi()
    {
        long simdi = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        long son = 0;
        try
        {
            var parca = File.ReadAllText(SonGorulenYolu).Split('|');
            // A missing, malformed or unsealed file leaves son at 0, so rollback cannot be
            // reported until a valid mark exists.
            if (parca.Length == 2 && long.TryParse(parca[0], out var t) && parca[1] == Muhur(t)) son = t;
        }
        catch (Exception) { }
        // The 36-hour margin allows small clock corrections: with a mark at hour 100, a current
        // time of hour 60 is flagged (60 < 64), but hour 70 is not.
        bool geriAlindi = simdi < son - 36L * 3600 * 1000;
        // The mark only moves forward, so one run with a rolled-back clock cannot lower it. Every
        // call rewrites the file, and write failures are ignored.
        long yeni = Math.Max(simdi, son);
        try { File.WriteAllText(SonGorulenYolu, $"{yeni}|{Muhur(yeni)}"); }
        catch (Exception) { }
        return geriAlindi;
    }

    /// <summary>Lisansı denetler (ürün + makine + süre + geri alınmış saat). Geçmezse istisna.</summary>
    private static Bilgi Denetle(JsonElement L, bool geriAlindi)
    {
        var urun = Al(L, "p");
        // The checks run in order: product, machine, expiry, then rollback. The first failure
        // decides which exception and message the caller sees.
        if (urun != Urun) throw new InvalidOperationException("Bu anahtar IxriRa Destek için değil (" + urun + ").");
        if (Sade(Al(L, "m")) != Sade(MakineKodu))
            throw new InvalidOperationException("Bu lisans başka bir bilgisayar için üretilmiş " +
                $"(anahtardaki makine kodu: {Al(L, "m")}, bu bilgisayar: {MakineKodu}).");
        string? bitis = Al(L, "e");
        if (!string.IsNullOrEmpty(bitis))
        {
            // An expiry of day N stays valid through all of day N and fails once Bugun reaches day
            // N+1. TimeoutException is used only for expiry, so Yukle can report it apart from
            // other errors.
            if (string.CompareOrdinal(Bugun, bitis) > 0)
                throw new TimeoutException("Lisans süresi " + bitis + " tarihinde doldu.");
            // A rolled-back clock matters only for a license that has an expiry; a license without
            // one ignores it.
            if (geriAlindi) throw new InvalidOperationException("Bilgisayarın saati geri alınmış görünüyor; süreli lisans doğrulanamadı.");
        }
        return new Bilgi(Al(L, "c") ?? "", Al(L, "id") ?? "", Al(L, "i"), string.IsNullOrEmpty(bitis) ? null : bitis);
    }

    /// <summary>Açılışta kaydedilmiş lisansı doğrular. Süresi dolmuş lisans ayrı gösterilir.</summary>
    public static void Yukle()
    {
        // State is cleared before checking, so a removed or now-invalid key leaves no stale
        // Gecerli.
        Gecerli = null; Hata = null; SuresiDoldu = null;
        // Runs before the file-exists check, so the time mark is updated even on computers with no
        // license.
        bool geriAlindi = SaatGeriAlindi();
        if (!File.Exists(LisansYolu)) return;
        try { Gecerli = Denetle(Coz(File.ReadAllText(LisansYolu)), geriAlindi); }
        catch (TimeoutException ex) { SuresiDoldu = ex.Message; }
        catch (Exception ex) { Hata = "Kayıtlı lisans geçersiz: " + ex.Message; }
    }

    /// <summary>Kodu denetler; geçerliyse kaydeder. Geçersizse FormatException / TimeoutException.</summary>
    public static void Etkinlestir(string anahtar)
    {
        // The whitespace-free text is what gets saved, so later loads read the same compact key.
        var kod = new string(anahtar.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Validation happens before anything is written, so a rejected key never replaces a saved
        // one. InvalidOperationException from Denetle also reaches the caller.
        Denetle(Coz(kod), SaatGeriAlindi());
        var yol = LisansYolu + ".yeni";
        // Writing to a .yeni file and then moving it over lisans.key means a failed write leaves
        // the previous key in place.
        File.WriteAllText(yol, kod);
        File.Move(yol, LisansYolu, overwrite: true);
        try { File.Delete(AktivasyonYolu); } catch (IOException) { }   // artık gerçek lisans var
        // Reloads the saved key, so Gecerli reflects the file. This calls SaatGeriAlindi a second
        // time.
        Yukle();
        Degisti?.Invoke();
    }

    public static void Kaldir()
    {
        // Deleting a missing file does not throw, so Kaldir also works with no license present.
        try { File.Delete(LisansYolu); } catch (IOException) { }
        Yukle();
        Degisti?.Invoke();
    }

    // ---- çevrimiçi aktivasyon -----------------------------------------

    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Property names match the JSON keys in aktivasyon.json. zaman is UTC milliseconds, and a null
    /// red means the code is still pending, not rejected.
    /// </summary>
    private sealed record Aktivasyon(string kod, long zaman, string? red = null);

    private static Aktivasyon? AktivasyonOku()
    {
        try
        {
            var a = JsonSerializer.Deserialize<Aktivasyon>(File.ReadAllText(AktivasyonYolu));
            // An unreadable file, bad JSON or an empty kod are all treated as no stored
            // activation.
            return a is { kod.Length: > 0 } ? a : null;
        }
        catch (Exception) { return null; }
    }

    private static void AktivasyonYaz(Aktivasyon a)
    {
        try
        {
            var yol = AktivasyonYolu + ".yeni";
            File.WriteAllText(yol, JsonSerializer.Serialize(a));
            File.Move(yol, AktivasyonYolu, overwrite: true);
        }
        catch (IOException) { /* en kötü: kod yeniden girilir */ }
    }

    public static string? BekleyenKod
    {
        // BekleyenKod and Reddedilen never both return a value, because one requires red to be
        // null and the other requires it to be set.
        get { var a = AktivasyonOku(); return a is { red: null } ? a.kod : null; }
    }

    /// <summary>Sunucu kodu reddettiyse: kod ve red nedeni.</summary>
    public static (string Kod, string Neden)? Reddedilen
    {
        get { var a = AktivasyonOku(); return a is { red: not null } ? (a.kod, a.red) : null; }
    }

    public static void KodVazgec()
    {
        try { File.Delete(AktivasyonYolu); } catch (IOException) { }
        Degisti?.Invoke();
    }

    /// <summary>Kodu sunucuya gönderir. Ağ sorunu, çok fazla deneme ve geçici sunucu hatası
    /// AgHata olarak döner; red sayılmaz.</summary>
    private static async Task<(JsonElement? Cevap, int Durum, string? AgHata)> Istek(string kod)
    {
        try
        {
            using var govde = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["kod"] = kod, ["makine"] = MakineKodu, ["urun"] = Urun, ["surum"] = "0.9.0",
            });
            // A non-success status does not throw here; the status and body are judged below.
            using var r = await http.PostAsync(AktiveAdres, govde);
            var durum = (int)r.StatusCode;
            JsonElement? c = null;
            try
            {
                var metin = await r.Content.ReadAsStringAsync();
                c = JsonDocument.Parse(metin).RootElement;
            }
            catch (JsonException) { /* sunucu JSON dönmedi */ }

            // A body that is not a JSON object becomes an AgHata, even when the status is an error
            // code.
            if (c is not { ValueKind: JsonValueKind.Object } cevap)
                return (null, durum, $"Aktivasyon sunucusu beklenmeyen yanıt verdi (HTTP {durum}).");

            if (durum == 429) return (null, durum, "Çok fazla deneme yapıldı; birkaç dakika sonra yeniden deneyin.");
            // Rate limiting, timeouts and 5xx are returned as AgHata, so Yanit keeps the pending
            // code instead of marking it rejected.
            if (durum >= 500 || durum == 408) return (null, durum, $"Aktivasyon sunucusunda geçici bir sorun var (HTTP {durum}); biraz sonra yeniden denenecek.");

            return (cevap, durum, null);
        }
        catch (Exception) { return (null, 0, "ixrira.example'a bağlanılamadı. İnternet bağlantınızı denetleyin."); }
    }

    private static Sonuc Yanit(string kod, JsonElement? cevap, int durum, string? agHata, bool yoklama)
    {
        // A network-type error returns a plain failure and leaves aktivasyon.json untouched, so
        // the next poll retries the same code.
        if (agHata != null || cevap == null)
            return new Sonuc(false, false, false, agHata);

        var c = cevap.Value;

        var ok = c.TryGetProperty("ok", out var okDeger) && okDeger.ValueKind == JsonValueKind.True;
        var durum2 = Al(c, "durum");
        var lisansMetin = Al(c, "lisans");

        if (ok && durum2 == "hazir" && !string.IsNullOrEmpty(lisansMetin))
        {
            // Etkinlestir also deletes aktivasyon.json, which ends polling for this code.
            try { Etkinlestir(lisansMetin); return new Sonuc(true, false, false, "Lisans etkinleştirildi."); }
            catch (Exception ex) { return new Sonuc(false, false, false, ex.Message); }
        }

        // Checks whether the stored activation still refers to this code, since it may have been
        // replaced or dropped while the request was running.
        var bizim = AktivasyonOku()?.kod == kod;

        if (ok && durum2 == "bekliyor")
        {
            // A manual submit always records the code as pending. A poll writes only if the record
            // is still its own, so a code dropped during the request is not brought back.
            if (!yoklama || bizim) AktivasyonYaz(new Aktivasyon(kod, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            Degisti?.Invoke();
            return new Sonuc(true, true, false, "Kodunuz alındı; lisans hazırlanınca kendiliğinden etkinleşecek.");
        }

        // A rejection is either an explicit durum "hata" or one of these client statuses. Other
        // outcomes, such as 400, fall through to a plain failure without changing state.
        var red = durum2 == "hata" || durum is 403 or 404 or 409 or 410 or 422;
        var mesaj = Al(c, "hata") ?? Al(c, "mesaj") ?? "Aktivasyon kodu kabul edilmedi.";

        if (red)
        {
            // Only a code already stored is marked rejected; a new manual code that is refused is
            // not saved.
            if (bizim)
            {
                AktivasyonYaz(new Aktivasyon(kod, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), mesaj));
                Degisti?.Invoke();
            }
            return new Sonuc(false, false, true, mesaj);
        }

        return new Sonuc(false, false, false, mesaj);
    }

    public record Sonuc(bool Ok, bool Bekliyor = false, bool Red = false, string? Mesaj = null);

    public static async Task<Sonuc> KodGonder(string metin)
    {
        var kod = new string(metin.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // A full signed key pasted into the code box is activated locally, with no network
        // request.
        if (kod.StartsWith("SZL1-"))
        {
            try { Etkinlestir(kod); return new Sonuc(true, false, false, "Lisans etkinleştirildi."); }
            catch (Exception ex) { return new Sonuc(false, false, false, ex.Message); }
        }
        kod = kod.ToUpperInvariant();
        // Accepts 8 to 40 characters of letters, digits and hyphens after upper-casing, for
        // example "SZN-ABCD-EFGH-JKLM" (18 characters).
        if (kod.Length is < 8 or > 40 || !kod.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            return new Sonuc(false, false, false, "Aktivasyon kodu geçersiz (ör. SZN-ABCD-EFGH-JKLM).");

        var (cevap, durum, agHata) = await Istek(kod);
        return Yanit(kod, cevap, durum, agHata, false);
    }

    /// <summary>Arka yoklama: bekleyen kodu denetler. Kod yoksa null döner.</summary>
    public static async Task<Sonuc?> KodDenetle()
    {
        var kod = BekleyenKod;
        if (kod == null) return null;

        var (cevap, durum, agHata) = await Istek(kod);
        return Yanit(kod, cevap, durum, agHata, true);
    }

    // ---- satın alma siparişi ------------------------------------------
    // Ödeme tarayıcıda yapılır; yereldeki t anahtarı siparişi bu makineyle eşler.
    // SiparisYokla t ile sunucuyu yoklar; sipariş ödenmişse gelen aktivasyon kodu gönderilir.
    private const string SiparisAdres = "https://ixrira.example/api/siparis-yokla";
    /// <summary>
    /// 7 × 24 × 3600 × 1000 = 604,800,000 ms. It is measured from the token's creation, and reusing
    /// the token does not extend it.
    /// </summary>
    private const long SatinAlmaOmruMs = 7L * 24 * 3600 * 1000;   // 7 gün; sonra yenisini üret
    private static string SatinAlmaYolu => Path.Combine(Profil.Klasor, "satin-alma.json");

    private sealed record SatinAlma(string t, long zaman);

    private static SatinAlma? SatinAlmaOku()
    {
        try
        {
            var a = JsonSerializer.Deserialize<SatinAlma>(File.ReadAllText(SatinAlmaYolu));
            // A token that is not 32 characters long, or is older than the lifetime, is ignored as
            // if no purchase were pending.
            return a is { t.Length: 32 } && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - a.zaman < SatinAlmaOmruMs ? a : null;
        }
        catch (Exception) { return null; }
    }

    public static bool SatinAlmaBekliyor => SatinAlmaOku() != null;

    /// <summary>Ödeme sayfasını varsayılan tarayıcıda açar.</summary>
    public static void SatinAl(string plan = "YILLIK")
    {
        var eski = SatinAlmaOku();
        // An existing live token is reused, so reopening the payment page keeps the same link to
        // this machine. A new one is 16 random bytes as 32 lowercase hex characters.
        var s = eski ?? new SatinAlma(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                                      DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        try { File.WriteAllText(SatinAlmaYolu, JsonSerializer.Serialize(s)); } catch (IOException) { }

        var adres = $"https://ixrira.example/destek/satin-al?plan={Uri.EscapeDataString(plan)}" +
                    $"&makine={Uri.EscapeDataString(MakineKodu)}&t={s.t}&dil=tr";
        // UseShellExecute hands the URL to the default handler; a failure to open it is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adres) { UseShellExecute = true }); }
        catch (Exception) { }
        Degisti?.Invoke();
    }

    private static async Task<JsonElement?> Post(string adres, Dictionary<string, string> alanlar)
    {
        try
        {
            using var govde = new FormUrlEncodedContent(alanlar);
            using var r = await http.PostAsync(adres, govde);
            // Collapses error statuses, exceptions and unparsable JSON into null, with no detail,
            // unlike Istek.
            if (!r.IsSuccessStatusCode) return null;
            var metin = await r.Content.ReadAsStringAsync();
            return JsonDocument.Parse(metin).RootElement;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Yerel t'yi sunucuda yoklar; sipariş ödenmişse gelen aktivasyon kodunu gönderir.</summary>
    public static async Task SiparisYokla()
    {
        var s = SatinAlmaOku();
        if (s == null) return;
        var cevap = await Post(SiparisAdres, new Dictionary<string, string>
            { ["t"] = s.t, ["urun"] = Urun, ["makine"] = MakineKodu });
        // Only a "odendi" reply that includes a code goes further; anything else leaves the token
        // for the next poll.
        if (cevap is not { } c || Al(c, "durum") != "odendi") return;

        var kod = Al(c, "kod");
        if (string.IsNullOrEmpty(kod)) return;
        var sonuc = await KodGonder(kod);
        // Ok is also true when the server says the code is pending, which then moves to
        // aktivasyon.json. On network errors the token is kept so the purchase is retried.
        if (sonuc.Ok || sonuc.Red)
        {
            try { File.Delete(SatinAlmaYolu); } catch (IOException) { }
            Degisti?.Invoke();
        }
    }

    // ---- abonelik yenileme --------------------------------------------

    /// <summary>Aboneliğin yenilenip yenilenmediğini sorar; yeni kod gelirse otomatik uygular.</summary>
    public static async Task AbonelikYokla()
    {
        var cevap = await Post("https://ixrira.example/api/abonelik-yokla", new()
        {
            ["urun"] = Urun,
            ["makine"] = MakineKodu,
            ["lisans_id"] = Gecerli?.No ?? "",
        });
        if (cevap is not { } c) return;
        var yeni = Al(c, "yeni_kod");
        // Skips a code already pending, so the same renewal is not submitted on every poll.
        if (!string.IsNullOrEmpty(yeni) && yeni != BekleyenKod) await KodGonder(yeni);
    }

    private static bool BitiseYakin
    {
        get
        {
            var bitis = Gecerli?.Bitis;
            // True when Bitis is 10 or fewer days away, or already past, or when Yukle found the
            // saved key expired.
            return (bitis != null && DateTime.TryParse(bitis, out var d) && (d - DateTime.Today).TotalDays <= 10)
                   || SuresiDoldu != null;   // süresi biten aboneliği de yokla (yenilenmişse iner)
        }
    }

    /// <summary>Açılışta bir kez, sonra dakikada bir yoklar; abonelik her 60 turda bir sorulur.</summary>
    public static void YoklamayiBaslat()
    {
        var tur = 0;
        // DispatcherTimer ticks on the creating thread's dispatcher, so each pass starts there and
        // the awaits in Tur resume on that thread.
        var zamanlayici = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(60),
        };
        async void Tur()
        {
            try
            {
                if (BekleyenKod != null) await KodDenetle();       // bekleyen kod: ulaşır ulaşmaz etkinleşir
                if (SatinAlmaBekliyor) await SiparisYokla();       // ödenmiş sipariş: aktivasyon kodunu cihaza düşür
                // tur++ runs before BitiseYakin is checked, so the count always advances. The
                // first pass (tur 0) and then every 60th tick, about once an hour, ask about the
                // subscription.
                if (tur++ % 60 == 0 && BitiseYakin) await AbonelikYokla();
            }
            catch (Exception ex) { Profil.Gunluk("Lisans yoklaması: " + ex.Message); }
        }
        zamanlayici.Tick += (_, _) => Tur();
        zamanlayici.Start();
        // The first pass runs right away instead of waiting 60 seconds for the first tick.
        Tur();
    }
}
