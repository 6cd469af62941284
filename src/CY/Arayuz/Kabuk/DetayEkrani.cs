/*
 * Builds the read-only detail screen for one record. Ciz rebuilds everything from the database on
 * every call. That covers header actions limited by write permission and by per-document
 * conditions, a definition list of the visible fields, a table of child rows when the entity names
 * a Kalemler table, and whatever the sector's detail extension returns. The predicate in Olustur
 * tells the shell to redraw on changes to this record, on table-wide changes to its table, and on
 * any change to the child table. Deletion asks for confirmation, then returns to the previous
 * screen or opens the entity's list.
 */
using System.Windows;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kayıt ayrıntısı: alanlar, alt satırlar, sektörün ek paneli, düzenle/sil, belgeler ve bağlı sayfalar.</summary>
internal static class DetayEkrani
{
    /// <summary>Ayrıntı ekranı; kayıt ya da alt satırları değişince yenilenir.</summary>
    public static Ekran Olustur(KabukAlani kabuk, string varlik, long id)
    {
        var vt = kabuk.App.Varlik(varlik);
        // A change counts when it targets this table with id null or 0 (table-wide) or with this
        // record's id, or when it targets the child table with any id. For example, while record 5
        // is shown, a change to record 7 of the same table is ignored, but one with a null id
        // triggers a redraw.
        return new Ekran("v:" + varlik, vt.Tekil.Length > 0 ? vt.Tekil : varlik, () => Ciz(kabuk, varlik, id),
            (t, i) => (t == varlik && (i is null or 0 || i == id)) || (!string.IsNullOrEmpty(vt.Kalemler) && t == vt.Kalemler));
    }

    static Gorunum Ciz(KabukAlani kabuk, string varlik, long id)
    {
        var app = kabuk.App;
        var vt = app.Varlik(varlik);
        var tekil = vt.Tekil.Length > 0 ? vt.Tekil : varlik;
        var k = app.Bul(varlik, id);
        // A record that no longer exists, for example one deleted while its screen was open, shows
        // a warning instead of failing the draw.
        if (k is null)
            return new Gorunum { Baslik = tekil, Icerik = UiFactory.Bos("Kayıt bulunamadı; silinmiş olabilir.", "uyari") };

        var g = new Gorunum { Baslik = app.GorunumAdi(varlik, id), AltBaslik = tekil };

        if (app.Kimlik.Izin(varlik, "yaz"))
        {
            g.Aksiyonlar.Add(UiFactory.Buton("Düzenle", "ana", "belge", () => kabuk.Duzenle(varlik, id)));
            g.Aksiyonlar.Add(UiFactory.Buton("Sil", "hayalet", "uyari", () => Sil(kabuk, varlik, id, tekil)));
        }
        foreach (var (belge, bt) in app.Tanim.Belgeler)
        {
            // A document button appears only when the document's definition targets this entity, a
            // writer is registered for it, and its condition (if any) accepts this record.
            if (bt.Varlik != varlik || !app.Davranis.BelgeYazicilari.ContainsKey(belge) || !BelgeUygun(app, belge, k)) continue;
            g.Aksiyonlar.Add(UiFactory.Buton(bt.Baslik.Length > 0 ? bt.Baslik : belge, "ikincil", "yazdir", () => Yazdir(app, belge, varlik, id)));
        }
        // Sektörün kendi detay eki olan tabloda sayfa düğmelerini o ek, kendi rol denetimiyle koyar.
        foreach (var (sayfa, st) in app.Tanim.Sayfalar)
        {
            if (st.Varlik != varlik || !app.Davranis.Sayfalar.ContainsKey(sayfa) || !app.Kimlik.Izin(varlik, "yaz") || app.Davranis.DetayEkleri.ContainsKey(varlik)) continue;
            // The page receives this entity's name and the record id as the properties v and id of
            // an anonymous object.
            g.Aksiyonlar.Add(UiFactory.Buton(st.Baslik.Length > 0 ? st.Baslik : sayfa, "ikincil", st.Ikon ?? "ileri",
                () => kabuk.Sayfa(sayfa, new { v = varlik, id })));
        }

        var parcalar = new List<UIElement?>();
        var satirlar = new List<(string, object?)>();
        foreach (var (ad, at) in vt.Alanlar)
        {
            if (at.Gizli) continue;
            var metin = KabukAraclari.Goster(app, varlik, ad, k[ad]);
            // JSON fields are shortened to 80 characters for display; an empty display value is
            // shown as a dash.
            if (at.Tur == "json") metin = ValueFormatter.Kisalt(metin, 80);
            satirlar.Add((at.Etiket.Length > 0 ? at.Etiket : ad, metin.Length > 0 ? metin : "—"));
        }
        parcalar.Add(UiFactory.Kart(UiFactory.TanimListesi(satirlar), tekil));

        if (!string.IsNullOrEmpty(vt.Kalemler) && app.Tanim.Varliklar.TryGetValue(vt.Kalemler, out var kvt))
            parcalar.Add(UiFactory.Kart(KalemTablosu(app, varlik, id, kvt), kvt.Etiket.Length > 0 ? kvt.Etiket : kvt.Ad));

        if (app.Davranis.DetayEkleri.TryGetValue(varlik, out var ek))
        {
            object? sonuc;
            try
            {
                // An exception from the sector's extension becomes an inline error warning rather
                // than breaking the whole screen. A result that is neither a UIElement nor a
                // SayfaIcerigi is dropped.
                sonuc = ek(k, app);
            }
            catch (Exception ex)
            {
                sonuc = UiFactory.Uyari(ex.Message, "hata");
            }
            if (sonuc is UIElement e) parcalar.Add(e);
            else if (sonuc is SayfaIcerigi si) parcalar.Add(si.Icerik);
        }

        g.Icerik = UiFactory.Dikey(16, parcalar.ToArray());
        return g;
    }

