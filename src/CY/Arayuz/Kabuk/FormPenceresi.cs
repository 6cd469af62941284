/*
 * Modal form for creating or editing one record. Ac first builds the starting record with Hazirla:
 * for an edit, a copy of the stored record; for a new record, the prefill values plus defaults.
 * Either way the record then passes through the sector's FormOnce hook. The constructor creates
 * one editor per editable field, each paired with an error line and a reader closure, plus a
 * KalemIzgarasi when the entity has child rows. Kaydet runs every reader, shows per-field errors,
 * and calls app.Kaydet only when nothing failed; validation errors from the save are mapped back
 * onto the fields or shown at the top. The dialog yields the saved id, or null when it was
 * cancelled or could not be prepared.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kayıt formu (diyalog): tanımdan alanlar, varsayılanlar ve ön değerler, alt satır ızgarası, alan hataları.</summary>
internal sealed class FormPenceresi : Window
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Oku returns either a value ready to store or an error message; when the message is non-null
    /// the value is ignored.
    /// </summary>
    sealed record FormAlani(AlanTanimi Tanim, TextBlock HataYazisi, Func<(object? Deger, string? Hata)> Oku);

    readonly Uygulama app;
    readonly string varlik;
    readonly long? id;
    readonly VarlikTanimi vt;
    /// <summary>
    /// The starting record. Kaydet never writes to it; it works on a Kopya of it.
    /// </summary>
    readonly Kayit kayit;
    readonly List<FormAlani> alanlar = new();
    readonly ContentControl ustHata = new() { Margin = new Thickness(20, 12, 20, 0) };
    /// <summary>
    /// Null when the entity has no child table in the definition.
    /// </summary>
    readonly KalemIzgarasi? kalemIzgarasi;

    /// <summary>Kaydedilen kaydın kimliği.</summary>
    public long? KaydedilenId { get; private set; }

    /// <summary>Formu hazırlar, diyalog olarak açar; kaydedilen kimlik ya da (vazgeçilince) null.</summary>
    public static long? Ac(Uygulama app, Window? sahip, string varlik, long? id, Kayit? onDegerler)
    {
        Kayit k;
        try
        {
            // Preparation failures, such as a missing record, are shown as a notification and no
            // window is opened.
            k = Hazirla(app, varlik, id, onDegerler);
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message);
            return null;
        }
        var pencere = new FormPenceresi(app, varlik, id, k);
        if (sahip is not null)
        {
            pencere.Owner = sahip;
            pencere.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // Returns null both when the dialog is cancelled and when it closes without KaydedilenId
        // having been set.
        if (pencere.ShowDialog() != true || pencere.KaydedilenId is not long kaydedilen) return null;
        return kaydedilen;
    }

    /// <summary>Formun başlangıç kaydı: düzenlemede saklı kayıt; yenide tanım ve sektör varsayılanları, ön değerler; sonra FormOnce.</summary>
    static Kayit Hazirla(Uygulama app, string varlik, long? id, Kayit? onDegerler)
    {
        Kayit k;
        if (id is long mevcut)
        {
            // The form works on the result of Kopya rather than on the record Bul returned.
            k = app.Bul(varlik, mevcut)?.Kopya() ?? throw new Hata("Kayıt bulunamadı.");
        }
        else
        {
            k = onDegerler?.Kopya() ?? new Kayit();
            // For a new record, the prefill values are placed first and VarsayilanlariDoldur runs
            // on the result.
            app.VarsayilanlariDoldur(varlik, k);
        }
        // FormOnce may return a different record. It receives the id, which is null for a new
        // record.
        if (app.Davranis.FormOnceler.TryGetValue(varlik, out var formOnce)) k = formOnce(k, app, id);
        return k;
    }

    FormPenceresi(Uygulama app, string varlik, long? id, Kayit kayit)
    {
        this.app = app;
        this.varlik = varlik;
        this.id = id;
        this.kayit = kayit;
        vt = app.Varlik(varlik);
        var tekil = vt.Tekil.Length > 0 ? vt.Tekil : varlik;
        var baslik = id is long mevcut ? tekil + " — " + app.GorunumAdi(varlik, mevcut) : "Yeni " + tekil;
        Title = baslik;
        Width = 860;
        Height = 720;
        MinWidth = 560;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;

        var parcalar = new List<(UIElement, AlanGenisligi)>();
        foreach (var (ad, at) in vt.Alanlar)
        {
            // Virtual, hidden and id fields never get an editor.
            if (at.Sanal || at.Gizli || ad == "id") continue;
            if (at.Sistem)
            {
                // System fields appear, disabled, only when editing and only when they have a
                // value. They are not added to alanlar, so Kaydet never reads them, but they stay
                // in the copied record that Kaydet sends.
                if (id is null || Cevir.Bos(kayit[ad])) continue;
                var salt = UiFactory.Metin(AlanEtiketi(at), KabukAraclari.Goster(app, varlik, ad, kayit[ad]));
                salt.IsEnabled = false;
                parcalar.Add((salt, Genislik(at)));
                continue;
            }
            // The editor and its error line are stacked together so that an error appears directly
            // under its field.
            var (gorsel, oku) = Duzenleyici(at, kayit[ad]);
            var hata = KabukAraclari.HataYazisi();
            var kutu = new StackPanel();
            kutu.Children.Add(gorsel);
            kutu.Children.Add(hata);
            parcalar.Add((kutu, Genislik(at)));
            alanlar.Add(new FormAlani(at, hata, oku));
        }

        var govde = new StackPanel { Margin = new Thickness(20, 12, 20, 20) };
        govde.Children.Add(UiFactory.Form(parcalar.ToArray()));
        if (!string.IsNullOrEmpty(vt.Kalemler) && app.Tanim.Varliklar.ContainsKey(vt.Kalemler))
        {
            // A new record starts with an empty child grid; an edit loads the stored child rows.
            var satirlar = id is long k ? app.Kalemler(varlik, k) : new List<Kayit>();
            kalemIzgarasi = new KalemIzgarasi(app, varlik, vt.Kalemler, satirlar);
            var kvt = app.Varlik(vt.Kalemler);
            var bolum = UiFactory.Dikey(6,
                UiFactory.Yazi(kvt.Etiket.Length > 0 ? kvt.Etiket : kvt.Ad, false, 14, true),
                kalemIzgarasi.Izgara,
                UiFactory.Yazi("Yeni satır için en alttaki boş satıra yazın; silmek için satır başını seçip Delete tuşuna basın.", true, 11.5, false, true));
            bolum.Margin = new Thickness(0, 16, 0, 0);
            govde.Children.Add(bolum);
        }

        var vazgec = UiFactory.Buton("Vazgeç", "hayalet", "geri", () => DialogResult = false);
        // IsCancel lets Esc trigger Vazgeç, but only when the factory returned an actual Button.
        if (vazgec is Button vb) vb.IsCancel = true;
        var kaydet = UiFactory.Buton("Kaydet", "ana", "kaydet", Kaydet);
        var dugmeler = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        vazgec.Margin = new Thickness(0, 0, 8, 0);
        dugmeler.Children.Add(vazgec);
        dugmeler.Children.Add(kaydet);
        var alt = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(20, 12, 20, 12), Child = dugmeler };
        alt.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        var ust = new StackPanel();
        var baslikYazi = UiFactory.Yazi(baslik, false, 18, true);
        baslikYazi.Margin = new Thickness(20, 16, 20, 0);
        ust.Children.Add(baslikYazi);
        ust.Children.Add(ustHata);

        var dock = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        DockPanel.SetDock(alt, Dock.Bottom);
        dock.Children.Add(ust);
        dock.Children.Add(alt);
        dock.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = govde,
        });
        Content = dock;
    }

    /// <summary>
    /// Required fields get " *" appended to their label.
    /// </summary>
    static string AlanEtiketi(AlanTanimi at) => (at.Etiket.Length > 0 ? at.Etiket : at.Ad) + (at.Zorunlu ? " *" : "");

    /// <summary>
    /// Long text, JSON and multi-select fields take the full width; all other fields take half.
    /// </summary>
    static AlanGenisligi Genislik(AlanTanimi at) =>
        at.Tur is "uzun_metin" or "json" or "coklu" ? AlanGenisligi.Tam : AlanGenisligi.Yari;

    /// <summary>Alan türüne göre düzenleyici ve okuyucusu.</summary>
    (UIElement Gorsel, Func<(object? Deger, string? Hata)> Oku) Duzenleyici(AlanTanimi at, object? deger)
    {
        var etiket = AlanEtiketi(at);
        switch (at.Tur)
        {
            case "uzun_metin":
            case "json":
            {
                var m = UiFactory.UzunMetin(etiket, Cevir.Metin(deger));
                // Empty text becomes null through Bosa; this editor never reports an error.
                return (m, () => (KabukAraclari.Bosa(m.Deger), null));
            }
            case "tam":
            case "ondalik":
            case "para":
            case "oran":
            {
                // Whole numbers use 0 digits; the other numeric types use the field's Basamak, or
                // 2 when it is unset.
                var basamak = at.Tur == "tam" ? 0 : at.Basamak ?? 2;
                var s = UiFactory.Sayi(etiket, Cevir.Bos(deger) ? null : Cevir.Ondalik(deger), basamak);
                // A parsed value is rounded half away from zero to long for "tam" (2.5 becomes 3)
                // and kept as a decimal otherwise. An empty editor yields null with no error;
                // "Sayı girin." appears only when Okunamaz is true.
                return (s, () => s.Deger is decimal d
                    ? (at.Tur == "tam" ? (object)(long)Math.Round(d, MidpointRounding.AwayFromZero) : d, null)
                    : (null, s.Okunamaz ? "Sayı girin." : null));
            }
            case "tarih":
            {
                // Tries Cevir.Tarih first and falls back to ValueFormatter.TarihCoz on the same
                // text.
                var t = UiFactory.Tarih(etiket, Cevir.Tarih(Cevir.Metin(deger)) ?? ValueFormatter.TarihCoz(Cevir.Metin(deger)));
                return (t, () => (t.Deger?.ToString("yyyy-MM-dd", Inv), null));
            }
            case "tarih_saat":
            case "saat":
            {
                // The placeholder shows the expected input shape; the entered text is parsed by
                // AlanCoz, which returns the value or an error.
                var m = UiFactory.Metin(etiket, KabukAraclari.DuzenMetni(at, deger), at.Tur == "saat" ? "ss:dd" : "gg.aa.yyyy ss:dd");
                return (m, () => KabukAraclari.AlanCoz(at, m.Deger));
            }
            case "bayrak":
            {
                var c = new CheckBox { Content = etiket, IsChecked = KabukAraclari.Dogru(deger), Margin = new Thickness(0, 22, 0, 0) };
                // Flags are stored as 1L or 0L.
                return (c, () => (c.IsChecked == true ? 1L : 0L, null));
            }
            case "secim":
            {
                var ogeler = KabukAraclari.SecimOgeleri(app, at);
                var secili = Cevir.Bos(deger) ? null : Cevir.Metin(deger);
                // A stored value missing from the options is added as an option showing itself, so
                // that opening and saving the form does not drop it.
                if (secili is not null && ogeler.All(o => o.Deger != secili)) ogeler.Add(new SecimOgesi(secili, secili));
                var s = UiFactory.Secim(etiket, ogeler, secili, "—");
                return (s, () => (KabukAraclari.Bosa(s.SeciliDeger), null));
            }
            case "coklu":
            {
                // The stored value is a comma-separated list of keys; entries are trimmed and
                // empty ones dropped, so "a, b,,c" gives {a, b, c}.
                var secililer = Cevir.Metin(deger).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
                var panel = new WrapPanel();
                var kutular = new List<(string Anahtar, CheckBox Kutu)>();
                foreach (var o in KabukAraclari.SecimOgeleri(app, at))
                {
                    var c = new CheckBox { Content = o.Etiket, IsChecked = secililer.Contains(o.Deger), Margin = new Thickness(0, 4, 16, 4) };
                    panel.Children.Add(c);
                    kutular.Add((o.Deger, c));
                }
                return (UiFactory.Dikey(4, KabukAraclari.Etiket(etiket), panel), () =>
                {
                    // On save, keys follow the order of the options, not the order they had
                    // before; when nothing is ticked the value is null.
                    var secilen = kutular.Where(x => x.Kutu.IsChecked == true).Select(x => x.Anahtar).ToList();
                    return (secilen.Count > 0 ? string.Join(",", secilen) : null, null);
                });
            }
            // Only when BagSecilir allows a dropdown; otherwise the link falls through to the
            // default text editor.
            case "bag" when KabukAraclari.BagSecilir(app, at):
            {
                var ogeler = KabukAraclari.SecimOgeleri(app, at);
                // An id of 0 counts as no selection.
                var secili = Cevir.Tam(deger) is var bid && bid != 0 ? bid.ToString(Inv) : null;
                if (secili is not null && ogeler.All(o => o.Deger != secili))
                    ogeler.Add(new SecimOgesi(secili, KabukAraclari.Goster(app, varlik, at.Ad, bid)));
                var s = UiFactory.Secim(etiket, ogeler, secili, "—");
                return (s, () => KabukAraclari.AlanCoz(at, s.SeciliDeger));
            }
            default:
            {
                var m = UiFactory.Metin(etiket, KabukAraclari.DuzenMetni(at, deger));
                return (m, () => KabukAraclari.AlanCoz(at, m.Deger));
            }
        }
    }

    /// <summary>
    /// A null message clears the top error area.
    /// </summary>
    void UstHata(string? mesaj) => ustHata.Content = mesaj is null ? null : UiFactory.Uyari(mesaj, "hata");

    void Kaydet()
    {
        UstHata(null);
        // The id is removed because it is passed to app.Kaydet separately, and virtual fields are
        // removed so they are not sent for storage.
        var yeni = kayit.Kopya();
        yeni.Remove("id");
        foreach (var at in vt.Alanlar.Values)
            if (at.Sanal) yeni.Remove(at.Ad);

        var hataVar = false;
        foreach (var f in alanlar)
        {
            // Every reader runs even after an earlier error, so every field's error line is
            // refreshed on each attempt.
            var (deger, hata) = f.Oku();
            KabukAraclari.HataYaz(f.HataYazisi, hata);
            if (hata is null) yeni[f.Tanim.Ad] = deger;
            else hataVar = true;
        }
        List<Kayit>? kalemler = null;
        if (kalemIzgarasi is not null)
        {
            // Errors from the child grid go to the top message, since the grid has no per-field
            // error lines.
            kalemler = kalemIzgarasi.Oku(out var kalemHatasi);
            if (kalemHatasi is not null)
            {
                UstHata(kalemHatasi);
                hataVar = true;
            }
        }
        if (hataVar)
        {
            // The generic message is used only when no more specific one, such as a grid error, is
            // already shown.
            if (ustHata.Content is null) UstHata("Lütfen işaretli alanları düzeltin.");
            return;
        }

        try
        {
            // Fields and child rows are saved in one call. Setting DialogResult closes the dialog
            // with success.
            KaydedilenId = app.Kaydet(varlik, yeni, id, kalemler);
            DialogResult = true;
        }
        catch (DogrulamaHatasi dh)
        {
            var kalan = new List<string>();
            foreach (var (alan, mesaj) in dh.Hatalar)
            {
                // Errors naming a field that has an editor go under that field. The rest, such as
                // errors for system or unknown fields, are joined with " · " at the top.
                var f = alanlar.FirstOrDefault(x => x.Tanim.Ad == alan);
                if (f is not null) KabukAraclari.HataYaz(f.HataYazisi, mesaj);
                else kalan.Add(mesaj);
            }
            UstHata(kalan.Count > 0 ? string.Join(" · ", kalan) : "Lütfen işaretli alanları düzeltin.");
        }
        catch (Hata h)
        {
            // Any other Hata is shown at the top and the window stays open for correction.
            UstHata(h.Message);
        }
    }
}
