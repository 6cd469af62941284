/*
 * Builds the administrator settings screen from the company-name setting plus every setting in the
 * definition's Ayarlar. Each field registers an AyarAlani holding its storage key, the value shown
 * when the screen was drawn, and a closure that reads the editor. The Kaydet action compares each
 * reader's result with that shown value and writes only the ones that changed. Every editor
 * returns text or null, because settings are stored as text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ayarlar (yönetici): kurum adı ve tanımdaki sektör ayarları ("sektor_" + anahtar olarak saklanır).</summary>
internal static class AyarlarEkrani
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Eski is the value displayed at draw time. Oku's result is compared against it with string
    /// equality, and a null result counts as a value like any other.
    /// </summary>
    sealed record AyarAlani(string Anahtar, string? Eski, Func<string?> Oku);

    /// <summary>Ayarlar ekranı.</summary>
    public static Ekran Olustur(KabukAlani kabuk) => new("ayarlar", "Ayarlar", () => Ciz(kabuk), (_, _) => false);

    static Gorunum Ciz(KabukAlani kabuk)
    {
        var app = kabuk.App;
        var okuyucular = new List<AyarAlani>();

        var eskiFirma = app.Ayar("firma_adi");
        var firma = UiFactory.Metin(kabuk.Sektor.FirmaEtiketi, eskiFirma ?? "", kabuk.Sektor.FirmaOrnegi);
        okuyucular.Add(new AyarAlani("firma_adi", eskiFirma, () => KabukAraclari.Bosa(firma.Deger)?.Trim()));

        var alanlar = new List<(UIElement, AlanGenisligi)>();
        foreach (var (anahtar, at) in app.Tanim.Ayarlar)
        {
            // A stored value wins. Otherwise the definition's default is used, converted to text,
            // and it becomes null if Cevir.Bos treats it as empty. Because the default counts as
            // the old value, a default the user leaves unchanged is never written.
            var deger = app.Ayar("sektor_" + anahtar) ?? (Cevir.Bos(at.Varsayilan) ? null : Cevir.Metin(at.Varsayilan));
            var (gorsel, oku) = Duzenleyici(at.Etiket.Length > 0 ? at.Etiket : anahtar, at.Tur, deger);
            alanlar.Add((gorsel, AlanGenisligi.Yari));
            okuyucular.Add(new AyarAlani("sektor_" + anahtar, deger, oku));
        }

        var g = new Gorunum { Baslik = "Ayarlar", AltBaslik = "Kurum bilgisi ve sektör ayarları" };
        g.Aksiyonlar.Add(UiFactory.Buton("Kaydet", "ana", "kaydet", () =>
        {
            var sayi = 0;
            foreach (var a in okuyucular)
            {
                var yeni = a.Oku();
                // Unchanged fields are skipped; if every field matches, nothing is written and the
                // message reports that there was no change.
                if (yeni == a.Eski) continue;
                app.AyarYaz(a.Anahtar, yeni);
                sayi++;
            }
            app.Bildir("basari", sayi > 0 ? "Ayarlar kaydedildi." : "Değişiklik yok.");
        }));
        g.Icerik = UiFactory.Dikey(16,
            UiFactory.Kart(UiFactory.Form((firma, AlanGenisligi.Tam)), "Kurum"),
            alanlar.Count > 0 ? UiFactory.Kart(UiFactory.Form(alanlar.ToArray()), "Sektör ayarları") : null);
        return g;
    }

    /// <summary>
    /// Chooses the editor by the setting's type. Any type not listed below falls to a plain text
    /// editor.
    /// </summary>
    static (UIElement Gorsel, Func<string?> Oku) Duzenleyici(string etiket, string tur, string? deger)
    {
        switch (tur)
        {
            case "bayrak":
            {
                var c = new CheckBox { Content = etiket, IsChecked = KabukAraclari.Dogru(deger), Margin = new Thickness(0, 22, 0, 0) };
                // Flags are stored as "1" or "0", never as null.
                return (c, () => c.IsChecked == true ? "1" : "0");
            }
            case "tam":
            {
                var s = UiFactory.Sayi(etiket, KabukAraclari.SayiCoz(deger), 0);
                // Whole numbers are rounded half away from zero and formatted invariantly, so 2.5
                // becomes "3" and -2.5 becomes "-3". An empty editor gives null.
                return (s, () => s.Deger is decimal d ? ((long)Math.Round(d, MidpointRounding.AwayFromZero)).ToString(Inv) : null);
            }
            case "ondalik":
            case "para":
            case "oran":
            {
                var s = UiFactory.Sayi(etiket, KabukAraclari.SayiCoz(deger), 2);
                // Decimal, money and rate settings share a 2-digit editor and are stored through
                // Cevir.OndalikMetin.
                return (s, () => s.Deger is decimal d ? Cevir.OndalikMetin(d) : null);
            }
            case "tarih":
            {
                var t = UiFactory.Tarih(etiket, ValueFormatter.TarihCoz(deger ?? ""));
                // Dates are stored as yyyy-MM-dd in invariant culture; an empty date picker gives
                // null.
                return (t, () => t.Deger?.ToString("yyyy-MM-dd", Inv));
            }
            default:
            {
                var m = UiFactory.Metin(etiket, deger ?? "");
                return (m, () => KabukAraclari.Bosa(m.Deger));
            }
        }
    }
}