    static UIElement KalemTablosu(Uygulama app, string varlik, long id, VarlikTanimi kvt)
    {
        // Columns are the child definition's Liste when it has one. Otherwise they are every
        // visible non-JSON field except the link back to the parent, meaning a field whose Bag is
        // the parent entity or whose name is the parent name plus "_id".
        var alanlar = kvt.Liste.Count > 0
            ? kvt.Liste
            : kvt.Alanlar.Values
                .Where(a => !a.Gizli && a.Tur != "json" && a.Bag != varlik && a.Ad != varlik + "_id")
                .Select(a => a.Ad).ToList();
        var sutunlar = alanlar.Select(a => kvt.Alanlar.TryGetValue(a, out var at)
            ? new TabloSutunu(at.Etiket.Length > 0 ? at.Etiket : a, KabukAraclari.SayisalTur(at.Tur))
            : new TabloSutunu(a)).ToList();
        var satirlar = app.Kalemler(varlik, id)
            .Select(r => alanlar.Select(a => (object?)KabukAraclari.Goster(app, kvt.Ad, a, r[a])).ToArray())
            .ToList();
        return UiFactory.Tablo(sutunlar, satirlar, bosMetin: "Satır yok.");
    }

    static bool BelgeUygun(Uygulama app, string belge, Kayit k)
    {
        if (!app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul)) return true;
        try
        {
            return kosul(k, app);
        }
        catch (Hata)
        {
            // Only a Hata from the condition hides the button; any other exception propagates to
            // the screen's draw.
            return false;
        }
    }

    static void Yazdir(Uygulama app, string belge, string varlik, long id)
    {
        KayitIslemleri.Dene(app, () =>
        {
            // The record is read again at print time, since it may have changed or been deleted
            // after the screen was drawn.
            var kayit = app.Bul(varlik, id) ?? throw new Hata("Kayıt bulunamadı.");
            BelgeServisi.Yazdir(app, belge, kayit);
        });
    }

    static void Sil(KabukAlani kabuk, string varlik, long id, string tekil)
    {
        var app = kabuk.App;
        var soru = tekil + " \"" + app.GorunumAdi(varlik, id) + "\" silinsin mi? Bu işlem geri alınamaz.";
        if (!KabukAraclari.Onayla(kabuk.Pencere, soru, "Sil")) return;
        // Stops here when Dene reports that the deletion did not succeed, leaving the detail
        // screen in place.
        if (!KayitIslemleri.Dene(app, () => app.Sil(varlik, id))) return;
        // The deleted record's screen is no longer usable, so the shell goes back if it has
        // history or else opens the entity's unfiltered list.
        if (kabuk.GeriVar) kabuk.Geri();
        else kabuk.Git(ListeEkrani.Olustur(kabuk, varlik, null));
    }
}
