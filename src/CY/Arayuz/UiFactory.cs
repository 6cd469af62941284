using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ekranların yapı taşları.</summary>
public static class UiFactory
{
    public static FrameworkElement Avatar(string ad, double boyut, string ton) => throw new NotImplementedException();
    public static FrameworkElement Baglanti(string metin, Action tikla) => throw new NotImplementedException();
    public static UIElement Bolum(string baslik, UIElement icerik) => throw new NotImplementedException();
    public static UIElement Bos(string metin, string ikon) => throw new NotImplementedException();
    public static FrameworkElement Buton(string metin, string ton, string ikon, Action tikla, string? ipucu = null) => throw new NotImplementedException();
    public static UIElement CubukGrafik(IEnumerable<(string, double)> veriler, string bicim, double yukseklik, string ton = "ana") => throw new NotImplementedException();
    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler) => throw new NotImplementedException();
    public static FrameworkElement Dikey(double aralik, params UIElement?[] ogeler) => throw new NotImplementedException();
    public static UIElement Form(params (UIElement, AlanGenisligi)[] alanlar) => throw new NotImplementedException();
    public static UIElement GenisTablo(UIElement tablo, double minGenislik) => throw new NotImplementedException();
    public static UIElement IkiSatir(string ust, string? alt, bool vurgulu = false) => throw new NotImplementedException();
    public static FrameworkElement IlerlemeCubugu(double oran, string ton, double yukseklik) => throw new NotImplementedException();
    public static UIElement Ipucu(string metin) => throw new NotImplementedException();
    public static UIElement Istatistik(string baslik, string deger, string ikon, string ton, string? alt = null, Action? tikla = null) => throw new NotImplementedException();
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double aralik) => throw new NotImplementedException();
    public static UIElement Kalin(string metin) => throw new NotImplementedException();
    public static UIElement Kart(UIElement icerik, string? baslik = null, UIElement? sag = null) => throw new NotImplementedException();
    public static UIElement ListeOgesi(string baslik, string? alt, string ton, UIElement? sag, Action? tikla) => throw new NotImplementedException();
    public static MetinAlani Metin(string baslik, string? deger, string? ipucu = null) => throw new NotImplementedException();
    public static UIElement Rozet(string metin, string ton, bool kucuk = false) => throw new NotImplementedException();
    public static SayiAlani Sayi(string baslik, decimal? deger, int basamak, decimal? min = null, decimal? max = null) => throw new NotImplementedException();
    public static SecimAlani Secim(string? baslik, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? bosSecenek = null) => throw new NotImplementedException();
    public static UIElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger) => throw new NotImplementedException();
    public static UIElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, object?[]? toplamSatiri = null, Action<int>? onSec = null, string? bosMetin = null, bool cizgili = true, string? baslik = null, bool sayfali = false) => throw new NotImplementedException();
    public static UIElement TanimListesi(IEnumerable<(string, object?)> satirlar) => throw new NotImplementedException();
    public static TarihAlani Tarih(string? baslik, DateTime? deger) => throw new NotImplementedException();
    public static FrameworkElement Uyari(string metin, string ton = "uyari") => throw new NotImplementedException();
    public static MetinAlani UzunMetin(string baslik, string? deger = null, string? content = null) => throw new NotImplementedException();
    public static UIElement Yatay(double aralik, params UIElement?[] ogeler) => throw new NotImplementedException();
    public static ScrollViewer YatayKaydirici(UIElement icerik) => throw new NotImplementedException();
    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool sar = false) => throw new NotImplementedException();
    public static TextBlock ZenginYazi(params YaziParcasi[] parcalar) => throw new NotImplementedException();
}

/// <summary>Zengin yazının bir parçası: metin ve kalınlık.</summary>
public readonly record struct YaziParcasi(string Metin, bool Kalin)
{
    public static implicit operator YaziParcasi(string metin) => new(metin, false);
    public static implicit operator YaziParcasi((string Metin, bool Kalin) p) => new(p.Metin, p.Kalin);
}

/// <summary>12 sütunlu form ızgarasında genişlik.</summary>
public readonly record struct AlanGenisligi(int Sutun)
{
    public static AlanGenisligi Tam => new(12);
    public static AlanGenisligi Yari => new(6);
    public static AlanGenisligi Ucte1 => new(4);
    public static implicit operator AlanGenisligi(int sutun) => new(sutun);
}

/// <summary>Seçim öğesi.</summary>
public sealed record SecimOgesi(string Deger, string Etiket);

/// <summary>Tablo sütunu.</summary>
public sealed record TabloSutunu(string Baslik, bool Sag = false, string? Genislik = null, double MinGenislik = 0, bool Sar = true);

/// <summary>Başlığı, içeriği ve eylemleriyle bir sayfa.</summary>
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null) { Icerik = icerik; Baslik = baslik; }
    public UIElement Icerik { get; }
    public string? Baslik { get; }
    public string? AltBaslik { get; init; }
    public List<UIElement> Aksiyonlar { get; } = new();
}

/// <summary>Renk çözümleme.</summary>
public static class RenkAraclari
{
    public static Color Coz(string? renk, Color varsayilan) => throw new NotImplementedException();
}

public class MetinAlani : ContentControl
{
    public string Deger { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
}

public class SayiAlani : ContentControl
{
    public decimal? Deger { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
}

public class SecimAlani : ContentControl
{
    public string? SeciliDeger => throw new NotImplementedException();
    public event EventHandler? Degisti;
}

public class TarihAlani : ContentControl
{
    public DateTime? Deger { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public event EventHandler? Degisti;
}
