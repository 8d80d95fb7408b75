using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace IxriRa.Destek;

/// <summary>Pano eşitleme: açıkken yerel panodaki her yeni metin bir kez gönderilir; karşıdan
/// gelen metin panoya konur ve geri gönderilmez.</summary>
internal sealed class PanoEsitleyici
{
    const int PanoGuncellendi = 0x031D; // WM_CLIPBOARDUPDATE
    readonly Func<string, Task<bool>> gonder;
    readonly HwndSource pencere;
    string? son;

    public bool Acik { get; set; }

    [DllImport("user32.dll")] static extern bool AddClipboardFormatListener(nint h);
    [DllImport("user32.dll")] static extern bool RemoveClipboardFormatListener(nint h);

    public PanoEsitleyici(Func<string, Task<bool>> gonder)
    {
        this.gonder = gonder;
        son = Oku();
        // Yalnız ileti alan, görünmez pencere (HWND_MESSAGE).
        pencere = new HwndSource(new HwndSourceParameters("IxriRa pano") { ParentWindow = -3 });
        pencere.AddHook(Kanca);
        AddClipboardFormatListener(pencere.Handle);
    }

    nint Kanca(nint h, int ileti, nint w, nint l, ref bool islendi)
    {
        if (ileti == PanoGuncellendi && Acik && Oku() is { Length: > 0 } metin && metin != son)
        {
            son = metin;
            _ = gonder(metin);
        }
        return 0;
    }

    static string? Oku()
    {
        // Pano başka bir programda açıksa okunamaz; o değişiklik atlanır.
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch (ExternalException) { return null; }
    }

    public void Geldi(string metin)
    {
        son = metin;
        try { Clipboard.SetText(metin); }
        catch (ExternalException) { }
    }

    public void Durdur()
    {
        RemoveClipboardFormatListener(pencere.Handle);
        pencere.Dispose();
    }
}
