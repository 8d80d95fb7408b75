// Stand-in for the IxriRa relay server: `dotnet run --project stubs/Sunucu -- PORT`.
using IxriRa.Destek;

var port = args.Length > 0 ? int.Parse(args[0]) : 7443;
using var sunucu = new Sunucu(port);
sunucu.Baslat();
// The app checks the relay's certificate: trust this one (Windows: certutil -user -addstore Root sunucu.cer).
File.WriteAllBytes("sunucu.cer", sunucu.Sertifika.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
Console.WriteLine($"Aktarma sunucusu (yerine geçen) localhost:{sunucu.Port} dinliyor. Çıkmak için Ctrl+C.");
await Task.Delay(Timeout.Infinite);
