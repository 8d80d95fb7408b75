/*
 * Declares immutable positional records holding keyboard, chat, media, screen, shortcut,
 * clipboard, file and drawing data, each compared by value rather than by reference.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace IxriRa.Destek;
public record KlavyeMsg(ushort Vk, bool Basildi);
public record SohbetMsg(string Metin);
public record MedyaMsg(bool Mikrofon, bool Kamera);
public record EkranBilgiMsg(string[] Ekranlar, int Secili, int Kalite);
public record EkranAyarMsg(int Ekran, int Kalite);
/// <summary>
/// Record equality compares array members by reference, so two instances holding equal key codes in
/// separate arrays are not equal.
/// </summary>
public record KisayolMsg(ushort[] Tuslar);
public record CevrimiciMsg(string[] Idler);
public record PanoMsg(string Metin);
/// <summary>
/// Hedef is optional and is null when the caller omits it.
/// </summary>
public record DosyaMsg(string Ad, long Boyut, int No, string? Hedef = null);
public record DosyaOge(string Ad, bool Klasor, long Boyut, DateTime Degisti);

/// <summary>Hedeften istenen dosya listesi.</summary>
public record DosyaListeIsteMsg(string Yol);

/// <summary>Sunan ekranina cizim; Temizle ile cizim temizlenir.</summary>
public record CizimMsg(double[] Noktalar, string Renk, bool Temizle);

/// <summary>Bir klasorun icerigi.</summary>
public record DosyaListeMsg(string Yol, DosyaOge[] Ogeler, string? Hata);
