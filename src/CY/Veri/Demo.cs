using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Örnek veri için rastgele ama geçerli değerler (TCKN, IBAN, telefon, e-posta, adres, tarih).</summary>
public static class Demo
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly string[] MobilOnekleri =
        ["501", "505", "506", "507", "530", "531", "532", "533", "535", "536", "537", "538", "539", "541", "542", "543", "544", "545", "546", "551", "552", "553", "554", "555"];

    // EFT banka kodları (örnek amaçlı; hesap numaraları rastgele).
    private static readonly string[] BankaKodlari = ["00010", "00012", "00015", "00032", "00046", "00062", "00064", "00067", "00111", "00206"];

    // Yalnızca ayrılmış ".example" alan adları: gerçek bir sağlayıcıya posta gitmez.
    private static readonly string[] EpostaAlanlari = ["ornek.example", "posta.example", "eposta.example"];

    private static readonly string[] Mahalleler =
        ["Atatürk", "Cumhuriyet", "Fatih", "Yeşilyurt", "Gazi", "Çamlık", "Hürriyet", "Barış", "Yıldız", "Kültür", "Bahçelievler", "İstiklal"];

    private static readonly string[] Sokaklar =
        ["Lale", "Menekşe", "Papatya", "Çınar", "Zeytin", "Gül", "Ihlamur", "Akasya", "Defne", "Söğüt", "Nergis", "Ardıç"];

    private static readonly Dictionary<string, string[]> Ilceler = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Bursa"] = ["Nilüfer", "Osmangazi", "Yıldırım", "Mudanya", "Gemlik"],
        ["İstanbul"] = ["Kadıköy", "Üsküdar", "Beşiktaş", "Bakırköy", "Ataşehir"],
        ["Ankara"] = ["Çankaya", "Keçiören", "Yenimahalle", "Etimesgut"],
        ["İzmir"] = ["Karşıyaka", "Bornova", "Buca", "Konak"],
    };

    /// <summary>Resmî sağlama kuralına uyan 11 haneli rastgele T.C. kimlik numarası.</summary>
    public static string Tckn()
    {
        var d = new int[11];
        d[0] = Random.Shared.Next(1, 10);
        for (var i = 1; i < 9; i++)
        {
            d[i] = Random.Shared.Next(10);
        }

        var tek = d[0] + d[2] + d[4] + d[6] + d[8];
        var cift = d[1] + d[3] + d[5] + d[7];
        d[9] = (((tek * 7) - cift) % 10 + 10) % 10;
        d[10] = d[..10].Sum() % 10;
        return string.Concat(d);
    }

    /// <summary>Rastgele Türk cep telefonu, "05xxxxxxxxx" (11 hane).</summary>
    public static string Telefon() =>
        "0" + Sec(MobilOnekleri) + Rakamlar(7);

    /// <summary>Ad soyaddan ASCII'ye çevrilmiş örnek e-posta adresi, ör. "ayse.yilmaz@ornek.example".</summary>
    public static string Eposta(string adSoyad)
    {
        var sb = new StringBuilder();
        foreach (var c in ValueFormatter.TrKucuk(adSoyad ?? string.Empty).Normalize(NormalizationForm.FormD))
        {
            var a = c switch { 'ı' => 'i', _ => c };
            if (char.IsAsciiLetterOrDigit(a))
            {
                sb.Append(a);
            }
            else if (char.IsWhiteSpace(a) || a is '.' or '-' or '_')
            {
                sb.Append('.');
            }
        }

        var yerel = string.Join(".", sb.ToString().Split('.', StringSplitOptions.RemoveEmptyEntries));
        if (yerel.Length == 0)
        {
            yerel = "kisi" + Sayi(100, 999).ToString(Inv);
        }

        return yerel + "@" + Sec(EpostaAlanlari);
    }

    /// <summary>ISO 13616 mod-97 denetiminden geçen rastgele TR IBAN (26 karakter, boşluksuz).</summary>
    public static string Iban()
    {
        var bban = Sec(BankaKodlari) + "0" + Rakamlar(16);
        // Denetim: BBAN + "TR00", harfler sayıya (T = 29, R = 27); 98 − (mod 97).
        var kalan = 0;
        foreach (var c in bban + "292700")
        {
            kalan = ((kalan * 10) + (c - '0')) % 97;
        }

        return "TR" + (98 - kalan).ToString("00", Inv) + bban;
    }

    /// <summary>Verilen ilde inandırıcı bir sokak adresi.</summary>
    public static string Adres(string il)
    {
        il = string.IsNullOrWhiteSpace(il) ? "Ankara" : il.Trim();
        var ilce = Ilceler.TryGetValue(il, out var liste) ? Sec(liste) : "Merkez";
        return $"{Sec(Mahalleler)} Mah. {Sec(Sokaklar)} Sok. No: {Sayi(1, 120).ToString(Inv)} D: {Sayi(1, 24).ToString(Inv)} {ilce}/{il}";
    }

    /// <summary>Bugün+enEskiGun ile bugün+enYeniGun arasında (dahil) rastgele tarih, "yyyy-MM-dd".</summary>
    public static string Tarih(int enEskiGun, int enYeniGun) =>
        Saat.Bugun.AddDays(Sayi(Math.Min(enEskiGun, enYeniGun), Math.Max(enEskiGun, enYeniGun))).ToString("yyyy-MM-dd", Inv);

    /// <summary><paramref name="min"/> ile <paramref name="max"/> arasında (ikisi de dahil) rastgele tam sayı.</summary>
    public static long Sayi(long min, long max)
    {
        if (min > max)
        {
            throw new ArgumentOutOfRangeException(nameof(max), "max, min'den küçük olamaz.");
        }

        return max == long.MaxValue
            ? (min == long.MinValue ? Random.Shared.NextInt64() : Random.Shared.NextInt64(min - 1, max) + 1)
            : Random.Shared.NextInt64(min, max + 1);
    }

    /// <summary>Listeden rastgele bir öğe.</summary>
    public static T Sec<T>(IReadOnlyList<T> liste)
    {
        ArgumentNullException.ThrowIfNull(liste);
        if (liste.Count == 0)
        {
            throw new ArgumentException("Boş listeden seçim yapılamaz.", nameof(liste));
        }

        return liste[Random.Shared.Next(liste.Count)];
    }

    /// <summary>Yüzde <paramref name="yuzde"/> olasılıkla true.</summary>
    public static bool Olasilik(int yuzde) => Random.Shared.Next(100) < yuzde;

    private static string Rakamlar(int adet)
    {
        var sb = new StringBuilder(adet);
        for (var i = 0; i < adet; i++)
        {
            sb.Append((char)('0' + Random.Shared.Next(10)));
        }

        return sb.ToString();
    }
}
