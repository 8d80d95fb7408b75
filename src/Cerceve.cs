/*
 * Messages travel on a stream as frames: a 4-byte little-endian length, a one-byte type and a
 * body, plus JSON helpers for bodies and a numbered-chunk body layout. YazAsync builds the 5-byte
 * header, then writes the header, the body and a flush while holding the caller's semaphore, so
 * frames from concurrent writers do not interleave. OkuAsync reads the length, checks its range,
 * then reads the type and body through TamOku, returning null when the stream ends before a frame
 * is complete.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;

namespace IxriRa.Destek;

/// <summary>Çerçeve biçimi: [4 bayt little-endian uzunluk][tip(1)][gövde]. Uzunluk tip+gövdeyi sayar.</summary>
public static class Cerceve
{
    public const int EnFazla = 16 * 1024 * 1024;

    /// <summary>Bir çerçeveyi yazar; aynı akışa yazanları kilitle sırala (çağıran verir).</summary>
    public static async Task YazAsync(Stream s, SemaphoreSlim kilit, Tip t, byte[] veri, CancellationToken ct = default)
    {
        var bas = new byte[5];
        // The length counts the type byte, so a 10-byte body is written as 11 and an empty body as
        // 1.
        BinaryPrimitives.WriteInt32LittleEndian(bas, veri.Length + 1);
        bas[4] = (byte)t;
        await kilit.WaitAsync(ct);
        try
        {
            await s.WriteAsync(bas, ct);
            if (veri.Length > 0) await s.WriteAsync(veri, ct);
            await s.FlushAsync(ct);
        }
        finally { kilit.Release(); }
    }

    /// <summary>Bir çerçeve okur; akış kapanırsa null.</summary>
    public static async Task<(Tip Tip, byte[] Veri)?> OkuAsync(Stream s, CancellationToken ct = default)
    {
        var bas = new byte[4];
        if (!await TamOku(s, bas, ct)) return null;
        int boy = BinaryPrimitives.ReadInt32LittleEndian(bas);
        // A length below 1 would leave no type byte, and the cap stops a corrupt header from
        // forcing a huge allocation.
        if (boy < 1 || boy > EnFazla) throw new InvalidDataException("Geçersiz çerçeve boyu");
        var cerceve = new byte[boy];
        if (!await TamOku(s, cerceve, ct)) return null;
        // A frame of length 1 yields an empty body; the range slice copies the body into a new
        // array.
        return ((Tip)cerceve[0], cerceve[1..]);
    }

    static async Task<bool> TamOku(Stream s, byte[] b, CancellationToken ct)
    {
        int o = 0;
        while (o < b.Length)
        {
            int n = await s.ReadAsync(b.AsMemory(o), ct);
            // ReadAsync returns 0 at end of stream, so a frame cut off partway is reported like a
            // closed stream.
            if (n == 0) return false;
            o += n;
        }
        return true;
    }

    public static byte[] Json<T>(T x) => JsonSerializer.SerializeToUtf8Bytes(x);
    /// <summary>
    /// A body holding the JSON literal null deserializes to null and is turned into an exception
    /// here.
    /// </summary>
    public static T Coz<T>(byte[] b) => JsonSerializer.Deserialize<T>(b) ?? throw new InvalidDataException("Boş ileti");
    /// <summary>Ekran/dosya parçası gövdesi: 4 bayt parça no + veri.</summary>
    public static byte[] Parca(int no, byte[] veri, int uzunluk)
    {
        // uzunluk lets the caller send only the filled prefix of a larger buffer and must not
        // exceed veri.Length.
        var b = new byte[4 + uzunluk];
        BinaryPrimitives.WriteInt32LittleEndian(b, no);
        Buffer.BlockCopy(veri, 0, b, 4, uzunluk);
        return b;
    }
    /// <summary>
    /// The returned data is a view over b starting after the 4-byte number, not a copy; b needs at
    /// least 4 bytes.
    /// </summary>
    public static (int No, ReadOnlyMemory<byte> Veri) ParcaCoz(byte[] b)
        => (BinaryPrimitives.ReadInt32LittleEndian(b), b.AsMemory(4));
}
