namespace IxriRa.Destek;

/// <summary>The relay jobs: two real Baglanti through the stand-in server.</summary>
public class AktarmaTestleri : SunucuTesti
{
    [Fact]
    public async Task Numara_dokuz_hanelidir_ve_yeniden_baglaninca_ayni_kalir()
    {
        var a = await Baglan("a");
        var b = await Baglan("b");
        Assert.Matches("^[0-9]{9}$", a.B.Id);
        Assert.NotEqual(a.B.Id, b.B.Id);

        a.B.Dispose();
        var yeniden = await Baglan("a");
        Assert.Equal(a.B.Id, yeniden.B.Id);
    }

    [Fact]
    public async Task Kabul_edilen_istek_eslestirir_cerceveleri_gecirir_ayrilan_Bitir_verir()
    {
        var a = await Baglan("a", "Ali");
        var b = await Baglan("b", "Bora");

        await a.Gonder(Tip.BaglanIste, new BaglanMsg(b.B.Id, "abcd-1234", "Ali"));
        var gelen = await b.Al<GelenMsg>(Tip.GelenIstek);
        Assert.Equal(new GelenMsg(a.B.Id, "Ali", "abcd-1234"), gelen);

        await b.Gonder(Tip.Yanit, new YanitMsg(true, true, false));
        Assert.Equal(new EslestiMsg(b.B.Id, "Bora", true, false, false), await a.Al<EslestiMsg>(Tip.Eslesti));
        Assert.Equal(new EslestiMsg(a.B.Id, "Ali", true, false, true), await b.Al<EslestiMsg>(Tip.Eslesti));

        await a.Gonder(Tip.Sohbet, new SohbetMsg("merhaba"));
        Assert.Equal("merhaba", (await b.Al<SohbetMsg>(Tip.Sohbet)).Metin);
        byte[] kare = [1, 2, 3, 4, 5];
        await b.B.Gonder(Tip.KareParca, kare);
        var (tip, veri) = await a.Al();
        Assert.Equal(Tip.KareParca, tip);
        Assert.Equal(kare, veri);

        b.B.Dispose();
        Assert.Equal(Tip.Bitir, (await a.Al()).Tip);
    }

    [Fact]
    public async Task Reddedilen_ya_da_cevrimdisi_istek_Hata_verir()
    {
        var a = await Baglan("a");
        var b = await Baglan("b");

        await a.Gonder(Tip.BaglanIste, new BaglanMsg(b.B.Id, "yanlis", "Ali"));
        await b.Al<GelenMsg>(Tip.GelenIstek);
        await b.Gonder(Tip.Yanit, new YanitMsg(false, false, false, "Şifre yanlış."));
        Assert.Equal("Şifre yanlış.", (await a.Al<HataMsg>(Tip.Hata)).Mesaj);

        await a.Gonder(Tip.BaglanIste, new BaglanMsg("000000001", "abcd-1234", "Ali"));
        await a.Al<HataMsg>(Tip.Hata);
    }

    [Fact]
    public async Task CevrimiciSor_yalniz_bagli_olanlari_dondurur()
    {
        var a = await Baglan("a");
        var b = await Baglan("b");
        await a.Gonder(Tip.CevrimiciSor, new CevrimiciMsg([b.B.Id, "000000001"]));
        Assert.Equal([b.B.Id], (await a.Al<CevrimiciMsg>(Tip.CevrimiciYanit)).Idler);
    }

    [Fact]
    public async Task Dosya_aktarma_sunucusundan_gecer_ve_hedef_klasore_yerlesir()
    {
        var a = await Baglan("a");
        var b = await Baglan("b");
        await Eslestir(a, b);

        var icerik = new byte[150_000];
        Random.Shared.NextBytes(icerik);
        var kaynak = Path.Combine(Kok, "rapor.bin");
        File.WriteAllBytes(kaynak, icerik);
        var hedef = Directory.CreateDirectory(Path.Combine(Kok, "hedef")).FullName;

        var alici = new DosyaAktarim();
        (string Gecici, string Ad, long Boyut, string Hedef)? geldi = null;
        alici.Geldi += (g, ad, boy, h) => geldi = (g, ad, boy, h);
        Assert.True(await DosyaAktarim.GonderAsync(a.B, kaynak, _ => { }, hedef));
        while (geldi == null)
        {
            var (t, v) = await b.Al();
            alici.Isle(t, v);
        }

        var (gecici, ad, boyut, h) = geldi.Value;
        Assert.Equal(("rapor.bin", 150_000L, hedef), (ad, boyut, h));
        var yer = DosyaIslem.Yerlestir(gecici, ad, h);
        Assert.Equal(icerik, File.ReadAllBytes(yer!));

        // A second file of the same name gets a number.
        File.WriteAllBytes(gecici, [1]);
        Assert.Equal(Path.Combine(hedef, "rapor (1).bin"), DosyaIslem.Yerlestir(gecici, ad, h));
    }
}
