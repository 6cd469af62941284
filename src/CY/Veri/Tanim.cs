using System.Text.Json;

namespace CY.Veri;

/// <summary>Sektörün tanımı: ayarlar, tablolar, roller, raporlar, sayfalar, belgeler, pano.</summary>
public sealed class Tanim
{
    /// <summary>Sektör ayarları (çıplak anahtarla).</summary>
    public Dictionary<string, AyarTanimi> Ayarlar { get; set; } = new();
    /// <summary>Tablolar.</summary>
    public Dictionary<string, VarlikTanimi> Varliklar { get; set; } = new();
    /// <summary>Roller.</summary>
    public Dictionary<string, RolTanimi> Roller { get; set; } = new();
    /// <summary>Rapor başlıkları.</summary>
    public Dictionary<string, SayfaTanimi> Raporlar { get; set; } = new();
    /// <summary>Sayfa başlıkları ve açıldıkları tablo.</summary>
    public Dictionary<string, SayfaTanimi> Sayfalar { get; set; } = new();
    /// <summary>Belge başlıkları ve tabloları.</summary>
    public Dictionary<string, SayfaTanimi> Belgeler { get; set; } = new();
    /// <summary>Pano parçası başlıkları (sıra → başlık).</summary>
    public Dictionary<string, string> Pano { get; set; } = new();

    static readonly JsonSerializerOptions Secenek = new() { PropertyNameCaseInsensitive = true };

    /// <summary>{"tanim": {...}} biçimindeki metinden okur.</summary>
    public static Tanim Oku(string json)
    {
        using var belge = JsonDocument.Parse(json);
        var tanim = belge.RootElement.GetProperty("tanim").Deserialize<Tanim>(Secenek) ?? new Tanim();
        foreach (var (ad, a) in tanim.Ayarlar) a.Varsayilan = Duz(a.Varsayilan);
        foreach (var (ad, v) in tanim.Varliklar)
        {
            v.Ad = ad;
            foreach (var (alanAd, alan) in v.Alanlar)
            {
                alan.Ad = alanAd;
                alan.Varsayilan = Duz(alan.Varsayilan);
            }
        }
        return tanim;
    }

    /// <summary>JSON değerini düz .NET değerine çevirir.</summary>
    static object? Duz(object? deger) => deger is not JsonElement e ? deger : e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDecimal(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => e.GetRawText(),
    };
}

/// <summary>Sektör ayarı.</summary>
public sealed class AyarTanimi
{
    /// <summary>Ayar etiketi.</summary>
    public string Etiket { get; set; } = "";
    /// <summary>metin, tam, ondalik, bayrak, tarih.</summary>
    public string Tur { get; set; } = "metin";
    /// <summary>Tanımdaki varsayılan.</summary>
    public object? Varsayilan { get; set; }
}

/// <summary>Tablo tanımı.</summary>
public sealed class VarlikTanimi
{
    /// <summary>Tablo adı.</summary>
    public string Ad { get; set; } = "";
    /// <summary>Çoğul başlık.</summary>
    public string Etiket { get; set; } = "";
    /// <summary>Tekil başlık.</summary>
    public string Tekil { get; set; } = "";
    /// <summary>Simge adı.</summary>
    public string? Ikon { get; set; }
    /// <summary>Gezinti grubu.</summary>
    public string? Grup { get; set; }
    /// <summary>Görünen ad kalıbı, ör. "{ad} {soyad}".</summary>
    public string? Gorunum { get; set; }
    /// <summary>Varsayılan liste sırası.</summary>
    public string? Sira { get; set; }
    /// <summary>Liste sütunları.</summary>
    public List<string> Liste { get; set; } = new();
    /// <summary>Alt satır tablosu.</summary>
    public string? Kalemler { get; set; }
    /// <summary>Üst tablo (alt satır tablosuysa).</summary>
    public string? Ust { get; set; }
    /// <summary>Alanlar, tanım sırasıyla.</summary>
    public Dictionary<string, AlanTanimi> Alanlar { get; set; } = new();
}

/// <summary>Alan tanımı.</summary>
public sealed class AlanTanimi
{
    /// <summary>Alan adı.</summary>
    public string Ad { get; set; } = "";
    /// <summary>Etiket.</summary>
    public string Etiket { get; set; } = "";
    /// <summary>metin, uzun_metin, tam, ondalik, para, oran, tarih, tarih_saat, saat, bayrak, secim, coklu, bag, json, telefon, eposta.</summary>
    public string Tur { get; set; } = "metin";
    /// <summary>Seçenek anahtarından etikete.</summary>
    public Dictionary<string, string>? Secenekler { get; set; }
    /// <summary>Bağlı tablo ("kullanici" çatının kullanıcıları).</summary>
    public string? Bag { get; set; }
    /// <summary>Varsayılan ("bugun", "simdi" özel değerlerdir).</summary>
    public object? Varsayilan { get; set; }
    /// <summary>Zorunlu alan.</summary>
    public bool Zorunlu { get; set; }
    /// <summary>Sanal alan: saklanmaz, okurken hesaplanır.</summary>
    public bool Sanal { get; set; }
    /// <summary>Yalnız kodun yazdığı alan.</summary>
    public bool Sistem { get; set; }
    /// <summary>Gösterilmeyen alan.</summary>
    public bool Gizli { get; set; }
    /// <summary>Saklanan hesaplı alan formülü.</summary>
    public string? Formul { get; set; }
    /// <summary>Otomatik numara kalıbı.</summary>
    public string? Numara { get; set; }
    /// <summary>Ondalık basamak.</summary>
    public int? Basamak { get; set; }
}

/// <summary>Rol ve tablo hakları.</summary>
public sealed class RolTanimi
{
    /// <summary>Rol etiketi.</summary>
    public string Etiket { get; set; } = "";
    /// <summary>Tablo → "oku" ya da "yaz".</summary>
    public Dictionary<string, string> Izinler { get; set; } = new();
}

/// <summary>Rapor, sayfa ya da belge başlığı.</summary>
public sealed class SayfaTanimi
{
    /// <summary>Başlık.</summary>
    public string Baslik { get; set; } = "";
    /// <summary>Simge.</summary>
    public string? Ikon { get; set; }
    /// <summary>Açıldığı ya da yazıldığı tablo.</summary>
    public string? Varlik { get; set; }
}
