/*
 * Builds the list screen for one entity. It chooses the columns, merges the behaviour's base
 * condition with any caller filter, loads the records, formats every cell into ListeSatiri rows
 * with an optional tone, and shows them in a read-only DataGrid with a search box. Records are
 * loaded once per draw; typing in the search box only refilters the rows already prepared.
 * Clicking a row or pressing Enter opens the record through kabuk.Ac. The search text is kept in a
 * one-element array created in Olustur, so it survives redraws of the screen.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Liste ekranının bir satırı: kimlik, gösterilen hücreler ve satır tonu.</summary>
internal sealed class ListeSatiri
{
    /// <summary>Satır.</summary>
    public ListeSatiri(long id, List<string> hucreler, Brush arka)
    {
        Id = id;
        Hucreler = hucreler;
        Arka = arka;
    }

    /// <summary>Kaydın kimliği.</summary>
    public long Id { get; }
    /// <summary>Sütun sırasıyla gösterilen metinler.</summary>
    public List<string> Hucreler { get; }
    /// <summary>Satırın arka planı (SatirRengi tonu).</summary>
    public Brush Arka { get; }
}

/// <summary>Tablo listesi: tanımdaki sütunlar, liste koşulu ve süzgeç, arama, satır tonları, yeni kayıt.</summary>
internal static class ListeEkrani
{
    /// <summary>
    /// The Turkish culture makes case-insensitive search follow Turkish casing rules for dotted and
    /// dotless i.
    /// </summary>
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Liste ekranı; tablo değişince yenilenir.</summary>
    public static Ekran Olustur(KabukAlani kabuk, string varlik, Kosul? filtre)
    {
        var vt = kabuk.App.Varlik(varlik);
        // A one-element array acts as a shared mutable box read and written by the draw callback
        // and the search handler. It is created here rather than in Ciz, so the last search text
        // is restored when the table changes and the screen redraws.
        var arama = new[] { "" };
        // The predicate redraws the screen when the changed table name equals this entity.
        return new Ekran("v:" + varlik, Etiket(vt), () => Ciz(kabuk, varlik, filtre, arama), (t, _) => t == varlik);
    }

    static string Etiket(VarlikTanimi vt) => vt.Etiket.Length > 0 ? vt.Etiket : vt.Ad;

    static Gorunum Ciz(KabukAlani kabuk, string varlik, Kosul? filtre, string[] arama)
    {
        var app = kabuk.App;
        var vt = app.Varlik(varlik);
        // Uses the definition's Liste when it has entries. Otherwise it takes the first six
        // non-hidden fields whose type is neither json nor uzun_metin, in the order of Alanlar.
        var sutunlar = vt.Liste.Count > 0
            ? vt.Liste
            : vt.Alanlar.Values.Where(a => !a.Gizli && a.Tur is not ("json" or "uzun_metin")).Take(6).Select(a => a.Ad).ToList();

        // The base condition goes in first, then filter entries overwrite the same keys. For
        // example, base {durum: aktif} with filter {durum: pasif} queries pasif.
        var kosul = new Kosul();
        if (app.Davranis.ListeKosullari.TryGetValue(varlik, out var lk) && lk(app) is { } temel)
            foreach (var (a, d) in temel) kosul[a] = d;
        if (filtre is not null)
            foreach (var (a, d) in filtre) kosul[a] = d;
        // An empty condition is passed as null rather than as an empty Kosul.
        var kayitlar = app.Listele(varlik, kosul.Count > 0 ? kosul : null, vt.Sira);

        app.Davranis.SatirRenkleri.TryGetValue(varlik, out var renk);
        // The cache lives for one draw and is used only for bag, secim and coklu fields. For
        // example, 500 rows pointing at the same linked record call Goster once for that value.
        // Other types go straight to Goster.
        var onbellek = new Dictionary<(string, string), string>();
        string Hucre(string alan, object? deger)
        {
            var tur = vt.Alanlar.TryGetValue(alan, out var at) ? at.Tur : "";
            if (tur is not ("bag" or "secim" or "coklu")) return KabukAraclari.Goster(app, varlik, alan, deger);
            // The key uses the value's text form from Cevir.Metin, so values with the same text
            // share one cached label.
            var anahtar = (alan, Cevir.Metin(deger));
            if (!onbellek.TryGetValue(anahtar, out var metin))
                onbellek[anahtar] = metin = KabukAraclari.Goster(app, varlik, alan, deger);
            return metin;
        }
        // Cells are formatted here, once per draw. Search later matches these displayed strings,
        // not the raw record values.
        var tum = kayitlar.Select(k => new ListeSatiri(
            k.Id,
            sutunlar.Select(s => Hucre(s, k[s])).ToList(),
            KabukAraclari.TonFircasi(Ton(renk, k, app)))).ToList();

        var g = new Gorunum { Baslik = Etiket(vt), Kaydir = false };
        // The create button appears only with "yaz" permission. The record opens only when
        // YeniKayit returns an id; a null result opens nothing.
        if (app.Kimlik.Izin(varlik, "yaz"))
        {
            g.Aksiyonlar.Add(UiFactory.Buton("Yeni " + (vt.Tekil.Length > 0 ? vt.Tekil : "kayıt"), "ana", "ekle", () =>
            {
                if (kabuk.YeniKayit(varlik, null) is long id) kabuk.Ac(varlik, id);
            }));
        }
        // A filter key may carry extra text after a space. AlanEtiketi builds the label from the
        // field's label plus that text, and the value is formatted as the field named before the
        // first space. For example, a key "tutar >" is formatted as field "tutar".
        var filtreMetni = filtre is { Count: > 0 }
            ? " · Süzgeç: " + string.Join(", ", filtre.Select(f => AlanEtiketi(vt, f.Key) + " = " + KabukAraclari.Goster(app, varlik, f.Key.Split(' ')[0], f.Value)))
            : "";
        g.AltBaslik = tum.Count + " kayıt" + filtreMetni;

        // With no rows, no grid or search box is built and the page itself scrolls. Otherwise
        // Kaydir stays false and the grid scrolls inside its own row.
        if (tum.Count == 0)
        {
            g.Kaydir = true;
            g.Icerik = UiFactory.Bos("Kayıt bulunamadı.", vt.Ikon ?? "liste");
            return g;
        }

        var izgara = Izgara(kabuk, varlik, vt, sutunlar);
        var sayac = UiFactory.Yazi("", true, 12);
        // Keeps rows where any cell contains the search text. It sets them as the grid source and
        // updates the counter, which is empty when all rows show and reads, for example, "12 / 340
        // satır" when filtered.
        void Suz()
        {
            var aranan = arama[0].Trim();
            var gosterilen = aranan.Length == 0
                ? tum
                : tum.Where(s => s.Hucreler.Any(h => Tr.CompareInfo.IndexOf(h, aranan, CompareOptions.IgnoreCase) >= 0)).ToList();
            izgara.ItemsSource = gosterilen;
            sayac.Text = gosterilen.Count == tum.Count ? "" : gosterilen.Count + " / " + tum.Count + " satır";
        }
        var aramaKutusu = UiFactory.Metin("Ara", arama[0], "Listede ara…");
        aramaKutusu.Width = 320;
        aramaKutusu.HorizontalAlignment = HorizontalAlignment.Left;
        // TextChanged bubbles up from the inner TextBox, so the handler is attached to the
        // MetinAlani panel. Each keystroke stores the text and refilters.
        aramaKutusu.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) =>
        {
            arama[0] = aramaKutusu.Deger ?? "";
            Suz();
        }));
        // The first call applies any search text remembered from before the redraw.
        Suz();

        var ust = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        ust.Children.Add(aramaKutusu);
        sayac.VerticalAlignment = VerticalAlignment.Bottom;
        sayac.Margin = new Thickness(12, 0, 0, 6);
        ust.Children.Add(sayac);

        var kok = new Grid();
        kok.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star-sized second row gives the grid the remaining height, which it scrolls itself.
        kok.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(ust, 0);
        Grid.SetRow(izgara, 1);
        kok.Children.Add(ust);
        kok.Children.Add(izgara);
        g.Icerik = kok;
        return g;
    }

    static string? Ton(Func<Kayit, Uygulama, string?>? renk, Kayit k, Uygulama app)
    {
        // The tone function is optional. A Hata thrown by it leaves that row untoned instead of
        // failing the whole list; other exceptions are not caught.
        if (renk is null) return null;
        try
        {
            return renk(k, app);
        }
        catch (Hata)
        {
            return null;
        }
    }

    static string AlanEtiketi(VarlikTanimi vt, string anahtar)
    {
        // Splits only at the first space, so "tarih >=" becomes the label of "tarih" followed by "
        // >=". A key without a space returns just the label.
        var parca = anahtar.Split(' ', 2);
        var ad = vt.Alanlar.TryGetValue(parca[0], out var at) && at.Etiket.Length > 0 ? at.Etiket : parca[0];
        return parca.Length > 1 ? ad + " " + parca[1] : ad;
    }

    static DataGrid Izgara(KabukAlani kabuk, string varlik, VarlikTanimi vt, List<string> sutunlar)
    {
        var izgara = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserSortColumns = false,
            CanUserReorderColumns = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Background = Brushes.White,
            BorderThickness = new Thickness(1),
        };
        izgara.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
        izgara.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "LineBrush");

        // Right alignment is based on the default text column style and is used for columns whose
        // field type SayisalTur reports as numeric.
        var sagaYasli = new Style(typeof(TextBlock), DataGridTextColumn.DefaultElementStyle);
        sagaYasli.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        for (var i = 0; i < sutunlar.Count; i++)
        {
            vt.Alanlar.TryGetValue(sutunlar[i], out var at);
            var kolon = new DataGridTextColumn
            {
                Header = at is { Etiket.Length: > 0 } ? at.Etiket : sutunlar[i],
                Binding = new Binding("Hucreler[" + i.ToString(CultureInfo.InvariantCulture) + "]"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 70,
            };
            if (at is not null && KabukAraclari.SayisalTur(at.Tur)) kolon.ElementStyle = sagaYasli;
            izgara.Columns.Add(kolon);
        }

        // Extends the theme's DataGridRow style when one is found, binds the row background to
        // Arka, and shows a hand cursor.
        var satirStili = new Style(typeof(DataGridRow), kabuk.TryFindResource(typeof(DataGridRow)) as Style);
        satirStili.Setters.Add(new Setter(Control.BackgroundProperty, new Binding(nameof(ListeSatiri.Arka))));
        satirStili.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        // Releasing the left button on any row opens that row's record.
        satirStili.Setters.Add(new EventSetter(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((s, _) =>
        {
            if (s is DataGridRow { Item: ListeSatiri satir }) kabuk.Ac(varlik, satir.Id);
        })));
        izgara.RowStyle = satirStili;
        // Enter opens the selected row. Marking it handled stops the grid's own Enter handling.
        izgara.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && izgara.SelectedItem is ListeSatiri satir)
            {
                e.Handled = true;
                kabuk.Ac(varlik, satir.Id);
            }
        };
        return izgara;
    }
}
