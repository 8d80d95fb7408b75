global using Xunit;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Channels;

// Profil is static: the tests that point it at a folder run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxriRa.Destek;

/// <summary>Each client gets its own profile folder (ApplicationData follows XDG_CONFIG_HOME here).</summary>
public abstract class ProfilTesti : IDisposable
{
    protected readonly string Kok = Directory.CreateTempSubdirectory("destek-test").FullName;

    protected void ProfilAc(string ad, params string[] args)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Kok, ad));
        Profil.Hazirla(args);
    }

    public virtual void Dispose() => Directory.Delete(Kok, true);
}

/// <summary>The stand-in relay on localhost, its certificate trusted for the test's run, and clients for it.</summary>
public abstract class SunucuTesti : ProfilTesti
{
    protected readonly Sunucu Sunucu = new(0);
    readonly X509Certificate2 guvenilen;
    readonly List<Baglanti> baglantilar = [];

    protected SunucuTesti()
    {
        Sunucu.Baslat();
        guvenilen = X509CertificateLoader.LoadCertificate(Sunucu.Sertifika.RawData);
        using var depo = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        depo.Open(OpenFlags.ReadWrite);
        depo.Add(guvenilen);
    }

    internal sealed record Istemci(Baglanti B, Channel<(Tip Tip, byte[] Veri)> Gelen)
    {
        public async Task<(Tip Tip, byte[] Veri)> Al()
        {
            using var sure = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            return await Gelen.Reader.ReadAsync(sure.Token);
        }

        public async Task<T> Al<T>(Tip beklenen)
        {
            var (t, v) = await Al();
            Assert.Equal(beklenen, t);
            return Cerceve.Coz<T>(v);
        }

        public Task<bool> Gonder<T>(Tip t, T m) => B.Gonder(t, Cerceve.Json(m));
    }

    /// <summary>Connects a client whose profile folder is <paramref name="ad"/> and whose display name is <paramref name="gorunen"/>.</summary>
    internal async Task<Istemci> Baglan(string ad, string? gorunen = null)
    {
        ProfilAc(ad, "--sunucu", $"localhost:{Sunucu.Port}");
        Veri.AyarKaydet(new KullaniciAyar(GorunenAd: gorunen ?? ad));
        var b = new Baglanti();
        baglantilar.Add(b);
        var gelen = Channel.CreateUnbounded<(Tip, byte[])>();
        b.Geldi += (t, v) => gelen.Writer.TryWrite((t, v));
        await b.BaglanAsync();
        return new Istemci(b, gelen);
    }

    /// <summary>A asks B, B accepts with the given rights: both are then paired.</summary>
    internal static async Task Eslestir(Istemci a, Istemci b, bool kontrol = true, bool dosya = true)
    {
        await a.Gonder(Tip.BaglanIste, new BaglanMsg(b.B.Id, "abcd-1234", "Ali"));
        await b.Al<GelenMsg>(Tip.GelenIstek);
        await b.Gonder(Tip.Yanit, new YanitMsg(true, kontrol, dosya));
        await a.Al<EslestiMsg>(Tip.Eslesti);
        await b.Al<EslestiMsg>(Tip.Eslesti);
    }

    public override void Dispose()
    {
        foreach (var b in baglantilar) b.Dispose();
        Sunucu.Dispose();
        using var depo = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        depo.Open(OpenFlags.ReadWrite);
        depo.Remove(guvenilen);
        base.Dispose();
    }
}
