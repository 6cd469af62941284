using System.IO;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Bir sektör paketinin markası, metinleri, tanımı ve davranışları.</summary>
public class ArayuzSektoru
{
    /// <summary>Ürün markası.</summary>
    public virtual Marka? Marka { get; }
    /// <summary>Giriş ekranı başlığı.</summary>
    public virtual string GirisBasligi => "";
    /// <summary>Giriş ekranındaki sektör satırı.</summary>
    public virtual string SektorSatiri => "";
    /// <summary>Kurum adı alanının etiketi.</summary>
    public virtual string FirmaEtiketi => "Firma";
    /// <summary>Kurum adı alanının örneği.</summary>
    public virtual string FirmaOrnegi => "";
    /// <summary>Demo verisindeki kurum adı.</summary>
    public virtual string DemoFirmaAdi => "Demo";

    /// <summary>Sektör paketine gömülü tanım (tanim.json).</summary>
    public virtual string TanimJson
    {
        get
        {
            using var akis = GetType().Assembly.GetManifestResourceStream("tanim.json")
                ?? throw new InvalidOperationException("tanim.json kaynağı bulunamadı.");
            using var okuyucu = new StreamReader(akis);
            return okuyucu.ReadToEnd();
        }
    }

    /// <summary>Kancaları kaydeder.</summary>
    public virtual void Davranislar(Davranis d) { }

    /// <summary>Ekran denetim senaryoları.</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

/// <summary>Ürün markası.</summary>
public sealed class Marka
{
    /// <summary>Ürün adı.</summary>
    public string Ad { get; init; } = "";
    /// <summary>ASCII ad (dosya adları).</summary>
    public string AsciiAd { get; init; } = "";
    /// <summary>Ürün kodu.</summary>
    public string UrunKodu { get; init; } = "";
    /// <summary>Sektör.</summary>
    public string Sektor { get; init; } = "";
    /// <summary>Slogan.</summary>
    public string Slogan { get; init; } = "";
    /// <summary>Vurgu rengi (#rrggbb).</summary>
    public string Renk { get; init; } = "#4338ca";
    /// <summary>Simge adı.</summary>
    public string Ikon { get; init; } = "";
    /// <summary>Sürüm.</summary>
    public string Surum { get; init; } = "";
    /// <summary>Giriş ekranı maddeleri ("ikon|metin").</summary>
    public IReadOnlyList<string> GirisMaddeleri { get; init; } = [];
}

/// <summary>Ekran denetimi için bir hedef: "s:sayfa" ve parametreleri.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametreler);
