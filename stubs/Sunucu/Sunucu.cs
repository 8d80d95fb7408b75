// STAND-IN for the IxriRa relay server, which is not part of this project and can't be had here.
// It does what the client expects of it (README.md, "Stand-in relay server"): TLS with a
// self-signed certificate for localhost made at start, a 9-digit number and a secret per client,
// BaglanIste → GelenIstek, Yanit → Eslesti or Hata, CevrimiciSor → CevrimiciYanit, and while two
// clients are paired every other frame is passed on unchanged.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IxriRa.Destek;

public sealed class Sunucu : IDisposable
{
    sealed class Istemci(SslStream akis)
    {
        public readonly SslStream Akis = akis;
        public readonly SemaphoreSlim Kilit = new(1, 1);
        public string Id = "", Ad = "";
        public Istemci? Es;          // eşleşilen taraf
        public Istemci? Isteyen;     // yanıt bekleyen bağlantı isteğinin sahibi
    }

    readonly TcpListener dinleyici;
    readonly ConcurrentDictionary<string, Istemci> cevrimici = new();
    readonly ConcurrentDictionary<string, string> gizliler = new();
    readonly object kilit = new();

    /// <summary>Her başlangıçta yeni üretilen, localhost için kendinden imzalı sertifika.</summary>
    public X509Certificate2 Sertifika { get; }
    public int Port => ((IPEndPoint)dinleyici.LocalEndpoint).Port;

    public Sunucu(int port)
    {
        dinleyici = new TcpListener(IPAddress.IPv6Any, port);
        dinleyici.Server.DualMode = true;
        using var anahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var istek = new CertificateRequest("CN=localhost", anahtar, HashAlgorithmName.SHA256);
        var ad = new SubjectAlternativeNameBuilder();
        ad.AddDnsName("localhost");
        istek.CertificateExtensions.Add(ad.Build());
        istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var gecici = istek.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        Sertifika = X509CertificateLoader.LoadPkcs12(gecici.Export(X509ContentType.Pfx), null);
    }

    public void Baslat()
    {
        dinleyici.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = await dinleyici.AcceptTcpClientAsync(); }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
                _ = Task.Run(() => Hizmet(tcp));
            }
        });
    }

    async Task Hizmet(TcpClient tcp)
    {
        using var _ = tcp;
        Istemci? i = null;
        try
        {
            var akis = new SslStream(tcp.GetStream());
            await akis.AuthenticateAsServerAsync(Sertifika);
            i = new Istemci(akis);
            if (await Cerceve.OkuAsync(akis) is not { Tip: Tip.Merhaba } ilk) return;
            var m = Cerceve.Coz<MerhabaMsg>(ilk.Veri);
            i.Ad = m.Ad ?? "";
            // Bilinen numara ve doğru sır aynı numarayı geri alır; yoksa yenisi verilir.
            if (!string.IsNullOrEmpty(m.Id) && gizliler.TryGetValue(m.Id, out var g) && g == m.Gizli) i.Id = m.Id;
            else
            {
                do i.Id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
                while (!gizliler.TryAdd(i.Id, Convert.ToHexString(RandomNumberGenerator.GetBytes(16))));
            }
            if (cevrimici.TryGetValue(i.Id, out var eski)) eski.Akis.Dispose();
            cevrimici[i.Id] = i;
            await Yaz(i, Tip.Kimlik, Cerceve.Json(new KimlikMsg(i.Id, gizliler[i.Id])));
            while (await Cerceve.OkuAsync(akis) is { } c) await Isle(i, c.Tip, c.Veri);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException or System.Security.Authentication.AuthenticationException or ObjectDisposedException) { }
        finally
        {
            if (i != null)
            {
                cevrimici.TryRemove(new KeyValuePair<string, Istemci>(i.Id, i));
                if (i.Isteyen is { } isteyen) await Yaz(isteyen, Tip.Hata, Cerceve.Json(new HataMsg("Karşı bilgisayar çevrimiçi değil.")));
                await Ayir(i);
            }
        }
    }

    async Task Isle(Istemci i, Tip t, byte[] v)
    {
        switch (t)
        {
            case Tip.BaglanIste:
                {
                    var m = Cerceve.Coz<BaglanMsg>(v);
                    Istemci? hedef;
                    string? hata = null;
                    lock (kilit)
                    {
                        if (!cevrimici.TryGetValue(m.HedefId ?? "", out hedef) || hedef == i) hata = "Karşı bilgisayar çevrimiçi değil.";
                        else if (hedef.Es != null || hedef.Isteyen != null || i.Es != null) hata = "Karşı bilgisayar şu an başka bir bağlantıda.";
                        else hedef.Isteyen = i;
                    }
                    if (hata != null) await Yaz(i, Tip.Hata, Cerceve.Json(new HataMsg(hata)));
                    else await Yaz(hedef!, Tip.GelenIstek, Cerceve.Json(new GelenMsg(i.Id, m.Ad, m.Sifre)));
                    break;
                }
            case Tip.Yanit:
                {
                    var y = Cerceve.Coz<YanitMsg>(v);
                    Istemci? isteyen;
                    lock (kilit)
                    {
                        isteyen = i.Isteyen;
                        i.Isteyen = null;
                        if (isteyen == null || !cevrimici.TryGetValue(isteyen.Id, out var s) || s != isteyen) return;
                        if (y.Kabul && isteyen.Es == null) { isteyen.Es = i; i.Es = isteyen; }
                    }
                    if (i.Es == isteyen)
                    {
                        await Yaz(isteyen, Tip.Eslesti, Cerceve.Json(new EslestiMsg(i.Id, i.Ad, y.Kontrol, y.Dosya, false)));
                        await Yaz(i, Tip.Eslesti, Cerceve.Json(new EslestiMsg(isteyen.Id, isteyen.Ad, y.Kontrol, y.Dosya, true)));
                    }
                    else await Yaz(isteyen, Tip.Hata, Cerceve.Json(new HataMsg(y.Neden ?? "Bağlantı isteği reddedildi.")));
                    break;
                }
            case Tip.CevrimiciSor:
                {
                    var idler = Cerceve.Coz<CevrimiciMsg>(v).Idler ?? [];
                    await Yaz(i, Tip.CevrimiciYanit, Cerceve.Json(new CevrimiciMsg(idler.Where(cevrimici.ContainsKey).ToArray())));
                    break;
                }
            case Tip.Bitir:
                await Ayir(i);
                break;
            default:
                if (i.Es is { } es) await Yaz(es, t, v);
                break;
        }
    }

    /// <summary>Eşleşmeyi bitirir; karşı taraf Bitir alır.</summary>
    async Task Ayir(Istemci i)
    {
        Istemci? es;
        lock (kilit)
        {
            es = i.Es;
            i.Es = null;
            if (es != null) es.Es = null;
        }
        if (es != null) await Yaz(es, Tip.Bitir, []);
    }

    static async Task Yaz(Istemci i, Tip t, byte[] v)
    {
        try { await Cerceve.YazAsync(i.Akis, i.Kilit, t, v); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or NotSupportedException) { }
    }

    public void Dispose()
    {
        dinleyici.Stop();
        foreach (var i in cevrimici.Values) i.Akis.Dispose();
    }
}
