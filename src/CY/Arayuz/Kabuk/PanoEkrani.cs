/*
 * Builds the dashboard by calling each pano part from the behaviour in its stored order. Each
 * result is wrapped in a card titled from the definition's Pano map, keyed by the part's order
 * number. A part that throws becomes an error warning card instead of breaking the dashboard, and
 * null results are skipped. The subtitle shows the organisation name, when set, before today's
 * long date.
 */
using System.Globalization;
using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Pano: sektörün pano parçaları sıralarına göre, başlıklı kartlarda.</summary>
internal static class PanoEkrani
{
    /// <summary>Pano ekranı; her değişiklikte yenilenir.</summary>
    public static Ekran Olustur(KabukAlani kabuk) => new("pano", "Pano", () => Ciz(kabuk), (_, _) => true);

    static Gorunum Ciz(KabukAlani kabuk)
    {
        var app = kabuk.App;
        var kartlar = new List<UIElement?>();
        foreach (var (sira, parca) in app.Davranis.Panolar)
        {
            object? sonuc;
            try
            {
                // Any exception from a part is turned into a warning element showing its message.
                sonuc = parca(app);
            }
            catch (Exception ex)
            {
                sonuc = UiFactory.Uyari(ex.Message, "hata");
            }
            // A UIElement is used as it is, SayfaIcerigi contributes only its content, null is
            // skipped, and any other value is shown as wrapped text.
            var oge = sonuc switch
            {
                null => null,
                UIElement e => e,
                SayfaIcerigi si => si.Icerik,
                _ => UiFactory.Yazi(sonuc.ToString() ?? "", false, 13, false, true),
            };
            if (oge is null) continue;
            // The title is looked up by the order number as invariant text, so 10 looks up "10". A
            // missing entry leaves the card title null.
            app.Tanim.Pano.TryGetValue(sira.ToString(CultureInfo.InvariantCulture), out var baslik);
            kartlar.Add(UiFactory.Kart(oge, baslik));
        }
        var firma = app.Ayar("firma_adi");
        return new Gorunum
        {
            Baslik = "Pano",
            AltBaslik = (string.IsNullOrWhiteSpace(firma) ? "" : firma + " · ") + ValueFormatter.TarihUzun(ValueFormatter.Bugun()),
            Icerik = kartlar.Count > 0 ? UiFactory.Dikey(16, kartlar.ToArray()) : UiFactory.Bos("Panoda gösterilecek bir şey yok.", "grafik"),
        };
    }
}
