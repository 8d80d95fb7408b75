using System.Buffers.Binary;

namespace IxriRa.Destek;

/// <summary>The rules the jobs rest on, one group a part.</summary>
public class KuralTestleri : ProfilTesti
{
    public KuralTestleri() => ProfilAc("profil");

    [Fact]
    public async Task Cerceve_bozuk_boyu_reddeder_yarim_kalani_null_sayar()
    {
        static MemoryStream Akis(int boy, int govde)
        {
            var b = new byte[4 + govde];
            BinaryPrimitives.WriteInt32LittleEndian(b, boy);
            return new MemoryStream(b);
        }
        await Assert.ThrowsAsync<InvalidDataException>(() => Cerceve.OkuAsync(Akis(0, 0)));
        await Assert.ThrowsAsync<InvalidDataException>(() => Cerceve.OkuAsync(Akis(Cerceve.EnFazla + 1, 0)));
        Assert.Null(await Cerceve.OkuAsync(Akis(10, 3)));
        Assert.Null(await Cerceve.OkuAsync(new MemoryStream([1, 0])));
    }

    [Fact]
    public void Listele_once_klasorler_gizliler_haric_hata_yolu_geri_verir()
    {
        var d = Directory.CreateDirectory(Path.Combine(Kok, "liste")).FullName;
        File.WriteAllBytes(Path.Combine(d, "b.txt"), new byte[7]);
        File.WriteAllText(Path.Combine(d, ".gizli"), "");
        Directory.CreateDirectory(Path.Combine(d, "c"));
        Directory.CreateDirectory(Path.Combine(d, "A"));

        var m = DosyaIslem.Listele(d);
        Assert.Null(m.Hata);
        Assert.Equal(["A", "c", "b.txt"], m.Ogeler.Select(o => o.Ad));
        Assert.Equal([true, true, false], m.Ogeler.Select(o => o.Klasor));
        Assert.Equal(7, m.Ogeler[2].Boyut);

        var yok = Path.Combine(d, "yok");
        var h = DosyaIslem.Listele(yok);
        Assert.Equal(yok, h.Yol);
        Assert.Empty(h.Ogeler);
        Assert.StartsWith("Klasör açılamadı", h.Hata);
    }

    [Fact]
    public void Defter_ayni_numarayi_degistirir_ada_gore_siralar()
    {
        Veri.DefterEkleGuncelle(new DefterKaydi("222222222", "zeynep"));
        Veri.DefterEkleGuncelle(new DefterKaydi("111111111", "Mehmet"));
        Veri.DefterEkleGuncelle(new DefterKaydi("222222222", "Ayşe", "muhasebe"));
        Assert.Equal([new DefterKaydi("222222222", "Ayşe", "muhasebe"), new DefterKaydi("111111111", "Mehmet")], Veri.Defter());
        Veri.DefterSil("222222222");
        Assert.Equal(["111111111"], Veri.Defter().Select(k => k.Id));
    }

    [Fact]
    public void Gecmis_en_yeni_basta_300_kayitla_sinirlidir()
    {
        for (var i = 0; i < 302; i++) Veri.GecmiseEkle(new GecmisKaydi(DateTime.Today, i, $"{i:D9}", "x", true));
        var l = Veri.Gecmis();
        Assert.Equal(300, l.Count);
        Assert.Equal(301, l[0].Saniye);
        Assert.Equal(2, l[^1].Saniye);
    }

    [Fact]
    public void Gozetimsiz_sifre_yalniz_acikken_ve_dogruysa_gecer()
    {
        var (ozet, tuz) = Veri.SifreOzetle("kalici-sifre");
        Veri.AyarKaydet(new KullaniciAyar(GozetimsizAcik: false, GozetimsizOzet: ozet, GozetimsizTuz: tuz));
        Assert.False(Veri.GozetimsizSifreDogru("kalici-sifre"));

        Veri.AyarKaydet(Veri.Ayar() with { GozetimsizAcik = true });
        Assert.True(Veri.GozetimsizSifreDogru("kalici-sifre"));
        Assert.False(Veri.GozetimsizSifreDogru("kalici-sifrE"));
        Assert.False(Veri.GozetimsizSifreDogru("kisa"));
    }

    [Fact]
    public void MuLaw_gidis_donus_sesi_korur_tek_bayti_atar()
    {
        var pcm = new byte[SesBicim.ParcaOrnek * 2 + 1];
        for (var i = 0; i < SesBicim.ParcaOrnek; i++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(20000 * Math.Sin(i / 10.0)));

        var mu = SesBicim.Sikistir(pcm, pcm.Length);
        Assert.Equal(SesBicim.ParcaOrnek, mu.Length);
        var geri = SesBicim.Ac(mu);
        Assert.Equal(SesBicim.ParcaOrnek * 2, geri.Length);
        for (var i = 0; i < SesBicim.ParcaOrnek; i++)
        {
            int once = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i * 2));
            int sonra = BinaryPrimitives.ReadInt16LittleEndian(geri.AsSpan(i * 2));
            Assert.Equal(Math.Sign(once), Math.Sign(sonra));
            Assert.InRange(Math.Abs(once - sonra), 0, Math.Abs(once) / 16 + 8);
        }
    }

    [Fact]
    public async Task Lisans_imzasiz_anahtari_bozuk_kodu_ve_kayitli_bozuk_anahtari_reddeder()
    {
        var imzasiz = await Lisans.KodGonder("SZL1-eyJ2IjoxfQ.QUJD");
        Assert.False(imzasiz.Ok);
        Assert.Contains("imza geçersiz", imzasiz.Mesaj);
        Assert.Contains("bozuk", (await Lisans.KodGonder("SZL1-eyJ2IjoxfQ")).Mesaj);
        Assert.StartsWith("Aktivasyon kodu geçersiz", (await Lisans.KodGonder("AB$CD-EFGH")).Mesaj);
        Assert.False(Lisans.Lisansli);

        File.WriteAllText(Path.Combine(Profil.Klasor, "lisans.key"), "SZL1-eyJ2IjoxfQ.QUJD");
        Lisans.Yukle();
        Assert.False(Lisans.Lisansli);
        Assert.StartsWith("Kayıtlı lisans geçersiz", Lisans.Hata);
    }

    [Fact]
    public void Tek_seferlik_sifre_ve_numara_yapistirilan_metnin_bicimindedir()
    {
        var sifre = Profil.YeniSifre();
        Assert.Matches("^[A-Za-z0-9]{4}-[A-Za-z0-9]{4}$", sifre);
        Assert.NotEqual(sifre, Profil.YeniSifre());
        Assert.Equal("123 456 789", Profil.IdBicim("123456789"));
    }
}
