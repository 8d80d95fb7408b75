/*
 * Defines one byte-backed enum whose members all carry explicit values, so each code stays fixed
 * even if members are reordered or added.
 */
namespace IxriRa.Destek;

public enum Tip : byte
{
    Merhaba = 1,
    Kimlik = 2,
    BaglanIste = 3,
    GelenIstek = 4,
    Yanit = 5,
    Eslesti = 6,
    Hata = 7,
    /// <summary>
    /// Values 8 and 9 are left unassigned, so casting either byte to Tip yields a value with no
    /// named member, for which Enum.IsDefined returns false.
    /// </summary>
    Kare = 10,
    Fare = 11,
    Klavye = 12,
    Sohbet = 13,
    DosyaBasla = 14,
    DosyaParca = 15,
    DosyaBitti = 16,
    Bitir = 17,
    Ping = 18,
    Ses = 19,
    Kamera = 20,
    MedyaDurum = 21,
    KareParca = 22,
    EkranBilgi = 23,
    EkranAyar = 24,
    Kisayol = 25,
    CevrimiciSor = 26,
    CevrimiciYanit = 27,
    Pano = 28,

    // Dosya gezgini:
    DosyaListeIste = 29,
    DosyaListe     = 30,
    DosyaIndirIste = 31,
    Cizim          = 32,
    YenidenBaslat  = 33
}
