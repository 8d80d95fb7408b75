/*
 * Opens the first frame source group that has a color source, shared read-only with CPU memory,
 * and reads BGRA8 frames in realtime mode. BaslatAsync must run first; it hooks Geldi and returns
 * null on success or a user-facing message instead of throwing. Each FrameArrived call either
 * drops the frame (throttled or still busy) or encodes the latest one to a 320-pixel-wide JPEG and
 * hands the bytes to Kare subscribers. Dispose unhooks the handler and releases the reader and
 * capture.
 */
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace IxriRa.Destek;

/// Kameradan saniyede en çok ~8 kare; her kare 320 piksel genişliğinde JPEG'e kodlanır.
internal sealed class Kamera : IDisposable
{
    private MediaCapture? mc;
    private MediaFrameReader? okuyucu;
    private volatile bool mesgul;
    private long sonKare;

    public async Task<string?> BaslatAsync()
    {
        try
        {
            var gruplar = await MediaFrameSourceGroup.FindAllAsync();
            var aday = gruplar.Select(g => (g, kaynak: g.SourceInfos
                    .FirstOrDefault(s => s.SourceKind == MediaFrameSourceKind.Color)))
                .FirstOrDefault(x => x.kaynak != null);
            // Stops early with a message when no group exposes a color source, so the later
            // non-null assertion on aday.kaynak always holds.
            if (aday.g == null) return "Bu bilgisayarda kamera bulunamadı.";

            mc = new MediaCapture();
            await mc.InitializeAsync(new MediaCaptureInitializationSettings
            {
                SourceGroup = aday.g,
                SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu
            });
            // The reader is requested in BGRA8 so that the later SoftwareBitmap.Convert usually
            // has little to change.
            okuyucu = await mc.CreateFrameReaderAsync(mc.FrameSources[aday.kaynak!.Id],
                MediaEncodingSubtypes.Bgra8);
            okuyucu.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            okuyucu.FrameArrived += Geldi;
            var durum = await okuyucu.StartAsync();
            return durum == MediaFrameReaderStartStatus.Success
                ? null : "Kamera açılamadı (başka bir program kullanıyor olabilir).";
        }
        catch (UnauthorizedAccessException)
        {
            return "Kamera izni kapalı. Windows Ayarlar → Gizlilik → Kamera bölümünden " +
                   "masaüstü uygulamalarına izin verin.";
        }
        catch (Exception e)
        {
            return "Kamera açılamadı: " + e.Message;
        }
    }

    public event Action<byte[]>? Kare;

    /// <summary>
    /// Runs as async void on each frame event, so overlapping calls are possible while an earlier
    /// one is still awaiting the encoder.
    /// </summary>
    private async void Geldi(MediaFrameReader s, MediaFrameArrivedEventArgs a)
    {
        var simdi = Environment.TickCount64;
        // Drops the frame if a previous encode is still in progress, or if fewer than 120 ms have
        // passed since the last accepted frame.
        if (mesgul || simdi - sonKare < 120) return;
        mesgul = true;
        try
        {
            using var referans = s.TryAcquireLatestFrame();
            if (referans?.VideoMediaFrame?.SoftwareBitmap is not { } kare) return;
            // The timestamp is recorded only after a bitmap was actually acquired, so an empty
            // acquire does not use up the 120 ms window.
            sonKare = simdi;
            using var bit = SoftwareBitmap.Convert(kare, BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Ignore);
            using var akis = new InMemoryRandomAccessStream();
            var kod = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, akis);
            kod.SetSoftwareBitmap(bit);
            kod.BitmapTransform.ScaledWidth = 320;
            // Keeps the aspect ratio with integer math: a 640x480 frame gives 480*320/640 = 240.
            // The Math.Max calls guard against a zero width and a zero result.
            kod.BitmapTransform.ScaledHeight = (uint)Math.Max(1,
                bit.PixelHeight * 320 / Math.Max(1, bit.PixelWidth));
            kod.BitmapTransform.InterpolationMode =
                Windows.Graphics.Imaging.BitmapInterpolationMode.Fant;
            await kod.FlushAsync();
            var bayt = new byte[akis.Size];
            using var okuma = new DataReader(akis.GetInputStreamAt(0));
            await okuma.LoadAsync((uint)akis.Size);
            okuma.ReadBytes(bayt);
            Kare?.Invoke(bayt);
        }
        catch (Exception) { }
        finally
        {
            // Cleared in finally so the early return and the exception path also let the next
            // frame through.
            mesgul = false;
        }
    }

    public void Dispose()
    {
        try
        {
            if (okuyucu != null)
            {
                okuyucu.FrameArrived -= Geldi;
                okuyucu.StopAsync();
                okuyucu.Dispose();
            }
            mc?.Dispose();
        }
        catch (Exception) { }
        // The fields are cleared even if disposal threw, so a second Dispose does nothing.
        okuyucu = null;
        mc = null;
    }
}
