/*
 * Immutable message records for a connection exchange, each holding init-only properties set
 * through a constructor, with a hand-written Deconstruct that returns the same values in the same
 * order. Because they are records, two messages compare equal when all their property values
 * match, and a with-expression copies one while changing chosen properties. The records contain no
 * logic or validation, so their constructors store whatever they are given.
 */
namespace IxriRa.Destek
{
    /// <summary>
    /// MerhabaMsg carries the same Id and Gizli as KimlikMsg, plus Ad and Surum.
    /// </summary>
    public record MerhabaMsg
    {
        public string Id { get; init; }
        public string Gizli { get; init; }
        public string Ad { get; init; }
        public string Surum { get; init; }

        public MerhabaMsg(string Id, string Gizli, string Ad, string Surum)
        {
            this.Id = Id;
            this.Gizli = Gizli;
            this.Ad = Ad;
            this.Surum = Surum;
        }

        /// <summary>
        /// These are nominal records with explicit constructors, not positional ones, so C#
        /// generates no Deconstruct for them. This hand-written method enables var (id, gizli, ad,
        /// surum) = msg, and if a constructor parameter is added it must be added here in the same
        /// position.
        /// </summary>
        public void Deconstruct(out string Id, out string Gizli, out string Ad, out string Surum)
        {
            Id = this.Id;
            Gizli = this.Gizli;
            Ad = this.Ad;
            Surum = this.Surum;
        }
    }

    public record KimlikMsg
    {
        public string Id { get; init; }
        public string Gizli { get; init; }

        public KimlikMsg(string Id, string Gizli)
        {
            this.Id = Id;
            this.Gizli = Gizli;
        }

        public void Deconstruct(out string Id, out string Gizli)
        {
            Id = this.Id;
            Gizli = this.Gizli;
        }
    }

    // Başkasına bağlanmak için kendini tanıtan mesaj
    public record BaglanMsg
    {
        public string HedefId { get; init; }
        public string Sifre { get; init; }
        public string Ad { get; init; }

        public BaglanMsg(string HedefId, string Sifre, string Ad)
        {
            this.HedefId = HedefId;
            this.Sifre = Sifre;
            this.Ad = Ad;
        }

        public void Deconstruct(out string HedefId, out string Sifre, out string Ad)
        {
            HedefId = this.HedefId;
            Sifre = this.Sifre;
            Ad = this.Ad;
        }
    }

    // Karşı taraftan gelen bağlantı isteği
    public record GelenMsg
    {
        public string KimdenId { get; init; }
        public string Ad { get; init; }
        public string Sifre { get; init; }

        /// <summary>
        /// The parameter order here is KimdenId, Ad, Sifre, which differs from BaglanMsg's HedefId,
        /// Sifre, Ad. Moving values between the two records by position would swap Ad and Sifre.
        /// </summary>
        public GelenMsg(string KimdenId, string Ad, string Sifre){
            this.KimdenId = KimdenId;
            this.Ad = Ad;
            this.Sifre = Sifre;
        }

        public void Deconstruct(out string KimdenId, out string Ad, out string Sifre)
        {
            KimdenId = this.KimdenId;
            Ad = this.Ad;
            Sifre = this.Sifre;
        }
    }

    // Gelen bağlantı isteğine yanıt
    public record YanitMsg
    {
        public bool Kabul { get; init; }
        public bool Kontrol { get; init; }
        public bool Dosya { get; init; }
        public string? Neden { get; init; }

        /// <summary>
        /// Neden is optional and defaults to null, so new YanitMsg(true, true, false) produces a
        /// message with no reason. It is the only nullable member in these records.
        /// </summary>
        public YanitMsg(bool Kabul, bool Kontrol, bool Dosya, string? Neden = null)
        {
            this.Kabul = Kabul;
            this.Kontrol = Kontrol;
            this.Dosya = Dosya;
            this.Neden = Neden;
        }

        public void Deconstruct(out bool Kabul, out bool Kontrol, out bool Dosya, out string? Neden)
        {
            Kabul = this.Kabul;
            Kontrol = this.Kontrol;
            Dosya = this.Dosya;
            Neden = this.Neden;
        }
    }

    // Bağlantı kurulduktan sonra eşleşen tarafların birbirlerine bildirmesi
    public record EslestiMsg
    {
        public string KarsiId { get; init; }
        public string KarsiAd { get; init; }
        public bool Kontrol { get; init; }
        public bool Dosya { get; init; }
        public bool Paylasan { get; init; }

        /// <summary>
        /// Record equality compares all five values, so two EslestiMsg for the same KarsiId that
        /// differ only in Paylasan are unequal.
        /// </summary>
        public EslestiMsg(string KarsiId, string KarsiAd, bool Kontrol, bool Dosya, bool Paylasan)
        {
            this.KarsiId = KarsiId;
            this.KarsiAd = KarsiAd;
            this.Kontrol = Kontrol;
            this.Dosya = Dosya;
            this.Paylasan = Paylasan;
        }

        public void Deconstruct(out string KarsiId, out string KarsiAd, out bool Kontrol, out bool Dosya, out bool Paylasan)
        {
            KarsiId = this.KarsiId;
            KarsiAd = this.KarsiAd;
            Kontrol = this.Kontrol;
            Dosya = this.Dosya;
            Paylasan = this.Paylasan;
        }
    }

    // Hata mesajı
    public record HataMsg
    {
        public string Mesaj { get; init; }
        public HataMsg(string Mesaj) { 
            this.Mesaj = Mesaj;
        }

        /// <summary>
        /// A one-value Deconstruct cannot be used with var (m) = msg syntax, but it does serve
        /// positional patterns such as case HataMsg(var mesaj).
        /// </summary>
        public void Deconstruct(out string Mesaj)
        {
            Mesaj = this.Mesaj;
        }
    }

    // Fare olayı
    public record FareMsg
    {
        public byte Olay { get; init; }
        public double X { get; init; }
        public double Y { get; init; }
        public int Teker { get; init; }

        /// <summary>
        /// X and Y are stored as doubles and Teker as an int exactly as passed, and no range is
        /// enforced on them or on the byte Olay.
        /// </summary>
        public FareMsg(byte Olay, double X, double Y, int Teker)
        {
            this.Olay = Olay;
            this.X = X;
            this.Y = Y;
            this.Teker = Teker;
        }

        public void Deconstruct(out byte Olay, out double X, out double Y, out int Teker)
        {
            Olay = this.Olay;
            X = this.X;
            Y = this.Y;
            Teker = this.Teker;
        }
    }
}
