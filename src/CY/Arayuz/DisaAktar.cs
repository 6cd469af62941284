using System.IO;
using System.Text;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Tablo ve PDF dışa aktarımı (WPF'siz): dışa aktarma klasörüne yazar, bildirir, yolu döner.</summary>
public static class DisaAktar
{
    static readonly char[] Yasak = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>;-ayrılmış, BOM'lu UTF-8 CSV yazar (ilk satır başlıklar); dosya yolu döner.</summary>
    public static string Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var sb = new StringBuilder();
        foreach (var satir in satirlar.Prepend(basliklar))
            sb.Append(string.Join(";", satir.Select(h => Hucre(Cevir.Metin(h))))).Append("\r\n");
        return Yaz(app, dosyaAdi, ".csv", yol => File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true)));
    }

    /// <summary>Belgeyi PDF yazar; dosya yolu döner.</summary>
    public static string Pdf(Uygulama app, CY.Belge.BelgeYazici belge, string dosyaAdi)
    {
        byte[] pdf = belge.Pdf();
        return Yaz(app, dosyaAdi, ".pdf", yol => File.WriteAllBytes(yol, pdf));
    }

    static string Hucre(string s) =>
        s.IndexOfAny([';', '"', '\r', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    /// <summary>Güvenli adla, var olanın üzerine yazmadan klasöre yazar ve bildirir.</summary>
    static string Yaz(Uygulama app, string dosyaAdi, string uzanti, Action<string> yaz)
    {
        string klasor = app.DisaAktarmaKlasoru;
        Directory.CreateDirectory(klasor);
        string ad = new string(dosyaAdi.Where(c => c >= ' ' && Array.IndexOf(Yasak, c) < 0).ToArray()).Trim().TrimEnd('.');
        if (ad.Length == 0) ad = "disa-aktarim";
        string yol = Path.Combine(klasor, ad + uzanti);
        for (int i = 2; File.Exists(yol); i++) yol = Path.Combine(klasor, ad + " (" + i + ")" + uzanti);
        yaz(yol);
        app.DosyaBildir(yol);
        return yol;
    }
}
