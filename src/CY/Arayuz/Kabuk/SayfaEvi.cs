/*
 * Turns a registered draw function for a page or report into a shell screen. Olustur gives the
 * SayfaBaglami a refresh callback that redraws this same screen, so the page can ask for a redraw,
 * and its draw function then runs again with the same context object.
 */
using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Rapor ve sayfa evi: kayıtlı çizim işlevini bir SayfaBaglami ile çağırır; Yenile aynı bağlamla yeniden çizer.</summary>
internal static class SayfaEvi
{
    /// <summary>Sayfa ya da rapor ekranı.</summary>
    public static Ekran Olustur(KabukAlani kabuk, string navAnahtari, string baslik, Func<Uygulama, SayfaBaglami, object?> ciz, SayfaBaglami b)
    {
        var ekran = new Ekran(navAnahtari, baslik, () => Ciz(kabuk, baslik, ciz, b), (_, _) => false);
        // The refresh callback needs the screen instance, so it is set only after the screen
        // exists.
        b.YenileIslevi = () => kabuk.Yenile(ekran);
        return ekran;
    }

    static Gorunum Ciz(KabukAlani kabuk, string baslik, Func<Uygulama, SayfaBaglami, object?> ciz, SayfaBaglami b)
    {
        var sonuc = ciz(kabuk.App, b);
        // SayfaIcerigi keeps its own title when non-empty and copies its subtitle and actions. A
        // UIElement becomes the content, null shows an empty-state message, and any other value is
        // shown as text.
        return sonuc switch
        {
            SayfaIcerigi si => new Gorunum
            {
                Baslik = string.IsNullOrEmpty(si.Baslik) ? baslik : si.Baslik,
                AltBaslik = si.AltBaslik,
                Aksiyonlar = si.Aksiyonlar.ToList(),
                Icerik = si.Icerik,
            },
            UIElement e => new Gorunum { Baslik = baslik, Icerik = e },
            null => new Gorunum { Baslik = baslik, Icerik = UiFactory.Bos("Gösterilecek içerik yok.", "liste") },
            _ => new Gorunum { Baslik = baslik, Icerik = UiFactory.Yazi(sonuc.ToString() ?? "", false, 13, false, true) },
        };
    }
}
