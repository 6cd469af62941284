using CY.Veri;

namespace CY.Belge;

/// <summary>Belge biçim yardımcıları.</summary>
public static class BelgeBicim
{
    /// <summary>Serbest metni işaretlemeden kaçırır.</summary>
    public static string Kacis(string metin) => throw new NotImplementedException();
}

/// <summary>İmza kutusu: başlık ve altındaki ad.</summary>
public sealed record Imza(string Baslik, string Ad);

/// <summary>Belgeyi toplar; PDF'e çizilir.</summary>
public sealed class BelgeYazici
{
    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag) => throw new NotImplementedException();
    public void Kutu(string baslik, Action<BelgeYazici> icerik) => throw new NotImplementedException();
    public void Kutu(string baslik, string metin) => throw new NotImplementedException();
    public void TanimTablosu(IEnumerable<(string, string)> satirlar) => throw new NotImplementedException();
    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IReadOnlyCollection<int> sagaYasli) => throw new NotImplementedException();
    public void Toplamlar(IEnumerable<(string, string)> satirlar) => throw new NotImplementedException();
    public void Paragraf(string metin, bool hanglamali = false, bool kucuk = false) => throw new NotImplementedException();
    public void Not(string metin) => throw new NotImplementedException();
    public void Imzalar(params Imza[] imzalar) => throw new NotImplementedException();
    public void Imzalar(params string[] basliklar) => throw new NotImplementedException();
    public void SayfaSonu() => throw new NotImplementedException();
    public void Bolum(string baslik) => throw new NotImplementedException();
    /// <summary>PDF baytları.</summary>
    public byte[] Pdf() => throw new NotImplementedException();
}

/// <summary>Belge başlatma ve kayıtlı belgeleri basma.</summary>
public static class BelgeServisi
{
    /// <summary>Kurum başlığı, başlık, alt başlık ve tarihle belge başlatır.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, string? belgeNo, DateTime tarih) => throw new NotImplementedException();
    /// <summary>Kayıtlı belgeyi kaydın için yazar, PDF'e aktarır; dosya yolu döner.</summary>
    public static string Yazdir(Uygulama app, string belge, Kayit kayit) => throw new NotImplementedException();
}
