using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Zengin yazının bir parçası: metin ve kalınlık.</summary>
public readonly record struct YaziParcasi(string Metin, bool Kalin)
{
    /// <summary>Düz metin parçası.</summary>
    public static implicit operator YaziParcasi(string metin) => new(metin, false);
    /// <summary>(metin, kalın) parçası.</summary>
    public static implicit operator YaziParcasi((string Metin, bool Kalin) p) => new(p.Metin, p.Kalin);
}

/// <summary>12 sütunlu form ızgarasında genişlik.</summary>
public readonly record struct AlanGenisligi(int Sutun)
{
    /// <summary>Tam satır (12).</summary>
    public static AlanGenisligi Tam => new(12);
    /// <summary>Yarım satır (6).</summary>
    public static AlanGenisligi Yari => new(6);
    /// <summary>Üçte bir satır (4).</summary>
    public static AlanGenisligi Ucte1 => new(4);
    /// <summary>Sütun sayısından.</summary>
    public static implicit operator AlanGenisligi(int sutun) => new(sutun);
}

/// <summary>Seçim öğesi.</summary>
public sealed record SecimOgesi(string Deger, string Etiket);

/// <summary>Tablo sütunu: başlık, sağa yaslı, genişlik ("Auto", "*", "1.2*", "34"; boşsa Auto), en az genişlik, metin kaydırma.</summary>
public sealed record TabloSutunu(string Baslik, bool Sag = false, string? Genislik = null, double MinGenislik = 0, bool Sar = true);

/// <summary>Başlığı, içeriği ve eylemleriyle bir sayfa.</summary>
public sealed class SayfaIcerigi
{
    /// <summary>İçerik ve isteğe bağlı başlıkla.</summary>
    public SayfaIcerigi(UIElement icerik, string? baslik = null) { Icerik = icerik; Baslik = baslik; }
    /// <summary>Sayfa gövdesi.</summary>
    public UIElement Icerik { get; }
    /// <summary>Başlık; null ise kabuğun başlığı kalır.</summary>
    public string? Baslik { get; }
    /// <summary>Başlığın altındaki satır.</summary>
    public string? AltBaslik { get; init; }
    /// <summary>Başlık çubuğundaki düğmeler.</summary>
    public List<UIElement> Aksiyonlar { get; } = new();
}

/// <summary>Renk çözümleme.</summary>
public static class RenkAraclari
{
    /// <summary>"#rrggbb" metnini renge çevirir; boş ya da geçersizse varsayılan.</summary>
    public static Color Coz(string? renk, Color varsayilan)
    {
        var s = (renk ?? string.Empty).Trim().TrimStart('#');
        return s.Length == 6 && uint.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v)
            ? Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v)
            : varsayilan;
    }
}
