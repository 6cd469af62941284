using System.Globalization;
using System.Text.Json;

namespace CY.Veri;

/// <summary>Veritabanı, JSON ve form değerleri arasında kültürden bağımsız (invariant) dönüşümler.</summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly string[] TarihBicimleri = ["yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss"];

    // Ondalıklı sayıyı gereksiz sıfırlar olmadan, '.' ayraçla ve üstel gösterim kullanmadan yazar.
    private const string OndalikDesen = "0.############################";

    /// <summary>Değerin metin hali; null/DBNull için "", bool için "1"/"0", sayılar invariant, tarih yyyy-MM-dd[ HH:mm:ss].</summary>
    public static string Metin(object? x) => x switch
    {
        null or DBNull => string.Empty,
        string s => s,
        bool b => b ? "1" : "0",
        decimal m => OndalikMetin(m),
        double d => d.ToString("R", Inv),
        float f => f.ToString("R", Inv),
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        DateOnly g => g.ToString("yyyy-MM-dd", Inv),
        JsonElement j => JsonMetin(j),
        Enum e => e.ToString(),
        IFormattable f => f.ToString(null, Inv),
        _ => x.ToString() ?? string.Empty,
    };

    /// <summary>Tam sayıya çevirir; null, boş ya da sayı olmayan değer 0, bool 1/0, kesirli değer en yakın tama yuvarlanır.</summary>
    public static long Tam(object? x)
    {
        switch (x)
        {
            case null or DBNull:
                return 0;
            case long l:
                return l;
            case int i:
                return i;
            case bool b:
                return b ? 1 : 0;
            case double or float:
                return (long)Math.Round(Convert.ToDouble(x, Inv), MidpointRounding.AwayFromZero);
        }

        if (x is string or JsonElement)
        {
            var s = SayiMetni(x);
            if (s is null)
            {
                return 0;
            }

            if (long.TryParse(s, NumberStyles.Integer, Inv, out var tam))
            {
                return tam;
            }
        }

        return OndalikCoz(x, out var m) ? TamaYuvarla(m) : 0;
    }

    /// <summary>Ondalık sayıya çevirir ('.' ayraçlı invariant metin kabul eder); çevrilemeyen değer 0.</summary>
    public static decimal Ondalik(object? x) => OndalikCoz(x, out var m) ? m : 0m;

    /// <summary>"yyyy-MM-dd", "yyyy-MM-dd HH:mm" ya da "yyyy-MM-dd HH:mm:ss" metnini tarihe çevirir; başka biçimde null.</summary>
    public static DateTime? Tarih(string? s) =>
        !string.IsNullOrWhiteSpace(s)
        && DateTime.TryParseExact(s.Trim(), TarihBicimleri, Inv, DateTimeStyles.None, out var t)
            ? t
            : null;

    /// <summary>Değer bir sayı mı (sayı türü ya da invariant sayı metni); bool sayı sayılmaz.</summary>
    public static bool SayisalMi(object? x) => x is not bool && OndalikCoz(x, out _);

    /// <summary>Değer null, DBNull, JSON null ya da boş/boşluktan ibaret metin mi.</summary>
    public static bool Bos(object? x) => x switch
    {
        null or DBNull => true,
        string s => string.IsNullOrWhiteSpace(s),
        JsonElement j => j.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                         || (j.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(j.GetString())),
        _ => false,
    };

    /// <summary><see cref="Bos"/> ile aynı: null, DBNull ya da boş metin.</summary>
    public static bool NullVeyaBos(object? x) => Bos(x);

    /// <summary>Ondalık sayıyı '.' ayraçlı, gereksiz sıfırsız invariant metne çevirir (JSON ve SQL için; geri okunur).</summary>
    public static string OndalikMetin(decimal x) => x.ToString(OndalikDesen, Inv);

    private static string JsonMetin(JsonElement j) => j.ValueKind switch
    {
        JsonValueKind.String => j.GetString() ?? string.Empty,
        JsonValueKind.True => "1",
        JsonValueKind.False => "0",
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        _ => j.GetRawText(),
    };

    // Metin ya da JSON değerinden ayrıştırılacak sayı metnini çıkarır.
    private static string? SayiMetni(object x)
    {
        var s = x switch
        {
            JsonElement { ValueKind: JsonValueKind.Number or JsonValueKind.String } j => JsonMetin(j),
            string metin => metin,
            _ => null,
        };
        s = s?.Trim();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    private static bool OndalikCoz(object? x, out decimal m)
    {
        m = 0m;
        switch (x)
        {
            case null or DBNull:
                return false;
            case decimal dm:
                m = dm;
                return true;
            case bool b:
                m = b ? 1m : 0m;
                return true;
            case double or float:
                m = (decimal)Convert.ToDouble(x, Inv);
                return true;
            case string or JsonElement:
                var s = SayiMetni(x);
                return s is not null && decimal.TryParse(s, NumberStyles.Float, Inv, out m);
            case sbyte or byte or short or ushort or int or uint or long or ulong:
                m = Convert.ToDecimal(x, Inv);
                return true;
            default:
                return false;
        }
    }

    private static long TamaYuvarla(decimal m) => (long)Math.Round(m, MidpointRounding.AwayFromZero);
}
