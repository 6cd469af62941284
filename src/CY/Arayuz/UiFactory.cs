/*
 * Builds the WPF elements that screens are assembled from: text, stacking and grid layouts, cards,
 * alerts, badges, buttons and field controls. Most colours are attached with SetResourceReference
 * to a key that Tema.Uygula writes. That key is either a fixed name such as "TextBrush" or a tone
 * key named by Tonlar, so the look follows the current resources. Layout helpers build on one
 * another, and Kart and Bolum stack their parts with Dikey. The two button templates are built on
 * first use and then shared through static fields.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ekranların yapı taşları; renkler temadan (Tema) kaynak başvurusuyla gelir.</summary>
public static partial class UiFactory
{
    /// <summary>
    /// Turkish culture for ToUpper in Avatar, so a lowercase "i" becomes the dotted capital "İ".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Built by the first Buton or Baglanti call and reused by every later button of that kind.
    /// </summary>
    private static ControlTemplate? _butonSablonu;
    private static ControlTemplate? _baglantiSablonu;

    // ------------------------------------------------------------------ Yazı

    /// <summary>Yazı: soluk renk, punto, kalın, satır kaydırma.</summary>
    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool sar = false)
    {
        // With sar false the text stays on one line and is cut with an ellipsis; with sar true it
        // wraps and is never trimmed.
        var yazi = new TextBlock
        {
            Text = metin,
            FontSize = boyut,
            FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = sar ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        // A resource reference rather than a brush value, so the colour follows whatever brush the
        // key holds later.
        yazi.SetResourceReference(TextBlock.ForegroundProperty, soluk ? "MutedBrush" : "TextBrush");
        return yazi;
    }

    /// <summary>Kalın yazı (tablo hücresi).</summary>
    public static UIElement Kalin(string metin) => Yazi(metin, kalin: true);

    /// <summary>Düz ve kalın parçalardan tek yazı.</summary>
    public static TextBlock ZenginYazi(params YaziParcasi[] parcalar)
    {
        // Rich text always wraps, unlike Yazi's one-line default.
        var yazi = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        yazi.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        foreach (var p in parcalar)
        {
            // Parts are added back to back with no separator, so any spaces must be in the part
            // texts themselves.
            yazi.Inlines.Add(new Run(p.Metin) { FontWeight = p.Kalin ? FontWeights.SemiBold : FontWeights.Normal });
        }

        return yazi;
    }

    /// <summary>Başlık ve altında soluk ikinci satır; vurgulu = büyük, kalın başlık (kart üstü).</summary>
    public static UIElement IkiSatir(string ust, string? alt, bool vurgulu = false)
    {
        var panel = new StackPanel();
        // Both lines wrap. With vurgulu, the title is 15 and bold and the second line is 13 with a
        // 2 top margin; otherwise they are 13 and 12 with a margin of 1.
        panel.Children.Add(Yazi(ust, false, vurgulu ? 15 : 13, vurgulu, true));
        // A null or empty second line adds nothing, leaving a one-child panel.
        if (!string.IsNullOrEmpty(alt))
        {
            var ikinci = Yazi(alt, true, vurgulu ? 13 : 12, false, true);
            ikinci.Margin = new Thickness(0, vurgulu ? 2 : 1, 0, 0);
            panel.Children.Add(ikinci);
        }

        return panel;
    }

    /// <summary>Küçük soluk açıklama.</summary>
    public static UIElement Ipucu(string metin) => Yazi(metin, true, 12, false, true);

    /// <summary>Etiket → değer satırları; değer bir UIElement ise olduğu gibi konur, boşsa "—".</summary>
    public static UIElement TanimListesi(IEnumerable<(string, object?)> satirlar)
    {
        var izgara = new Grid();
        // The auto label column is sized to the widest label; the value column takes the remaining
        // width.
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var satir = 0;
        foreach (var (etiket, deger) in satirlar)
        {
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var sol = Yazi(etiket, true);
            sol.Margin = new Thickness(0, 0, 16, 6);
            // A UIElement value is placed as given; any other value is shown as text, or as "—"
            // when Cevir.Bos reports it empty.
            var sag = deger as UIElement ?? Yazi(Cevir.Bos(deger) ? "—" : Cevir.Metin(deger), false, 13, false, true);
            if (sag is FrameworkElement fe)
            {
                // Overwrites any margin a passed-in element already had, leaving 6 below each row.
                fe.Margin = new Thickness(0, 0, 0, 6);
            }

            Grid.SetRow(sol, satir);
            // Label and value share the row index; the label stays in the default column 0.
            Grid.SetRow(sag, satir);
            Grid.SetColumn(sag, 1);
            izgara.Children.Add(sol);
            izgara.Children.Add(sag);
            satir++;
        }

        return izgara;
    }

    // ------------------------------------------------------------------ Yerleşim

    /// <summary>Alt alta dizer; null öğeler atlanır, öğeler arasına aralık konur.</summary>
    public static FrameworkElement Dikey(double aralik, params UIElement?[] ogeler)
    {
        var panel = new StackPanel();
        // OfType drops null entries, so callers can pass conditional parts directly.
        foreach (var oge in ogeler.OfType<UIElement>())
        {
            // Only elements after the first get spacing: with aralik 8 and three items, the second
            // and third each gain 8 on top of their own top margin.
            panel.Children.Add(panel.Children.Count == 0 ? oge : Bosluklu(oge, new Thickness(0, aralik, 0, 0)));
        }

        return panel;
    }

    /// <summary>Yan yana dizer (dikeyde ortalı); null öğeler atlanır.</summary>
    public static UIElement Yatay(double aralik, params UIElement?[] ogeler)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var oge in ogeler.OfType<UIElement>())
        {
            // Only elements left at Stretch are centred; an explicit Top or Bottom alignment is
            // kept.
            if (oge is FrameworkElement { VerticalAlignment: VerticalAlignment.Stretch } fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
            }

            panel.Children.Add(panel.Children.Count == 0 ? oge : Bosluklu(oge, new Thickness(aralik, 0, 0, 0)));
        }

        return panel;
    }

    // Öğenin kendi kenar boşluğunu koruyarak ek boşluk verir.
    private static UIElement Bosluklu(UIElement oge, Thickness ek)
    {
        if (oge is FrameworkElement fe)
        {
            var m = fe.Margin;
            // Adds to the existing left and top margins and keeps right and bottom, changing the
            // element itself. A plain UIElement has no margin, so it is wrapped in a Border
            // instead.
            fe.Margin = new Thickness(m.Left + ek.Left, m.Top + ek.Top, m.Right, m.Bottom);
            return fe;
        }

        return new Border { Margin = ek, Child = oge };
    }

    /// <summary>Sabit sütunlu ızgara; satırdaki hücreler eşit yükseklikte.</summary>
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double aralik)
    {
        // Column counts below 1 are raised to 1.
        var panel = new IzgaraPanel { Sutun = Math.Max(1, sutun), Aralik = aralik };
        foreach (var oge in ogeler)
        {
            panel.Children.Add(oge);
        }

        return panel;
    }

    /// <summary>Genişliğe göre sütun sayısı seçen, satırları eşit dolduran ızgara (özet kartları).</summary>
    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler)
    {
        // Given a minimum cell width of 200 instead of a column count.
        var panel = new IzgaraPanel { Aralik = 12, EnAzHucre = 200 };
        foreach (var oge in ogeler)
        {
            panel.Children.Add(oge);
        }

        return panel;
    }

    /// <summary>12 sütunlu form: her alan verilen sütun kadar yer kaplar, satıra sığmayan alttan başlar.</summary>
    public static UIElement Form(params (UIElement, AlanGenisligi)[] alanlar)
    {
        const double Bosluk = 12;
        // Each cell pads itself by half the gap on both sides and a full gap below. The negative
        // margin takes that outer padding back so the form lines up with its container's edges.
        var izgara = new Grid { Margin = new Thickness(-Bosluk / 2, 0, -Bosluk / 2, -Bosluk) };
        for (var i = 0; i < 12; i++)
        {
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // sutun starts full at 12, so the first field always opens row 0 from row −1.
        int satir = -1, sutun = 12;
        foreach (var (alan, genislik) in alanlar)
        {
            var kapla = Math.Clamp(genislik.Sutun, 1, 12);
            // Widths are clamped to 1–12, and a field that does not fit in what is left of the row
            // starts a new one. For example, widths 6, 6, 4 fill columns 0–5 and 6–11 of row 0,
            // then the 4 begins row 1 at column 0.
            if (sutun + kapla > 12)
            {
                satir++;
                sutun = 0;
                izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var hucre = new Border { Padding = new Thickness(Bosluk / 2, 0, Bosluk / 2, Bosluk), Child = alan };
            Grid.SetRow(hucre, satir);
            Grid.SetColumn(hucre, sutun);
            Grid.SetColumnSpan(hucre, kapla);
            izgara.Children.Add(hucre);
            sutun += kapla;
        }

        return izgara;
    }

    /// <summary>Yatay kayan kutu (içeriğin genişliğini çağıran ayarlar).</summary>
    public static ScrollViewer YatayKaydirici(UIElement icerik) => new YatayKaydiriciKutu { Content = icerik };

    /// <summary>Geniş tablo: kutu en az minGenislik genişliğinde, dar ekranda yatay kayar, genişte alana yayılır.</summary>
    public static UIElement GenisTablo(UIElement tablo, double minGenislik)
    {
        var ic = new Border { Child = tablo, MinWidth = minGenislik, HorizontalAlignment = HorizontalAlignment.Left };
        // The viewer does not size its content's width, so the handler below sizes the inner box.
        var kaydirici = YatayKaydirici(ic);
        // The inner box follows the viewer's width but never drops below minGenislik. With 900, a
        // 700-wide viewer keeps the table at 900 and scrolls, while a 1200-wide one stretches it
        // to 1200.
        kaydirici.SizeChanged += (_, e) => ic.Width = Math.Max(minGenislik, e.NewSize.Width);
        return kaydirici;
    }

    // ------------------------------------------------------------------ Kutular

    /// <summary>Kart: isteğe bağlı başlık ve sağında bir parça (düğme vb.), altında içerik.</summary>
    public static UIElement Kart(UIElement icerik, string? baslik = null, UIElement? sag = null)
    {
        var kart = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(16) };
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // Without a title and side part the content goes straight into the card, with no header
        // row.
        if (baslik is null && sag is null)
        {
            kart.Child = icerik;
            return kart;
        }

        var ust = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        ust.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The title takes the star column; the side part sits in the auto column at the right.
        ust.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (baslik is not null)
        {
            // Title at 15, bold and wrapping, centred against a possibly taller side part.
            var yazi = Yazi(baslik, false, 15, true, true);
            yazi.VerticalAlignment = VerticalAlignment.Center;
            ust.Children.Add(yazi);
        }

        if (sag is not null)
        {
            // The side element's own alignment and margin are overwritten.
            if (sag is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
                fe.HorizontalAlignment = HorizontalAlignment.Right;
                fe.Margin = new Thickness(12, 0, 0, 0);
            }

            Grid.SetColumn(sag, 1);
            ust.Children.Add(sag);
        }

        // Stacked with no gap; the header's 12 bottom margin spaces it from the content.
        kart.Child = Dikey(0, ust, icerik);
        return kart;
    }

    /// <summary>Başlıklı bölüm (kartsız; ayrıntı panellerinde).</summary>
    public static UIElement Bolum(string baslik, UIElement icerik)
    {
        var yazi = Yazi(baslik, false, 14, true, true);
        yazi.Margin = new Thickness(0, 0, 0, 8);
        return Dikey(0, yazi, icerik);
    }

    /// <summary>Boş durum: ortada simge ve soluk ileti.</summary>
    public static UIElement Bos(string metin, string ikon)
    {
        var panel = new StackPanel { Margin = new Thickness(16, 24, 16, 24), HorizontalAlignment = HorizontalAlignment.Center };
        // Set as the inherited TextElement.Foreground on the panel, so the icon takes the muted
        // colour unless it sets its own.
        panel.SetResourceReference(TextElement.ForegroundProperty, "MutedBrush");
        var simge = Simgeler.Olustur(ikon, 30);
        simge.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(simge);
        var yazi = Yazi(metin, true, 13, false, true);
        yazi.TextAlignment = TextAlignment.Center;
        panel.Children.Add(yazi);
        return panel;
    }

    /// <summary>Renkli uyarı kutusu; tonlar: uyari, basari, bilgi, hata.</summary>
    public static FrameworkElement Uyari(string metin, string ton = "uyari")
    {
        var kutu = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(12, 10, 12, 10) };
        // Background and left stripe come from Tonlar key names for the given tone.
        kutu.SetResourceReference(Border.BackgroundProperty, Tonlar.Zemin(ton));
        kutu.SetResourceReference(Border.BorderBrushProperty, Tonlar.Renk(ton));
        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Only "basari" gets the tick icon; every other tone shows the warning icon.
        var simge = Simgeler.Olustur(ton == "basari" ? "tik" : "uyari", 16);
        simge.VerticalAlignment = VerticalAlignment.Top;
        simge.Margin = new Thickness(0, 0, 10, 0);
        simge.SetResourceReference(TextElement.ForegroundProperty, Tonlar.Renk(ton));
        var yazi = new TextBlock { Text = metin, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        yazi.SetResourceReference(TextBlock.ForegroundProperty, Tonlar.Yazi(ton));
        Grid.SetColumn(yazi, 1);
        izgara.Children.Add(simge);
        izgara.Children.Add(yazi);
        kutu.Child = izgara;
        return kutu;
    }

    /// <summary>Sayaç kartı: simge, başlık, büyük değer, alt satır; tıklanabilir olabilir.</summary>
    public static UIElement Istatistik(string baslik, string deger, string ikon, string ton, string? alt = null, Action? tikla = null)
    {
        var kart = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(14) };
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // The icon box takes the tone's pale ground, and the tone's strong colour is set as the
        // inherited foreground for the icon inside it.
        var simgeKutu = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(9), VerticalAlignment = VerticalAlignment.Top, Child = Simgeler.Olustur(ikon, 18) };
        simgeKutu.SetResourceReference(Border.BackgroundProperty, Tonlar.Zemin(ton));
        simgeKutu.SetResourceReference(TextElement.ForegroundProperty, Tonlar.Renk(ton));
        var yazilar = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        yazilar.Children.Add(Yazi(baslik, true, 12));
        var buyuk = Yazi(deger, false, 20, true);
        buyuk.Margin = new Thickness(0, 2, 0, 0);
        yazilar.Children.Add(buyuk);
        if (!string.IsNullOrEmpty(alt))
        {
            // The optional third line is smaller (11.5) and wraps.
            yazilar.Children.Add(Yazi(alt, true, 11.5, false, true));
        }

        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(yazilar, 1);
        izgara.Children.Add(simgeKutu);
        izgara.Children.Add(yazilar);
        kart.Child = izgara;
        if (tikla is not null)
        {
            // Hover swaps the border to AccentBrush and leaving restores LineBrush; without tikla
            // the card gets no hover or cursor change.
            Tiklanir(kart, tikla, () => kart.SetResourceReference(Border.BorderBrushProperty, "AccentBrush"), () => kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush"));
        }

        return kart;
    }

    /// <summary>Liste satırı: solda ton şeridi, başlık ve alt satır, sağda bir parça; tıklanabilir.</summary>
    public static UIElement ListeOgesi(string baslik, string? alt, string ton, UIElement? sag, Action? tikla)
    {
        var kutu = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 6) };
        kutu.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        kutu.SetResourceReference(Border.BorderBrushProperty, Tonlar.Renk(ton));
        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Title and subtitle come from IkiSatir in its non-emphasised form, in the star column.
        izgara.Children.Add(IkiSatir(baslik, alt));
        if (sag is not null)
        {
            if (sag is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
                fe.Margin = new Thickness(12, 0, 0, 0);
            }

            Grid.SetColumn(sag, 1);
            izgara.Children.Add(sag);
        }

        kutu.Child = izgara;
        if (tikla is not null)
        {
            // Hover switches the background to HoverBrush and leaving restores CardAltBrush.
            Tiklanir(kutu, tikla, () => kutu.SetResourceReference(Border.BackgroundProperty, "HoverBrush"), () => kutu.SetResourceReference(Border.BackgroundProperty, "CardAltBrush"));
        }

        return kutu;
    }

    // Fare ile tıklanan kutu: el imleci, üzerindeyken görünüm, sol tuş bırakılınca eylem.
    private static void Tiklanir(FrameworkElement oge, Action tikla, Action girince, Action cikinca)
    {
        // The action fires on left-button release, not on press.
        oge.Cursor = Cursors.Hand;
        oge.MouseEnter += (_, _) => girince();
        oge.MouseLeave += (_, _) => cikinca();
        oge.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the event handled stops it bubbling further, so a clickable box inside
            // another clickable element does not also run the outer one's handler.
            e.Handled = true;
            tikla();
        };
    }

    // ------------------------------------------------------------------ Rozetler

    /// <summary>Renkli rozet; kucuk = sıkı (küçük punto ve dolgu).</summary>
    public static UIElement Rozet(string metin, string ton, bool kucuk = false)
    {
        var yazi = new TextBlock { Text = metin, FontSize = kucuk ? 11 : 12, FontWeight = FontWeights.SemiBold };
        yazi.SetResourceReference(TextBlock.ForegroundProperty, Tonlar.Yazi(ton));
        var rozet = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = kucuk ? new Thickness(6, 0, 6, 1) : new Thickness(9, 2, 9, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = yazi,
        };
        // Text and ground come from the same tone: the text key from Tonlar.Yazi, the background
        // from Tonlar.Zemin.
        rozet.SetResourceReference(Border.BackgroundProperty, Tonlar.Zemin(ton));
        return rozet;
    }

    /// <summary>Seçenek alanının etiketli rozeti; ton değerden seçilir. Boş değer boş kalır.</summary>
    public static UIElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger) =>
        Cevir.Bos(deger) ? new TextBlock() : Rozet(app.Goster(varlik, alan, deger), Tonlar.SecimTonu(Cevir.Metin(deger)));

    /// <summary>Baş harfli yuvarlak.</summary>
    public static FrameworkElement Avatar(string ad, double boyut, string ton)
    {
        // Initials come from the first two space-separated words, upper-cased with Turkish rules.
        // "iş ortağı" gives "İO", a single word gives one letter, and an empty or all-space name
        // gives an empty string.
        var harfler = string.Concat(ad.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => p[0])).ToUpper(Tr);
        // Letter size scales with the circle: boyut 40 gives 15.2.
        var yazi = new TextBlock { Text = harfler, FontSize = boyut * 0.38, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        yazi.SetResourceReference(TextBlock.ForegroundProperty, Tonlar.Yazi(ton));
        // A corner radius of half the side turns the square border into a circle.
        var daire = new Border { Width = boyut, Height = boyut, CornerRadius = new CornerRadius(boyut / 2), Child = yazi };
        daire.SetResourceReference(Border.BackgroundProperty, Tonlar.Zemin(ton));
        return daire;
    }

    /// <summary>İlerleme çubuğu (oran 0–1).</summary>
    public static FrameworkElement IlerlemeCubugu(double oran, string ton, double yukseklik)
    {
        // NaN becomes 0 and other values are clamped to 0–1.
        oran = double.IsNaN(oran) ? 0 : Math.Clamp(oran, 0, 1);
        var cubuk = new Grid { Height = yukseklik };
        // The two star columns split the width by the ratio: 0.3 gives 0.3* and 0.7*. The fill,
        // placed only in column 0, therefore covers 30%.
        cubuk.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oran, GridUnitType.Star) });
        cubuk.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - oran, GridUnitType.Star) });
        // The track uses HeaderBrush and spans both columns; both ends are fully rounded by half
        // the height.
        var yol = new Border { CornerRadius = new CornerRadius(yukseklik / 2) };
        yol.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        Grid.SetColumnSpan(yol, 2);
        var dolu = new Border { CornerRadius = new CornerRadius(yukseklik / 2) };
        dolu.SetResourceReference(Border.BackgroundProperty, Tonlar.Renk(ton));
        cubuk.Children.Add(yol);
        cubuk.Children.Add(dolu);
        return cubuk;
    }

    // ------------------------------------------------------------------ Düğmeler

    /// <summary>Simgeli düğme; tonlar: ana, ikincil, hayalet, basari (başka tonlar o renkte dolar).</summary>
    public static FrameworkElement Buton(string metin, string ton, string ikon, Action tikla, string? ipucu = null)
    {
        // Maps the tone to background, text and border keys. "ana" fills with the accent,
        // "hayalet" has no fill or border, and "ikincil" uses the card look. Any other tone whose
        // Tonlar.Coz result is not "gri" fills with that tone's strong colour, while tones that
        // resolve to "gri" also get the card look.
        var (zemin, yazi, kenar) = ton switch
        {
            "ana" => ("AccentBrush", "OnAccentBrush", "AccentBrush"),
            "hayalet" => (null, "TextBrush", null),
            "ikincil" => ("CardBrush", "TextBrush", "LineBrush"),
            _ when Tonlar.Coz(ton) != "gri" => (Tonlar.Renk(ton), "OnAccentBrush", Tonlar.Renk(ton)),
            _ => ("CardBrush", "TextBrush", "LineBrush"),
        };
        var icerik = new StackPanel { Orientation = Orientation.Horizontal };
        var simge = Simgeler.Olustur(ikon, 14);
        simge.Margin = new Thickness(0, 0, 7, 0);
        icerik.Children.Add(simge);
        icerik.Children.Add(new TextBlock { Text = metin, VerticalAlignment = VerticalAlignment.Center });
        // Transparent background and border are the defaults that remain when the switch gave
        // null, as for "hayalet".
        var dugme = new Button
        {
            Content = icerik,
            Template = _butonSablonu ??= ButonSablonu(),
            Padding = new Thickness(12, 6, 12, 6),
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = string.IsNullOrEmpty(ipucu) ? null : ipucu,
        };
        if (zemin is not null)
        {
            dugme.SetResourceReference(Control.BackgroundProperty, zemin);
        }

        if (kenar is not null)
        {
            dugme.SetResourceReference(Control.BorderBrushProperty, kenar);
        }

        // Foreground is always a reference; background and border are set only when the tone
        // supplies a key.
        dugme.SetResourceReference(Control.ForegroundProperty, yazi);
        dugme.Click += (_, _) => tikla();
        return dugme;
    }

    /// <summary>Bağlantı görünümlü metin düğmesi.</summary>
    public static FrameworkElement Baglanti(string metin, Action tikla)
    {
        var yazi = new TextBlock { Text = metin, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        // The link template is a bare ContentPresenter with no border, background or pressed
        // state, only the text.
        var dugme = new Button { Content = yazi, Template = _baglantiSablonu ??= BaglantiSablonu(), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
        dugme.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        // The underline appears only while the pointer is over the button.
        dugme.MouseEnter += (_, _) => yazi.TextDecorations = TextDecorations.Underline;
        dugme.MouseLeave += (_, _) => yazi.TextDecorations = null;
        dugme.Click += (_, _) => tikla();
        return dugme;
    }

    // Yuvarlak köşeli düğme; üzerinde ve basılıyken içeriği hafifçe koyulaştıran bir örtü.
    private static ControlTemplate ButonSablonu()
    {
        var kenar = new FrameworkElementFactory(typeof(Border), "kenar");
        kenar.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        // Background, border brush and thickness are template-bound to the Button, so the resource
        // references set in Buton show through.
        kenar.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kenar.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        kenar.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        var ortu = new FrameworkElementFactory(typeof(Border), "ortu");
        // The overlay sits inside the 1-pixel border, hence a radius one less than the outer 8.
        ortu.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        ortu.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        ortu.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        ortu.AppendChild(icerik);
        kenar.AppendChild(ortu);

        var sablon = new ControlTemplate(typeof(Button)) { VisualTree = kenar };
        var uzerinde = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // Hover and press darken the button by laying translucent black over the content: alpha
        // 0x14 is about 8% and 0x29 about 16%. Press is added later, so it wins while both hold.
        uzerinde.Setters.Add(new Setter(Border.BackgroundProperty, DonukFirca(0x14, 0, 0, 0), "ortu"));
        var basili = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        basili.Setters.Add(new Setter(Border.BackgroundProperty, DonukFirca(0x29, 0, 0, 0), "ortu"));
        var pasif = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // Disabled buttons fade the whole border to half opacity.
        pasif.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5, "kenar"));
        sablon.Triggers.Add(uzerinde);
        sablon.Triggers.Add(basili);
        sablon.Triggers.Add(pasif);
        return sablon;
    }

    private static ControlTemplate BaglantiSablonu() =>
        new(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };

    private static SolidColorBrush DonukFirca(byte a, byte r, byte g, byte b)
    {
        var firca = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        // Frozen so each overlay brush in the shared template can be used by all buttons.
        firca.Freeze();
        return firca;
    }

    // ------------------------------------------------------------------ Alanlar

    /// <summary>Etiketli metin kutusu; ipucu kutu boşken görünür.</summary>
    public static MetinAlani Metin(string baslik, string? deger, string? ipucu = null) => new(baslik, deger, ipucu, false);

    /// <summary>Etiketli çok satırlı metin kutusu; content kutu boşken görünen ipucudur.</summary>
    public static MetinAlani UzunMetin(string baslik, string? deger = null, string? content = null) => new(baslik, deger, content, true);

    /// <summary>Etiketli sayı kutusu: basamak ondalık, en az/en çok sınırlı.</summary>
    public static SayiAlani Sayi(string baslik, decimal? deger, int basamak, decimal? min = null, decimal? max = null) => new(baslik, deger, basamak, min, max);

    /// <summary>Etiketli açılır seçim; bosSecenek verilirse başa null değerli seçenek eklenir.</summary>
    public static SecimAlani Secim(string? baslik, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? bosSecenek = null) => new(baslik, ogeler, secili, bosSecenek);

    /// <summary>Etiketli tarih seçici.</summary>
    public static TarihAlani Tarih(string? baslik, DateTime? deger) => new(baslik, deger);
}
