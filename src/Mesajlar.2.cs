using System.Text.Json;

namespace IxriRa.Destek;

/// <summary>Hedeften istenen dosya listesi.</summary>
public record DosyaListeIsteMsg(string Yol);

/// <summary>Sunan ekranina cizim; Temizle ile cizim temizlenir.</summary>
public record CizimMsg(double[] Noktalar, string Renk, bool Temizle);

/// <summary>Bir klasorun icerigi.</summary>
public record DosyaListeMsg(string Yol, DosyaOge[] Ogeler, string? Hata);
