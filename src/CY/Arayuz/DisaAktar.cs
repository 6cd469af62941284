using CY.Veri;

namespace CY.Arayuz;

/// <summary>Tablo ve PDF dışa aktarımı.</summary>
public static class DisaAktar
{
    /// <summary>;-ayrılmış UTF-8 CSV yazar.</summary>
    public static string Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar) => throw new NotImplementedException();
    /// <summary>Belgeyi PDF yazar.</summary>
    public static string Pdf(Uygulama app, CY.Belge.BelgeYazici belge, string dosyaAdi) => throw new NotImplementedException();
}
