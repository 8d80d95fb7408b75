using System.IO;
using System.Net.Security;
using System.Net.Sockets;

namespace IxriRa.Destek;

/// <summary>Aktarma sunucusuyla TLS bağlantısı: Merhaba/Kimlik ile numarayı alır, sonra çerçeveleri okur ve yazar.</summary>
internal sealed class Baglanti : IDisposable
{
    public const string Surum = "0.9.0";
    static string KimlikYolu => Path.Combine(Profil.Klasor, "kimlik.json");

    readonly TcpClient tcp = new();
    readonly SemaphoreSlim kilit = new(1, 1);
    readonly CancellationTokenSource iptal = new();
    SslStream? akis;
    int bitti;

    /// <summary>Sunucunun verdiği 9 haneli numara.</summary>
    public string Id { get; private set; } = "";

    /// <summary>Sunucudan gelen her çerçeve; okuma iş parçacığında.</summary>
    public event Action<Tip, byte[]>? Geldi;

    /// <summary>Bağlantı bir kez koptuğunda; neden bilinmiyorsa null.</summary>
    public event Action<Exception?>? Koptu;

    public async Task BaglanAsync()
    {
        await tcp.ConnectAsync(Profil.Sunucu, Profil.Port, iptal.Token);
        akis = new SslStream(tcp.GetStream());
        await akis.AuthenticateAsClientAsync(Profil.Sunucu);

        // Kayıtlı numara ve sırrı gönderilir; sunucu tanırsa aynı numarayı verir.
        KimlikMsg eski;
        try { eski = Cerceve.Coz<KimlikMsg>(File.ReadAllBytes(KimlikYolu)); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException) { eski = new KimlikMsg("", ""); }
        await Cerceve.YazAsync(akis, kilit, Tip.Merhaba, Cerceve.Json(new MerhabaMsg(eski.Id ?? "", eski.Gizli ?? "", Veri.GorunenAd, Surum)), iptal.Token);

        var c = await Cerceve.OkuAsync(akis, iptal.Token) ?? throw new IOException("Sunucu bağlantıyı kapattı.");
        if (c.Tip == Tip.Hata) throw new IOException(Cerceve.Coz<HataMsg>(c.Veri).Mesaj);
        if (c.Tip != Tip.Kimlik) throw new InvalidDataException("Sunucu kimlik vermedi.");
        var k = Cerceve.Coz<KimlikMsg>(c.Veri);
        Id = k.Id;
        if (k != eski) File.WriteAllBytes(KimlikYolu, c.Veri);
        _ = Task.Run(Dinle);
    }

    async Task Dinle()
    {
        Exception? neden = null;
        try
        {
            while (await Cerceve.OkuAsync(akis!, iptal.Token) is { } c) Geldi?.Invoke(c.Tip, c.Veri);
        }
        catch (Exception ex) { neden = ex; }
        Kop(neden);
    }

    void Kop(Exception? neden)
    {
        if (Interlocked.Exchange(ref bitti, 1) == 0) Koptu?.Invoke(neden);
    }

    /// <summary>Bir çerçeve gönderir; bağlantı yoksa ya da yazılamazsa false.</summary>
    public async Task<bool> Gonder(Tip t, byte[] v)
    {
        if (akis is null || bitti != 0) return false;
        try
        {
            await Cerceve.YazAsync(akis, kilit, t, v, iptal.Token);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or NotSupportedException)
        {
            Kop(ex);
            return false;
        }
    }

    /// <summary>Bilerek kapatılan bağlantı Koptu bildirmez.</summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref bitti, 1);
        iptal.Cancel();
        akis?.Dispose();
        tcp.Dispose();
    }
}
