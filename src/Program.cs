/*
 * Runs Profil.Hazirla(args) and Lisans.Yukle first, then starts the WPF application with
 * AnaPencere either shown or started through TepsideBaslat.
 */
using System.Windows;

namespace IxriRa.Destek;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Profil.Hazirla(args);
        Lisans.Yukle();

        // The process keeps running after its windows close until Shutdown is called explicitly.
        var uyg = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

        Lisans.YoklamayiBaslat();

        var pencere = new AnaPencere();
        uyg.MainWindow = pencere;

        // Needs both the --tepsi argument and GozetimsizAcik set; otherwise the window is shown
        // normally.
        if (args.Contains("--tepsi") && Veri.Ayar().GozetimsizAcik)
            pencere.TepsideBaslat();
        else
            pencere.Show();

        uyg.Run();
    }
}
