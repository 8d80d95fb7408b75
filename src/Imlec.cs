using System.Drawing;
using System.Runtime.InteropServices;

namespace IxriRa.Destek;

/// <summary>Fare imlecini yakalanan kareye çizer (CopyFromScreen imleci almaz).</summary>
internal static class Imlec
{
    [StructLayout(LayoutKind.Sequential)]
    struct Bilgi { public int Boy, Bayrak; public nint Imlec; public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    struct IkonBilgi { public bool Ikon; public int SicakX, SicakY; public nint Maske, Renk; }

    [DllImport("user32.dll")] static extern bool GetCursorInfo(ref Bilgi b);
    [DllImport("user32.dll")] static extern bool GetIconInfo(nint h, out IkonBilgi b);
    [DllImport("user32.dll")] static extern bool DrawIconEx(nint hdc, int x, int y, nint h, int w, int yuk, int adim, nint firca, int bayrak);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint h);

    /// <summary>İmleci ekrandaki yerinden (x, y) çıkarılarak, sıcak noktası hizalı çizer; gizliyse çizmez.</summary>
    public static void Ciz(Graphics g, int x, int y)
    {
        var b = new Bilgi { Boy = Marshal.SizeOf<Bilgi>() };
        // CURSOR_SHOWING = 1
        if (!GetCursorInfo(ref b) || (b.Bayrak & 1) == 0 || b.Imlec == 0) return;
        int sx = 0, sy = 0;
        if (GetIconInfo(b.Imlec, out var ik))
        {
            sx = ik.SicakX; sy = ik.SicakY;
            DeleteObject(ik.Maske);
            if (ik.Renk != 0) DeleteObject(ik.Renk);
        }
        var hdc = g.GetHdc();
        // DI_NORMAL = 3
        try { DrawIconEx(hdc, b.X - x - sx, b.Y - y - sy, b.Imlec, 0, 0, 0, 0, 3); }
        finally { g.ReleaseHdc(hdc); }
    }
}
