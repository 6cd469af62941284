using System.Globalization;

namespace CY.Veri;

/// <summary>Türkçe ekran/belge biçimleri (tarih, sayı, para, telefon, yazıyla tutar) ve tarih hesapları.</summary>
public static class ValueFormatter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Makinenin kültüründen bağımsız Türkçe sayı biçimi: binlik '.', ondalık ','.
    private static readonly NumberFormatInfo TrSayi = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = ".",
        NegativeSign = "-",
        NumberGroupSizes = [3],
    };

    private static readonly string[] Aylar =
        ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];

    // IsoGun sırasıyla: 1 = Pazartesi … 7 = Pazar.
    private static readonly string[] Gunler = ["Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar"];

    private static readonly string[] EkranBicimleri =
        ["d.M.yyyy", "d.M.yyyy H:mm", "d.M.yyyy H:mm:ss", "d/M/yyyy", "d/M/yyyy H:mm"];

    private static readonly string[] Birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
    private static readonly string[] Onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    private static readonly string[] Basamaklar = ["", "bin", "milyon", "milyar", "trilyon", "katrilyon", "kentilyon", "seksilyon", "septilyon", "oktilyon"];

    /// <summary>Bugünün tarihi, "yyyy-MM-dd".</summary>
    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);

    /// <summary>Şu an, "yyyy-MM-dd HH:mm:ss".</summary>
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>Tarihi "dd.MM.yyyy" gösterir (saat kısmı atılır); boş değer "", çözülemeyen metin olduğu gibi.</summary>
    public static string TarihBicim(object? tarih) =>
        Coz(tarih, out var metin) is { } t ? t.ToString("dd.MM.yyyy", Inv) : metin;

    /// <summary>Tarih ve saati "dd.MM.yyyy HH:mm" gösterir; saatsiz tarih metni yalnız "dd.MM.yyyy" olarak yazılır.</summary>
    public static string TarihSaatBicim(object? deger)
    {
        if (Coz(deger, out var metin) is not { } t)
        {
            return metin;
        }

        var saatsiz = deger is not DateTime && metin.Length <= 10;
        return t.ToString(saatsiz ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", Inv);
    }

    /// <summary>Uzun Türkçe tarih, ör. "14 Aralık 2026 Pazartesi"; çözülemeyen metin olduğu gibi döner.</summary>
    public static string TarihUzun(string tarih) =>
        Coz(tarih, out var metin) is { } t
            ? $"{t.Day.ToString(Inv)} {AyAdi(t.Month)} {t.Year.ToString(Inv)} {Gunler[IsoGun(t) - 1]}"
            : metin;

    /// <summary>Ekran biçimini ("dd.MM.yyyy", "dd.MM.yyyy HH:mm"), yoksa ISO biçimini tarihe çevirir; çözülemezse null.</summary>
    public static DateTime? TarihCoz(string metin)
    {
        if (string.IsNullOrWhiteSpace(metin))
        {
            return null;
        }

        var s = metin.Trim();
        return DateTime.TryParseExact(s, EkranBicimleri, Inv, DateTimeStyles.None, out var t)
            ? t
            : Cevir.Tarih(s.Replace('T', ' '));
    }

    /// <summary>Ayın Türkçe adı (1 = Ocak … 12 = Aralık).</summary>
    public static string AyAdi(int ay) => Aylar[ay - 1];

    /// <summary>ISO haftanın günü: Pazartesi = 1 … Pazar = 7.</summary>
    public static int IsoGun(DateTime tarih) => tarih.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)tarih.DayOfWeek;

    /// <summary>İki tarih arasındaki gün farkı (bit − bas; saatler yok sayılır); çözülemeyen tarihte 0.</summary>
    public static int GunFarki(string bas, string bit) =>
        Coz(bas, out _) is { } b && Coz(bit, out _) is { } s ? (int)(s.Date - b.Date).TotalDays : 0;

    /// <summary>Tarihe gün ("day") ekler. Sonuç "yyyy-MM-dd".</summary>
    public static string TarihEkle(string tarih, int miktar, string birim = "day") =>
        Coz(tarih, out var metin) is { } t ? t.AddDays(miktar).ToString("yyyy-MM-dd", Inv) : metin;

    /// <summary>Kısa Türkçe sayı: binlik '.', ondalık ',', en çok <paramref name="basamak"/> ondalık, sondaki sıfırlar yok (12,5); boş değer "".</summary>
    public static string SayiKisa(object? deger, int basamak = 2)
    {
        if (!Cevir.SayisalMi(deger))
        {
            return Cevir.Metin(deger).Trim();
        }

        var m = Yuvarla(Cevir.Ondalik(deger), basamak);
        return m.ToString("#,##0" + (basamak > 0 ? "." + new string('#', basamak) : string.Empty), TrSayi);
    }

    /// <summary>Sabit ondalıklı Türkçe sayı, ör. 1.234,50; boş değer "".</summary>
    public static string SayiBicim(object? deger, int basamak)
    {
        if (!Cevir.SayisalMi(deger))
        {
            return Cevir.Metin(deger).Trim();
        }

        return Yuvarla(Cevir.Ondalik(deger), basamak).ToString("N" + basamak.ToString(Inv), TrSayi);
    }

    /// <summary>Para tutarı, ör. "1.234,50 ₺" (sembol verilmezse ₺); boş değer 0 sayılır.</summary>
    public static string ParaBicim(object? deger, string? sembol = null) =>
        Yuvarla(Cevir.Ondalik(deger), 2).ToString("N2", TrSayi) + " " + (sembol ?? "₺");

    /// <summary>Metni en çok <paramref name="uzunluk"/> karaktere kısaltır, kesilen metnin sonuna "…" koyar.</summary>
    public static string Kisalt(string metin, int uzunluk)
    {
        metin ??= string.Empty;
        if (metin.Length <= uzunluk)
        {
            return metin;
        }

        return metin[..(uzunluk - 1)].TrimEnd() + "…";
    }

    /// <summary>Türk telefonunu "0532 123 45 67" biçiminde gösterir; tanınmayan numara olduğu gibi (kırpılmış) döner.</summary>
    public static string TelefonBicim(string tel)
    {
        var ulusal = Ulusal(Rakamlar(tel));
        return ulusal is null
            ? (tel ?? string.Empty).Trim()
            : $"{ulusal[..4]} {ulusal[4..7]} {ulusal[7..9]} {ulusal[9..]}";
    }

    /// <summary>Telefonu yalnız rakamlardan oluşan uluslararası biçime çevirir, ör. "905321234567" (wa.me bağlantısı için).</summary>
    public static string TelefonUluslararasi(string tel)
    {
        var r = Rakamlar(tel);
        if (r.StartsWith("00", StringComparison.Ordinal))
        {
            return r[2..];
        }

        var ulusal = Ulusal(r);
        return ulusal is null ? r : "90" + ulusal[1..];
    }

    /// <summary>Türkçe kurallarla küçük harfe çevirir (I → ı, İ → i).</summary>
    public static string TrKucuk(string metin) =>
        (metin ?? string.Empty).Replace("I\u0307", "i").Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

    /// <summary>Tutarın yazıyla hali, ör. "otuz dört bin Türk lirası elli kuruş" (kuruşa yuvarlanır).</summary>
    public static string Yaziyla(decimal tutar)
    {
        tutar = Yuvarla(tutar, 2);
        var eksi = tutar < 0 ? "eksi " : string.Empty;
        tutar = Math.Abs(tutar);
        var lira = decimal.Truncate(tutar);
        var kurus = (int)((tutar - lira) * 100);

        var lirasiz = lira == 0 && kurus > 0;
        var metin = lirasiz ? string.Empty : SayiYaziyla(lira) + " Türk lirası";
        if (kurus > 0)
        {
            metin += (lirasiz ? string.Empty : " ") + SayiYaziyla(kurus) + " kuruş";
        }

        return eksi + metin;
    }

    private static decimal Yuvarla(decimal x, int basamak) =>
        Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    // Değeri tarihe çevirir; çevrilemezse null döner ve "metin" ekranda gösterilecek ham metni taşır.
    private static DateTime? Coz(object? deger, out string metin)
    {
        switch (deger)
        {
            case DateTime dt:
                metin = Cevir.Metin(dt);
                return dt;
            case DateOnly g:
                metin = Cevir.Metin(g);
                return g.ToDateTime(TimeOnly.MinValue);
        }

        metin = Cevir.Metin(deger).Trim();
        return metin.Length == 0 ? null : Cevir.Tarih(metin) ?? TarihCoz(metin);
    }

    private static string Rakamlar(string? tel) =>
        new((tel ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

    // Rakamları 0 ile başlayan 11 haneli ulusal numaraya çevirir ("05321234567"); Türk numarası değilse null.
    private static string? Ulusal(string r) => r.Length switch
    {
        10 when r[0] != '0' => "0" + r,
        11 when r[0] == '0' && r[1] != '0' => r,
        12 when r.StartsWith("90", StringComparison.Ordinal) => "0" + r[2..],
        14 when r.StartsWith("0090", StringComparison.Ordinal) => "0" + r[4..],
        _ => null,
    };

    private static string SayiYaziyla(decimal sayi)
    {
        if (sayi == 0)
        {
            return "sıfır";
        }

        var gruplar = new List<string>();
        for (var i = 0; sayi > 0; i++, sayi = decimal.Truncate(sayi / 1000))
        {
            var grup = (int)(sayi % 1000);
            if (grup == 0)
            {
                continue;
            }

            // "bin" tek başına söylenir: 1000 → "bin", 1001000 → "bir milyon bin".
            var ad = i == 1 && grup == 1 ? string.Empty : UcBasamak(grup);
            gruplar.Insert(0, (ad + " " + Basamaklar[i]).Trim());
        }

        return string.Join(" ", gruplar);
    }

    private static string UcBasamak(int n)
    {
        var parcalar = new List<string>(3);
        if (n / 100 > 0)
        {
            parcalar.Add(n / 100 == 1 ? "yüz" : Birler[n / 100] + " yüz");
        }

        if (n / 10 % 10 > 0)
        {
            parcalar.Add(Onlar[n / 10 % 10]);
        }

        if (n % 10 > 0)
        {
            parcalar.Add(Birler[n % 10]);
        }

        return string.Join(" ", parcalar);
    }
}
