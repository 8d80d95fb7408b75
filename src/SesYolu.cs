/*
 * Provides 16 kHz mono 16-bit audio over the winmm waveIn/waveOut API, with μ-law compression to
 * one byte per sample. Headers and sample data live in unmanaged memory from BaslikYap, and both
 * devices read the header's flags field directly to learn when the driver has finished with a
 * buffer. Mikrofon queues six 40 ms buffers and opens the device with an event callback; a
 * background thread waits on that event, compresses each finished buffer, raises Parca and queues
 * the buffer again. Hoparlor decodes each chunk into one of ten output buffers and writes it,
 * dropping the chunk when no buffer is free.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace IxriRa.Destek;

/// μ-law sıkıştırma (16 kHz, örnek başına 8 bit).
internal static class SesBicim
{
    public const int Hz = 16000;
    public const int ParcaOrnek = 640;

    /// <summary>
    /// uzunluk is a byte count; each 2 input bytes become one output byte, so 1280 bytes give 640,
    /// and an odd trailing byte is ignored.
    /// </summary>
    public static byte[] Sikistir(byte[] pcm, int uzunluk)
    {
        var cikti = new byte[uzunluk / 2];
        for (var i = 0; i < cikti.Length; i++)
            cikti[i] = MuKodla(BitConverter.ToInt16(pcm, i * 2));
        return cikti;
    }

    /// <summary>
    /// Inverse of Sikistir: each μ-law byte becomes a 16-bit sample, low byte first.
    /// </summary>
    public static byte[] Ac(byte[] mu)
    {
        var cikti = new byte[mu.Length * 2];
        for (var i = 0; i < mu.Length; i++)
        {
            var s = MuCoz(mu[i]);
            cikti[i * 2] = (byte)s;
            cikti[i * 2 + 1] = (byte)(s >> 8);
        }
        return cikti;
    }

    /// <summary>
    /// G.711 μ-law: clip, add the bias 132, find the segment from the highest set bit, keep the 4
    /// bits below it, invert everything. Example: 1000 becomes 1132, whose top bit 10 gives kat 3,
    /// and sira is (1132&gt;&gt;6)&amp;15 = 1. The byte is ~0x31 = 0xCE.
    /// </summary>
    private static byte MuKodla(short ornek)
    {
        const int ustu = 32635, taban = 132;
        // The arithmetic shift moves the sign into bit 7, giving 0x80 for negative samples and 0
        // otherwise.
        var isaret = ornek >> 8 & 0x80;
        var mutlak = isaret != 0 ? -ornek : ornek;
        if (mutlak > ustu) mutlak = ustu;
        mutlak += taban;
        var kat = 7;
        // Because of the bias, bit 7 is always set, so the loop ends at kat 0 for values below
        // 256.
        for (; (mutlak & 1 << (kat + 7)) == 0 && kat > 0; kat--) { }
        var sira = mutlak >> kat + 3 & 0x0F;
        return (byte)~(isaret | kat << 4 | sira);
    }

    private static short MuCoz(byte b)
    {
        b = (byte)~b;
        var isaret = b & 0x80;
        var kat = (b >> 4) & 0x07;
        var sira = b & 0x0F;
        // Rebuilds the segment midpoint. For 0xCE, kat 3 and sira 1 give ((8+132)<<3)-132 = 988,
        // close to the original 1000.
        var mutlak = (((sira << 3) + 132) << kat) - 132;
        return (short)(isaret != 0 ? -mutlak : mutlak);
    }
}

internal static class Wave
{
    /// <summary>
    /// WAVE_MAPPER: lets Windows choose the default device.
    /// </summary>
    public const uint Haritaci = 0xFFFFFFFFu;
    public const uint OlayGeriCagir = 0x00050000u; // CALLBACK_EVENT
    /// <summary>
    /// WHDR_DONE: the bit the driver sets in Bayrak once it has finished with a buffer.
    /// </summary>
    public const int Bitti = 0x0001;

    [StructLayout(LayoutKind.Sequential)]
    public struct Bicim
    {
        public ushort Etiket;
        public ushort Kanal;
        public uint Hz;
        public uint BaytSn;
        public ushort Blok;
        public ushort Bit;
        public ushort Ek;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Baslik
    {
        public nint Veri;
        public uint Uzunluk;
        public uint Kaydedilen;
        public nint Kullanici;
        public uint Bayrak;
        public uint Dongu;
        public nint Sonraki;
        public nint Ayrik;
    }

    [DllImport("winmm.dll")]
    public static extern int waveInOpen(out nint h, uint aygit, ref Bicim b, nint geri, nint ornek, uint bayrak);

    [DllImport("winmm.dll")]
    public static extern int waveInPrepareHeader(nint h, nint bas, int boy);

    [DllImport("winmm.dll")]
    public static extern int waveInUnprepareHeader(nint h, nint bas, int boy);

    [DllImport("winmm.dll")]
    public static extern int waveInAddBuffer(nint h, nint bas, int boy);

    [DllImport("winmm.dll")]
    public static extern int waveInStart(nint h);

    [DllImport("winmm.dll")]
    public static extern int waveInReset(nint h);

    [DllImport("winmm.dll")]
    public static extern int waveInClose(nint h);

    [DllImport("winmm.dll")]
    public static extern int waveOutOpen(out nint h, uint aygit, ref Bicim b, nint geri, nint ornek, uint bayrak);

    [DllImport("winmm.dll")]
    public static extern int waveOutPrepareHeader(nint h, nint bas, int boy);

    [DllImport("winmm.dll")]
    public static extern int waveOutUnprepareHeader(nint h, nint bas, int boy);

    [DllImport("winmm.dll")]
    public static extern int waveOutWrite(nint h, nint bas, int boy);

    [DllImport("winmm.dll")]
    public static extern int waveOutReset(nint h);

    [DllImport("winmm.dll")]
    public static extern int waveOutClose(nint h);

    /// <summary>
    /// Format tag 1 is PCM: 2-byte blocks and 32000 bytes per second.
    /// </summary>
    public static Bicim Pcm() => new()
    {
        Etiket = 1,
        Kanal = 1,
        Hz = SesBicim.Hz,
        BaytSn = SesBicim.Hz * 2,
        Blok = 2,
        Bit = 16
    };

    /// <summary>
    /// Computed once because the driver updates these header fields in unmanaged memory, and the
    /// code reads and writes them in place rather than copying the struct.
    /// </summary>
    public static readonly int BaslikBoy = Marshal.SizeOf<Baslik>();
    public static readonly int BayrakYeri = (int)Marshal.OffsetOf<Baslik>("Bayrak");
    public static readonly int KayitYeri = (int)Marshal.OffsetOf<Baslik>("Kaydedilen");

    /// <summary>
    /// The header holds only the data pointer and its length, with every other field zero. The
    /// caller owns both allocations and must free them with BaslikSil.
    /// </summary>
    public static nint BaslikYap(int veriBoy)
    {
        var veri = Marshal.AllocHGlobal(veriBoy);
        var bas = Marshal.AllocHGlobal(BaslikBoy);
        Marshal.StructureToPtr(new Baslik { Veri = veri, Uzunluk = (uint)veriBoy }, bas, false);
        return bas;
    }

    public static void BaslikSil(nint bas)
    {
        Marshal.FreeHGlobal(Marshal.PtrToStructure<Baslik>(bas).Veri);
        Marshal.FreeHGlobal(bas);
    }
}

/// 40 ms'lik μ-law mikrofon parçaları verir.
internal sealed class Mikrofon : IDisposable
{
    /// <summary>
    /// Each buffer holds 640 samples (1280 bytes), which is 40 ms at 16 kHz.
    /// </summary>
    private readonly nint[] tamponlar = new nint[6];
    private readonly AutoResetEvent olay = new(false);
    private nint h;
    private volatile bool calisiyor;
    private Thread? isParcacigi;

    public event Action<byte[]>? Parca;

    public bool Baslat()
    {
        var bicim = Wave.Pcm();
        // Passing the event handle with CALLBACK_EVENT makes the driver signal olay whenever a
        // buffer completes.
        var hata = Wave.waveInOpen(out h, Wave.Haritaci, ref bicim,
            olay.SafeWaitHandle.DangerousGetHandle(), 0, Wave.OlayGeriCagir);
        if (hata != 0) return false;
        for (var i = 0; i < tamponlar.Length; i++)
        {
            tamponlar[i] = Wave.BaslikYap(SesBicim.ParcaOrnek * 2);
            Wave.waveInPrepareHeader(h, tamponlar[i], Wave.BaslikBoy);
            Wave.waveInAddBuffer(h, tamponlar[i], Wave.BaslikBoy);
        }
        calisiyor = true;
        Wave.waveInStart(h);
        isParcacigi = new Thread(Dongu) { IsBackground = true, Name = "Mikrofon" };
        isParcacigi.Start();
        return true;
    }

    private void Dongu()
    {
        var pcm = new byte[SesBicim.ParcaOrnek * 2];
        while (calisiyor)
        {
            // The 200 ms timeout lets the loop notice calisiyor turning false even when no buffer
            // completes.
            olay.WaitOne(200);
            foreach (var t in tamponlar)
            {
                if (!calisiyor) return;
                var bayrak = Marshal.ReadInt32(t, Wave.BayrakYeri);
                if ((bayrak & Wave.Bitti) == 0) continue;
                var kaydedilen = Marshal.ReadInt32(t, Wave.KayitYeri);
                if (kaydedilen > 0)
                {
                    // Only the recorded byte count is copied into the reused pcm array.
                    Marshal.Copy(Marshal.PtrToStructure<Wave.Baslik>(t).Veri, pcm, 0, kaydedilen);
                    Parca?.Invoke(SesBicim.Sikistir(pcm, kaydedilen));
                }
                // Every finished buffer goes back to the driver, including those that recorded
                // nothing.
                Wave.waveInAddBuffer(h, t, Wave.BaslikBoy);
            }
        }
    }

    public void Dispose()
    {
        // If the device never opened, only the event needs releasing.
        if (h == 0) { olay.Dispose(); return; }
        calisiyor = false;
        // Waiting for the thread first means it no longer touches buffers while they are reset and
        // freed.
        isParcacigi?.Join();
        Wave.waveInReset(h);
        foreach (var t in tamponlar.Where(t => t != 0))
        {
            Wave.waveInUnprepareHeader(h, t, Wave.BaslikBoy);
            Wave.BaslikSil(t);
        }
        Wave.waveInClose(h);
        h = 0;
        olay.Dispose();
    }
}

/// Gelen μ-law parçalarını sesletir.
internal sealed class Hoparlor : IDisposable
{
    /// <summary>
    /// Each buffer is twice the size of one decoded 40 ms chunk (2560 versus 1280 bytes). dolu
    /// marks buffers that have been written at least once; an unused buffer has no done flag yet,
    /// but it is still free.
    /// </summary>
    private readonly nint[] tamponlar = new nint[10];
    private readonly bool[] dolu = new bool[10];
    private nint h;

    public bool Baslat()
    {
        var bicim = Wave.Pcm();
        // Opened without a callback; completion is found only by polling the done flag in Cal.
        if (Wave.waveOutOpen(out h, Wave.Haritaci, ref bicim, 0, 0, 0) != 0) return false;
        for (var i = 0; i < tamponlar.Length; i++)
        {
            tamponlar[i] = Wave.BaslikYap(SesBicim.ParcaOrnek * 2 * 2);
            Wave.waveOutPrepareHeader(h, tamponlar[i], Wave.BaslikBoy);
        }
        return true;
    }

    /// Ses düzeyi 0.0–1.0.
    public double Seviye { get; set; } = 1.0;

    public void Cal(byte[] mu)
    {
        if (h == 0) return;
        // A level of zero or less drops the chunk; levels of 1.0 and above play unscaled.
        if (Seviye <= 0) return;
        var pcm = SesBicim.Ac(mu);
        if (Seviye < 1.0)
        {
            for (var i = 0; i < pcm.Length; i += 2)
            {
                var s = (short)(BitConverter.ToInt16(pcm, i) * Seviye);
                pcm[i] = (byte)s;
                pcm[i + 1] = (byte)(s >> 8);
            }
        }
        for (var i = 0; i < tamponlar.Length; i++)
        {
            var t = tamponlar[i];
            // A buffer is reusable if it was never written, or if the driver has set its done
            // flag.
            if (dolu[i] && (Marshal.ReadInt32(t, Wave.BayrakYeri) & Wave.Bitti) == 0) continue;
            var baslik = Marshal.PtrToStructure<Wave.Baslik>(t);
            // Input longer than the buffer is cut off at 2560 bytes.
            var boy = Math.Min(pcm.Length, SesBicim.ParcaOrnek * 2 * 2);
            Marshal.Copy(pcm, 0, baslik.Veri, boy);
            Marshal.WriteInt32(t, (int)Marshal.OffsetOf<Wave.Baslik>("Uzunluk"), boy);
            // The done flag is cleared before the write, so later calls skip this buffer until the
            // driver finishes playing it.
            Marshal.WriteInt32(t, Wave.BayrakYeri, Marshal.ReadInt32(t, Wave.BayrakYeri) & ~Wave.Bitti);
            dolu[i] = true;
            Wave.waveOutWrite(h, t, Wave.BaslikBoy);
            return;
        }
        // tampon dolu — parçayı atla
    }

    public void Dispose()
    {
        if (h == 0) return;
        Wave.waveOutReset(h);
        foreach (var t in tamponlar.Where(t => t != 0))
        {
            // Restores the full allocated length that the header had when it was prepared.
            Marshal.WriteInt32(t, (int)Marshal.OffsetOf<Wave.Baslik>("Uzunluk"), SesBicim.ParcaOrnek * 2 * 2);
            Wave.waveOutUnprepareHeader(h, t, Wave.BaslikBoy);
            Wave.BaslikSil(t);
        }
        Wave.waveOutClose(h);
        h = 0;
    }
}
