/*
 * Hosts the main window's content. The left column holds the brand box, the navigation menu and
 * the user box; the right column holds the back button, title, actions and content; a notification
 * stack floats above them. Screens are Ekran objects whose Ciz function produces a Gorunum. Git
 * clears the history, Ilerle pushes the current screen, and Geri pops one, all ending in Goster
 * and Ciz. The constructor subscribes to the app's notification, change and file events and to
 * KayitIslemleri.Duyuruldu, and sets itself as the static Gecerli that Gezgin forwards to; Birak
 * undoes both and must run when the window closes. A change event redraws the current screen only
 * when that screen's Ilgili predicate matches, and a burst of changes collapses into one
 * background redraw.
 */
using System.Windows.Documents;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Bir ekranın çizimi: başlık, alt başlık, eylemler ve içerik.</summary>
internal sealed class Gorunum
{
    /// <summary>Başlık.</summary>
    public string Baslik { get; set; } = "";
    /// <summary>Alt başlık.</summary>
    public string? AltBaslik { get; set; }
    /// <summary>Başlığın sağındaki eylemler.</summary>
    public List<UIElement> Aksiyonlar { get; set; } = new();
    /// <summary>İçerik.</summary>
    public UIElement? Icerik { get; set; }
    /// <summary>İçerik dikey kaydırıcıya konur mu (kendi kaydıran tablolar için false).</summary>
    public bool Kaydir { get; set; } = true;
}

/// <summary>Açık bir ekran: gezinti anahtarı, çizim işlevi ve hangi değişiklikte yenileneceği.</summary>
internal sealed class Ekran
{
    /// <summary>Ekran.</summary>
    public Ekran(string navAnahtari, string baslik, Func<Gorunum> ciz, Func<string, long?, bool> ilgili)
    {
        NavAnahtari = navAnahtari;
        Baslik = baslik;
        Ciz = ciz;
        Ilgili = ilgili;
    }

    /// <summary>Gezinti menüsünde vurgulanacak öğe.</summary>
    public string NavAnahtari { get; }
    /// <summary>Çizim başarısız olursa gösterilen başlık.</summary>
    public string Baslik { get; }
    /// <summary>Ekranı baştan çizer.</summary>
    public Func<Gorunum> Ciz { get; }
    /// <summary>(tablo, kimlik) değişikliği bu ekranı ilgilendiriyor mu.</summary>
    public Func<string, long?, bool> Ilgili { get; }
}

/// <summary>Ana pencerenin içi: gezinti menüsü, başlık ve eylemler, içerik alanı, bildirimler.</summary>
internal sealed class KabukAlani : Grid
{
    /// <summary>Şu an açık kabuk (Gezgin buraya yönlenir).</summary>
    public static KabukAlani? Gecerli { get; private set; }

    /// <summary>Sektör paketi.</summary>
    public ArayuzSektoru Sektor { get; }
    /// <summary>Açık veritabanı.</summary>
    public Uygulama App { get; }
    /// <summary>Kullanıcı çıkış istedi.</summary>
    public event Action? CikisIstendi;

    /// <summary>
    /// Holds both group headings and clickable items; only the items are tracked in navOgeleri,
    /// keyed by their navigation key, for highlighting.
    /// </summary>
    readonly StackPanel navPanel = new();
    readonly Dictionary<string, Border> navOgeleri = new();
    readonly TextBlock baslikYazi = UiFactory.Yazi("", false, 22, true);
    readonly TextBlock altBaslikYazi = UiFactory.Yazi("", true, 13);
    readonly ContentControl aksiyonAlani = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly ContentControl geriAlani = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    readonly Border icerikAlani = new();
    readonly StackPanel bildirimPanel = new()
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(16),
        MaxWidth = 440,
    };
    /// <summary>
    /// Screens reachable with Geri, newest on top; Ilerle keeps it from growing past 40.
    /// </summary>
    readonly Stack<Ekran> gecmis = new();
    readonly Brush aktifFirca;
    readonly Brush uzerindeFirca;
    /// <summary>
    /// The screen currently displayed. Yenile and change events compare against it, so a screen
    /// that has been replaced is never redrawn.
    /// </summary>
    Ekran? mevcut;
    /// <summary>
    /// Key of the highlighted menu item; hover and leave events leave that item's background alone.
    /// </summary>
    string? aktifNav;
    /// <summary>
    /// True while a redraw is queued, so several changes that arrive before the dispatcher runs
    /// produce a single redraw.
    /// </summary>
    bool yenilemeBekliyor;

    /// <summary>Kabuğu kurar, olaylara bağlanır ve panoyu açar.</summary>
    public KabukAlani(ArayuzSektoru sektor, Uygulama app)
    {
        Sektor = sektor;
        App = app;
        var vurgu = KabukAraclari.Vurgu(sektor.Marka);
        // Both brushes are the brand accent at low alpha: 0x2A (42 of 255, about 16%) for the
        // active item and 0x12 (18 of 255, about 7%) for hover.
        aktifFirca = new SolidColorBrush(Color.FromArgb(0x2A, vurgu.R, vurgu.G, vurgu.B));
        uzerindeFirca = new SolidColorBrush(Color.FromArgb(0x12, vurgu.R, vurgu.G, vurgu.B));
        Background = Brushes.White;

        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var sol = SolPanel(vurgu);
        SetColumn(sol, 0);
        Children.Add(sol);

        var sag = new Grid();
        sag.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sag.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var baslikSatiri = new Grid { Margin = new Thickness(24, 18, 24, 12) };
        baslikSatiri.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        baslikSatiri.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        baslikSatiri.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        baslikYazi.TextWrapping = TextWrapping.Wrap;
        altBaslikYazi.TextWrapping = TextWrapping.Wrap;
        var basliklar = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        basliklar.Children.Add(baslikYazi);
        basliklar.Children.Add(altBaslikYazi);
        SetColumn(geriAlani, 0);
        SetColumn(basliklar, 1);
        SetColumn(aksiyonAlani, 2);
        aksiyonAlani.Margin = new Thickness(12, 0, 0, 0);
        baslikSatiri.Children.Add(geriAlani);
        baslikSatiri.Children.Add(basliklar);
        baslikSatiri.Children.Add(aksiyonAlani);
        SetRow(baslikSatiri, 0);
        sag.Children.Add(baslikSatiri);
        SetRow(icerikAlani, 1);
        sag.Children.Add(icerikAlani);
        SetColumn(sag, 1);
        Children.Add(sag);

        // The notifications sit in the outer grid's right column with Z-index 100, so they draw
        // over the content at the bottom right.
        SetColumn(bildirimPanel, 1);
        Panel.SetZIndex(bildirimPanel, 100);
        Children.Add(bildirimPanel);

        // Each subscription here has a matching removal in Birak; without it, the app's events
        // would keep a reference to this shell and call into it after its window closed.
        app.Bildirildi += Bildirim;
        app.Degisti += DegisiklikGeldi;
        app.DosyaHazir += KabukAraclari.DosyaAc;
        KayitIslemleri.Duyuruldu += DegisiklikGeldi;
        // Gecerli is set before the first screen is drawn, so Gezgin calls made while drawing
        // already reach this shell.
        Gecerli = this;

        // The menu is built before the first Git, so highlighting finds the "pano" item.
        NavKur();
        Git(PanoEkrani.Olustur(this));
    }

    /// <summary>Olay bağlarını çözer (pencere kapanınca).</summary>
    public void Birak()
    {
        App.Bildirildi -= Bildirim;
        App.Degisti -= DegisiklikGeldi;
        App.DosyaHazir -= KabukAraclari.DosyaAc;
        KayitIslemleri.Duyuruldu -= DegisiklikGeldi;
        // Clears Gecerli only if no newer shell has already taken its place.
        if (Gecerli == this) Gecerli = null;
    }

    /// <summary>Diyalogların sahibi olacak pencere.</summary>
    public Window? Pencere => Window.GetWindow(this);

    // ---------------------------------------------------------------- sol panel ve gezinti

    UIElement SolPanel(Color vurgu)
    {
        var marka = Sektor.Marka;
        var dock = new DockPanel { LastChildFill = true };

        var ust = new StackPanel();
        var markaKutusu = new Border { Background = new SolidColorBrush(vurgu), Padding = new Thickness(18, 16, 18, 16) };
        var markaYazilari = new StackPanel();
        var markaSimgesi = Simgeler.Olustur(marka?.Ikon, 18);
        markaSimgesi.Margin = new Thickness(0, 0, 8, 0);
        var markaSatiri = new StackPanel { Orientation = Orientation.Horizontal };
        markaSatiri.Children.Add(markaSimgesi);
        markaSatiri.Children.Add(new TextBlock
        {
            Text = marka?.Ad ?? "",
            FontSize = 18, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        TextElement.SetForeground(markaSatiri, Brushes.White);
        markaYazilari.Children.Add(markaSatiri);
        var firma = App.Ayar("firma_adi");
        if (!string.IsNullOrWhiteSpace(firma))
            markaYazilari.Children.Add(new TextBlock { Text = firma, Foreground = Brushes.White, Opacity = 0.85, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        markaKutusu.Child = markaYazilari;
        ust.Children.Add(markaKutusu);
        DockPanel.SetDock(ust, Dock.Top);
        dock.Children.Add(ust);

        var alt = new Border { Padding = new Thickness(16, 12, 16, 14), BorderThickness = new Thickness(0, 1, 0, 0) };
        alt.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var kullanici = App.Kimlik.Kullanici;
        // Administrators are shown as "Yönetici". Other users see their role's label from the
        // definition, or the raw role key when there is no label.
        var rol = App.Kimlik.Yonetici ? "Yönetici"
            : App.Tanim.Roller.TryGetValue(App.Kimlik.Rol, out var rt) && rt.Etiket.Length > 0 ? rt.Etiket : App.Kimlik.Rol;
        // The button only raises CikisIstendi; closing the window is left to whoever handles the
        // event.
        var cikis = UiFactory.Buton("Çıkış", "hayalet", "geri", () => CikisIstendi?.Invoke());
        cikis.HorizontalAlignment = HorizontalAlignment.Left;
        alt.Child = UiFactory.Dikey(6,
            UiFactory.Yazi(kullanici?.AdSoyad ?? "", false, 13, true),
            UiFactory.Yazi(rol, true, 12),
            cikis);
        DockPanel.SetDock(alt, Dock.Bottom);
        dock.Children.Add(alt);

        navPanel.Margin = new Thickness(0, 8, 0, 8);
        dock.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = navPanel,
        });

        var kutu = new Border { BorderThickness = new Thickness(0, 0, 1, 0), Child = dock };
        kutu.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        kutu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return kutu;
    }

    void NavKur()
    {
        navPanel.Children.Clear();
        navOgeleri.Clear();
        var tanim = App.Tanim;
        var davranis = App.Davranis;

        NavOgesi("pano", "Pano", () => Git(PanoEkrani.Olustur(this)));

        // Tables named as some entity's Kalemler are child tables and get no menu entry; neither
        // do entities with Ust set or ones the user cannot read.
        var altTablolar = tanim.Varliklar.Values.Select(v => v.Kalemler).Where(k => !string.IsNullOrEmpty(k)).ToHashSet();
        var tablolar = tanim.Varliklar.Values
            .Where(v => string.IsNullOrEmpty(v.Ust) && !altTablolar.Contains(v.Ad) && App.Kimlik.Izin(v.Ad, "oku"));
        // Groups follow the order in which each group first appears, and a blank Grup goes under
        // "Kayıtlar".
        foreach (var grup in tablolar.GroupBy(v => string.IsNullOrWhiteSpace(v.Grup) ? "Kayıtlar" : v.Grup!))
        {
            NavGrup(grup.Key);
            foreach (var v in grup)
                NavOgesi("v:" + v.Ad, v.Etiket.Length > 0 ? v.Etiket : v.Ad, () => Git(ListeEkrani.Olustur(this, v.Ad, null)));
        }

        // A report is listed only when it is both defined and registered in the behaviours.
        var raporlar = tanim.Raporlar.Where(r => davranis.Raporlar.ContainsKey(r.Key)).ToList();
        if (raporlar.Count > 0)
        {
            NavGrup("Raporlar");
            foreach (var (anahtar, st) in raporlar)
                NavOgesi("r:" + anahtar, Baslik(st, anahtar), () => Git(RaporEkrani(anahtar, new SayfaBaglami())));
        }

        // Bir tablo adlandıran sayfa yalnız o tabloya yazabilen role sunulur.
        var sayfalar = tanim.Sayfalar.Where(s => davranis.Sayfalar.ContainsKey(s.Key) && (s.Value.Varlik is null || App.Kimlik.Izin(s.Value.Varlik, "yaz"))).ToList();
        // The section heading is added only when at least one page qualifies; the same applies to
        // reports above.
        if (sayfalar.Count > 0)
        {
            NavGrup("Sayfalar");
            foreach (var (anahtar, st) in sayfalar)
                NavOgesi("s:" + anahtar, Baslik(st, anahtar), () => Git(SayfaEkrani(anahtar, new SayfaBaglami())));
        }

        // The settings and users screens appear only for administrators.
        if (App.Kimlik.Yonetici)
        {
            NavGrup("Yönetim");
            NavOgesi("ayarlar", "Ayarlar", () => Git(AyarlarEkrani.Olustur(this)));
            NavOgesi("kullanicilar", "Kullanıcılar", () => Git(KullanicilarEkrani.Olustur(this)));
        }
    }

    static string Baslik(SayfaTanimi st, string anahtar) => st.Baslik.Length > 0 ? st.Baslik : anahtar;

    void NavGrup(string baslik)
    {
        // Headings are uppercased with Turkish rules, so "i" becomes "İ" instead of "I".
        var t = UiFactory.Yazi(baslik.ToUpper(CultureInfo.GetCultureInfo("tr-TR")), true, 11, true);
        t.Margin = new Thickness(20, 14, 12, 4);
        navPanel.Children.Add(t);
    }

    void NavOgesi(string anahtar, string metin, Action ac)
    {
        var yazi = UiFactory.Yazi(metin, false, 13);
        yazi.TextTrimming = TextTrimming.CharacterEllipsis;
        var b = new Border
        {
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(8, 1, 8, 1),
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = yazi,
        };
        // Each click runs the action, which builds a fresh screen and resets the history through
        // Git.
        b.MouseLeftButtonUp += (_, _) => ac();
        // Hover shading is skipped on the active item so its highlight is not lost on mouse leave.
        b.MouseEnter += (_, _) => { if (aktifNav != anahtar) b.Background = uzerindeFirca; };
        b.MouseLeave += (_, _) => { if (aktifNav != anahtar) b.Background = Brushes.Transparent; };
        navOgeleri[anahtar] = b;
        navPanel.Children.Add(b);
    }

    void NavVurgula(string anahtar)
    {
        aktifNav = anahtar;
        // Every other item is reset to transparent, clearing any leftover hover shading.
        foreach (var (a, b) in navOgeleri) b.Background = a == anahtar ? aktifFirca : Brushes.Transparent;
    }

    // ---------------------------------------------------------------- ekran gösterimi

    /// <summary>Menüden açar: geçmişi sıfırlar.</summary>
    public void Git(Ekran e)
    {
        // With the history cleared, the redraw shows no back button.
        gecmis.Clear();
        Goster(e);
    }

    /// <summary>Ekranı açar; geri dönülebilsin diye geçerli ekranı geçmişe koyar.</summary>
    public void Ilerle(Ekran e)
    {
        if (mevcut is not null)
        {
            gecmis.Push(mevcut);
            // Past 40 entries only the 30 most recent are kept: Take(30) on the stack yields
            // newest first, Reverse turns that into oldest first, and pushing in that order puts
            // the newest back on top. For example, 41 entries become 30.
            if (gecmis.Count > 40)
            {
                var tut = gecmis.Take(30).Reverse().ToList();
                gecmis.Clear();
                foreach (var x in tut) gecmis.Push(x);
            }
        }
        Goster(e);
    }

    /// <summary>Geri dönülecek ekran var mı.</summary>
    public bool GeriVar => gecmis.Count > 0;

    /// <summary>Önceki ekrana döner.</summary>
    public void Geri()
    {
        // Does nothing when there is no history.
        if (gecmis.Count > 0) Goster(gecmis.Pop());
    }

    /// <summary>Ekran hâlâ açıksa yeniden çizer.</summary>
    public void Yenile(Ekran? e)
    {
        // Redraws only when e is still the displayed screen, and keeps the scroll position.
        if (e is not null && ReferenceEquals(e, mevcut)) Ciz(true);
    }

    void Goster(Ekran e)
    {
        mevcut = e;
        NavVurgula(e.NavAnahtari);
        // A newly shown screen starts scrolled to the top.
        Ciz(false);
    }

    void Ciz(bool konumuKoru)
    {
        if (mevcut is null) return;
        // The offset is kept only for redraws, and only when the old content was wrapped in a
        // ScrollViewer.
        var eskiKonum = konumuKoru && icerikAlani.Child is ScrollViewer eski ? eski.VerticalOffset : 0;
        Gorunum g;
        try
        {
            // When drawing fails, the screen's fallback title is shown with the error. A Hata
            // keeps its message as is, any other exception is prefixed, and the header actions
            // disappear because the replacement Gorunum has none.
            g = mevcut.Ciz();
        }
        catch (Hata h)
        {
            g = new Gorunum { Baslik = mevcut.Baslik, Icerik = UiFactory.Uyari(h.Message, "hata") };
        }
        catch (Exception ex)
        {
            g = new Gorunum { Baslik = mevcut.Baslik, Icerik = UiFactory.Uyari("Ekran çizilemedi: " + ex.Message, "hata") };
        }

        baslikYazi.Text = g.Baslik;
        altBaslikYazi.Text = g.AltBaslik ?? "";
        altBaslikYazi.Visibility = string.IsNullOrEmpty(g.AltBaslik) ? Visibility.Collapsed : Visibility.Visible;
        aksiyonAlani.Content = g.Aksiyonlar.Count > 0 ? UiFactory.Yatay(8, g.Aksiyonlar.ToArray()) : null;
        // The back button is rebuilt on every draw and appears only when there is history.
        geriAlani.Content = gecmis.Count > 0 ? UiFactory.Buton("Geri", "hayalet", "geri", Geri) : null;

        var govde = new Border { Padding = new Thickness(24, 0, 24, 24), Child = g.Icerik };
        if (g.Kaydir)
        {
            var kaydirici = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = govde,
            };
            icerikAlani.Child = kaydirici;
            if (eskiKonum > 0)
                Dispatcher.InvokeAsync(() => kaydirici.ScrollToVerticalOffset(eskiKonum), DispatcherPriority.Loaded);
        }
        else
        {
            icerikAlani.Child = govde;
        }
    }

    void DegisiklikGeldi(string tablo, long? id)
    {
        // Ignored when nothing is shown, when a redraw is already queued, or when the current
        // screen does not care about this table and id.
        if (mevcut is null || yenilemeBekliyor || !mevcut.Ilgili(tablo, id)) return;
        yenilemeBekliyor = true;
        Dispatcher.InvokeAsync(() =>
        {
            // The flag is cleared before drawing, so changes caused during the redraw can queue
            // another one.
            yenilemeBekliyor = false;
            Ciz(true);
        }, DispatcherPriority.Background);
    }

    // ---------------------------------------------------------------- bildirimler

    /// <summary>Köşede kısa süreli bildirim: hata kırmızı, uyarı kehribar, başarı yeşil.</summary>
    public void Bildirim(string tur, string mesaj)
    {
        var kutu = new Border
        {
            Background = KabukAraclari.BildirimFircasi(tur),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 8, 0, 0),
            Cursor = Cursors.Hand,
            Child = new TextBlock { Text = mesaj, Foreground = Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap },
        };
        kutu.MouseLeftButtonUp += (_, _) => bildirimPanel.Children.Remove(kutu);
        bildirimPanel.Children.Add(kutu);
        while (bildirimPanel.Children.Count > 4) bildirimPanel.Children.RemoveAt(0);
        // Error notifications stay for 8 seconds and all others for 4; a click removes one sooner.
        var zaman = new DispatcherTimer { Interval = TimeSpan.FromSeconds(tur == "hata" ? 8 : 4) };
        zaman.Tick += (_, _) =>
        {
            // Stopping the timer makes each notification's timer fire only once.
            zaman.Stop();
            bildirimPanel.Children.Remove(kutu);
        };
        zaman.Start();
    }

    // ---------------------------------------------------------------- Gezgin'in yönlendirdikleri

    /// <summary>Kaydın ayrıntı ekranını açar.</summary>
    public void Ac(string varlik, long id)
    {
        // Okunur and Yazilir show a notification themselves when they refuse.
        if (!Okunur(varlik)) return;
        Ilerle(DetayEkrani.Olustur(this, varlik, id));
    }

    /// <summary>Tablonun listesini süzgeçle açar.</summary>
    public void Liste(string varlik, object? filtre)
    {
        if (!Okunur(varlik)) return;
        Kosul? kosul = null;
        if (filtre is not null)
        {
            kosul = new Kosul();
            // Each property of the filter object becomes a condition entry, named after the
            // property and holding its value.
            foreach (var (alan, deger) in SayfaBaglami.Ozellikler(filtre)) kosul[alan] = deger;
        }
        Ilerle(ListeEkrani.Olustur(this, varlik, kosul));
    }

    /// <summary>Sayfayı (ya da raporu) parametrelerle açar.</summary>
    public void Sayfa(string anahtar, object? parametreler)
    {
        var b = parametreler is null ? new SayfaBaglami() : new SayfaBaglami(parametreler);
        // Pages are checked before reports, so a key registered as both opens as a page; an
        // unknown key only gives a warning.
        if (App.Davranis.Sayfalar.ContainsKey(anahtar)) Ilerle(SayfaEkrani(anahtar, b));
        else if (App.Davranis.Raporlar.ContainsKey(anahtar)) Ilerle(RaporEkrani(anahtar, b));
        else App.Bildir("uyari", "Sayfa bulunamadı: " + anahtar);
    }

    /// <summary>Sayfayı geçmişe koymadan doğrudan gösterir (ekran görüntüleri).</summary>
    public void SayfaGoster(string anahtar, SayfaBaglami b)
    {
        // Uses Git rather than Ilerle, so no back button appears. An unknown key shows an error
        // screen with an empty navigation key, so no menu item is highlighted.
        if (App.Davranis.Sayfalar.ContainsKey(anahtar)) Git(SayfaEkrani(anahtar, b));
        else if (App.Davranis.Raporlar.ContainsKey(anahtar)) Git(RaporEkrani(anahtar, b));
        else Git(new Ekran("", anahtar, () => new Gorunum { Baslik = anahtar, Icerik = UiFactory.Uyari("Sayfa bulunamadı: " + anahtar, "hata") }, (_, _) => false));
    }

    /// <summary>Yeni kayıt formunu açar; kaydedilen kimlik ya da null.</summary>
    public long? YeniKayit(string varlik, object? onDegerler)
    {
        if (!Yazilir(varlik)) return null;
        var on = new Kayit();
        foreach (var (alan, deger) in SayfaBaglami.Ozellikler(onDegerler)) on[alan] = deger;
        // The prefill values are passed to the form as a Kayit built from the object's properties.
        return FormPenceresi.Ac(App, Pencere, varlik, null, on);
    }

    /// <summary>Kaydın düzenleme formunu açar; kaydedildiyse true.</summary>
    public bool Duzenle(string varlik, long id)
    {
        if (!Yazilir(varlik)) return false;
        // A cancelled form returns null, which becomes false.
        return FormPenceresi.Ac(App, Pencere, varlik, id, null) is not null;
    }

    bool Okunur(string varlik) => Izinli(varlik, "oku", "Bu kayıtları görme izniniz yok.");

    bool Yazilir(string varlik) => Izinli(varlik, "yaz", "Bu tabloya kayıt yazma izniniz yok.");

    bool Izinli(string varlik, string islem, string uyari)
    {
        // An unknown table is reported as an error and missing permission as a warning; either way
        // the caller gets false.
        if (!App.Tanim.Varliklar.ContainsKey(varlik))
        {
            App.Bildir("hata", "Bilinmeyen tablo: " + varlik);
            return false;
        }
        if (App.Kimlik.Izin(varlik, islem)) return true;
        App.Bildir("uyari", uyari);
        return false;
    }

    Ekran SayfaEkrani(string anahtar, SayfaBaglami b)
    {
        var baslik = App.Tanim.Sayfalar.TryGetValue(anahtar, out var st) ? Baslik(st, anahtar) : anahtar;
        // The behaviours are indexed directly, so callers check that the key is registered first;
        // the title falls back to the key when the definition has no such page.
        return SayfaEvi.Olustur(this, "s:" + anahtar, baslik, App.Davranis.Sayfalar[anahtar], b);
    }

    Ekran RaporEkrani(string anahtar, SayfaBaglami b)
    {
        var baslik = App.Tanim.Raporlar.TryGetValue(anahtar, out var st) ? Baslik(st, anahtar) : anahtar;
        // Same as SayfaEkrani, but for reports, with the "r:" navigation prefix.
        return SayfaEvi.Olustur(this, "r:" + anahtar, baslik, App.Davranis.Raporlar[anahtar], b);
    }
}
