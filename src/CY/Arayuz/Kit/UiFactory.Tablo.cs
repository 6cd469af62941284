/*
 * Builds a table and a column chart out of plain values. Tablo puts everything in one Grid: row 0
 * is the header, then the data rows, then an optional total row. Each row first gets a full-width
 * background Border from SatirZemini and then its cells. The cells are added later, so they draw
 * above that border, and their hover and click handlers recolor the row's shared border.
 * SatirZemini is also what creates the row definitions, so for any row it must run before Hucre.
 * CubukGrafik scales each bar against the largest value inside a fixed-height row and puts the
 * labels in a row below.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Veri;

namespace CY.Arayuz;

public static partial class UiFactory
{
    /// <summary>
    /// Tablo. Hücre metin, sayı, null ya da olduğu gibi konan bir UIElement olabilir. toplamSatiri kalın alt satırdır;
    /// onSec satır tıklanınca sırasıyla çağrılır; bosMetin satır yokken gösterilir; cizgili = satırlar dönüşümlü
    /// zeminli; baslik = tablonun üstünde küçük başlık; sik = sıkı (alçak) satırlar.
    /// </summary>
    public static UIElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, object?[]? toplamSatiri = null,
        Action<int>? onSec = null, string? bosMetin = null, bool cizgili = true, string? baslik = null, bool sik = false)
    {
        var sutun = sutunlar.ToList();
        if (sutun.Count == 0)
        {
            // With no columns, a single star column still gives the empty-table message a cell to
            // span.
            sutun.Add(new TabloSutunu(string.Empty, Genislik: "*"));
        }

        var dolgu = sik ? new Thickness(10, 4, 10, 4) : new Thickness(10, 8, 10, 8);
        var izgara = new Grid();
        foreach (var s in sutun)
        {
            // A negative minimum width is clamped to 0.
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = Genislik(s.Genislik), MinWidth = Math.Max(0, s.MinGenislik) });
        }

        // Başlık satırı.
        SatirZemini(izgara, 0, sutun.Count, "HeaderBrush");
        for (var c = 0; c < sutun.Count; c++)
        {
            var yazi = Yazi(sutun[c].Baslik, true, 12, true);
            yazi.TextAlignment = sutun[c].Sag ? TextAlignment.Right : TextAlignment.Left;
            Hucre(izgara, 0, c, yazi, dolgu);
        }

        var satir = satirlar.ToList();
        if (satir.Count == 0)
        {
            // When there are no data rows, row 1 holds only the message spanning every column, and
            // the loop below does not run.
            SatirZemini(izgara, 1, sutun.Count, null);
            var bos = Yazi(bosMetin ?? "Kayıt yok.", true, 13, false, true);
            var hucre = Hucre(izgara, 1, 0, bos, new Thickness(10, 14, 10, 14));
            Grid.SetColumnSpan(hucre, sutun.Count);
        }

        for (var r = 0; r < satir.Count; r++)
        {
            // Rows with odd indices get the alternate brush. For example, r = 1 is the second data
            // row, which sits in grid row 2.
            var zeminAnahtari = cizgili && r % 2 == 1 ? "CardAltBrush" : null;
            var zemin = SatirZemini(izgara, r + 1, sutun.Count, zeminAnahtari);
            // A separate copy is needed because a for-loop variable is shared by every lambda that
            // captures it. Without it, every click would report satir.Count.
            var sira = r;
            for (var c = 0; c < sutun.Count; c++)
            {
                // A row with fewer values than there are columns is padded with null, which shows
                // as empty text.
                var deger = c < satir[r].Length ? satir[r][c] : null;
                var hucre = Hucre(izgara, r + 1, c, HucreIcerigi(deger, sutun[c], false), dolgu);
                if (onSec is not null)
                {
                    hucre.Cursor = Cursors.Hand;
                    hucre.MouseEnter += (_, _) => zemin.SetResourceReference(Border.BackgroundProperty, "HoverBrush");
                    // Leaving the cell restores the row's own stripe key, so striped rows keep
                    // their stripe after a hover.
                    hucre.MouseLeave += (_, _) => Zeminle(zemin, zeminAnahtari);
                    // Düğme ve bağlantı hücreleri tıklamayı kendileri işler; satıra ulaşmaz.
                    hucre.MouseLeftButtonUp += (_, e) =>
                    {
                        // Marking the event handled stops it from bubbling to outer elements after
                        // the row is selected.
                        e.Handled = true;
                        onSec(sira);
                    };
                }
            }
        }

        if (toplamSatiri is not null)
        {
            // The total row goes right after the last row already defined. For example, with 3
            // data rows, rows 0 to 3 exist, so the total lands in row 4. With no data rows it
            // follows the message row.
            var r = izgara.RowDefinitions.Count;
            var zemin = SatirZemini(izgara, r, sutun.Count, "HeaderBrush");
            // This replaces the bottom-only line with a top-only line, which separates the totals
            // from the data.
            zemin.BorderThickness = new Thickness(0, 1, 0, 0);
            for (var c = 0; c < sutun.Count; c++)
            {
                Hucre(izgara, r, c, HucreIcerigi(c < toplamSatiri.Length ? toplamSatiri[c] : null, sutun[c], true), dolgu);
            }
        }

        // The grid is wrapped in a vertical stack only when a title is given.
        return string.IsNullOrEmpty(baslik) ? izgara : Dikey(6, Yazi(baslik, false, 13, true), izgara);
    }

    // "Auto", "*", "1.2*" ya da piksel; boş ya da okunamazsa Auto.
    private static GridLength Genislik(string? genislik)
    {
        if (string.IsNullOrWhiteSpace(genislik))
        {
            return GridLength.Auto;
        }

        try
        {
            // Invariant parsing means "1.2*" is read with a dot as the decimal separator, and "34"
            // becomes a pixel width.
            return (GridLength)new GridLengthConverter().ConvertFromInvariantString(genislik.Trim())!;
        }
        catch (FormatException)
        {
            return GridLength.Auto;
        }
    }

    // Satırın tüm sütunlarını kaplayan, alt çizgili zemin.
    private static Border SatirZemini(Grid izgara, int satir, int sutunSayisi, string? zeminAnahtari)
    {
        // Row definitions are added up to the requested index, all with Auto height, so later
        // Hucre calls for this row have a row to land in.
        while (izgara.RowDefinitions.Count <= satir)
        {
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        var zemin = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        zemin.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Zeminle(zemin, zeminAnahtari);
        Grid.SetRow(zemin, satir);
        Grid.SetColumnSpan(zemin, sutunSayisi);
        izgara.Children.Add(zemin);
        return zemin;
    }

    private static void Zeminle(Border zemin, string? anahtar)
    {
        if (anahtar is null)
        {
            zemin.Background = System.Windows.Media.Brushes.Transparent;
        }
        else
        {
            zemin.SetResourceReference(Border.BackgroundProperty, anahtar);
        }
    }

    private static Border Hucre(Grid izgara, int satir, int sutun, UIElement icerik, Thickness dolgu)
    {
        // A transparent background, rather than none, lets the whole padded area take mouse hits,
        // not just the text.
        var hucre = new Border { Padding = dolgu, Background = System.Windows.Media.Brushes.Transparent, Child = icerik };
        Grid.SetRow(hucre, satir);
        Grid.SetColumn(hucre, sutun);
        izgara.Children.Add(hucre);
        return hucre;
    }

    private static UIElement HucreIcerigi(object? deger, TabloSutunu sutun, bool kalin)
    {
        // An element is placed as it is, except that right-aligned columns push it to the right
        // and a stretching element is centered vertically instead of filling the row height.
        if (deger is UIElement oge)
        {
            if (oge is FrameworkElement fe)
            {
                if (sutun.Sag)
                {
                    fe.HorizontalAlignment = HorizontalAlignment.Right;
                }

                if (fe.VerticalAlignment == VerticalAlignment.Stretch)
                {
                    fe.VerticalAlignment = VerticalAlignment.Center;
                }
            }

            return oge;
        }

        // Numeric types go through SayiKisa. Anything else that is not a string goes through
        // Cevir.Metin.
        var metin = deger switch
        {
            null => string.Empty,
            string s => s,
            decimal or double or float or int or long => ValueFormatter.SayiKisa(deger),
            _ => Cevir.Metin(deger),
        };
        var yazi = Yazi(metin, false, 13, kalin, sutun.Sar);
        yazi.TextAlignment = sutun.Sag ? TextAlignment.Right : TextAlignment.Left;
        yazi.VerticalAlignment = VerticalAlignment.Center;
        return yazi;
    }

    /// <summary>Sütun grafiği: her çubuğun üstünde değeri, altında etiketi; bicim "sayi" değerleri kısa sayı yazar.</summary>
    public static UIElement CubukGrafik(IEnumerable<(string, double)> veriler, string bicim, double yukseklik, string ton = "ana")
    {
        var liste = veriler.ToList();
        if (liste.Count == 0)
        {
            return Bos("Gösterilecek veri yok.", "grafik");
        }

        // The largest value sets the scale. If it is zero or negative, every bar falls back to the
        // 2-pixel stub.
        var enBuyuk = liste.Max(v => v.Item2);
        // The top 20 pixels are kept for the value label above the tallest bar. For example, a
        // height of 120 leaves 100 for drawing.
        var cizimAlani = Math.Max(10, yukseklik - 20);
        var izgara = new Grid();
        izgara.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Math.Max(20, yukseklik)) });
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < liste.Count; i++)
        {
            var (etiket, deger) = liste[i];
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var metin = bicim == "sayi" ? ValueFormatter.SayiKisa(deger) : Cevir.Metin(deger);
            var sutun = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(4, 0, 4, 0) };
            var ustYazi = Yazi(metin, true, 11);
            ustYazi.HorizontalAlignment = HorizontalAlignment.Center;
            ustYazi.Margin = new Thickness(0, 0, 0, 3);
            // Bar height is cizimAlani × value / largest, with a minimum of 2. For example, with
            // cizimAlani 100, largest 50 and value 25, the bar is 50 high. A value of 0 or below
            // gets a height of 2.
            var cubuk = new Border
            {
                Height = enBuyuk > 0 && deger > 0 ? Math.Max(2, cizimAlani * deger / enBuyuk) : 2,
                MaxWidth = 56,
                CornerRadius = new CornerRadius(4, 4, 0, 0),
                ToolTip = etiket + ": " + metin,
            };
            cubuk.SetResourceReference(Border.BackgroundProperty, Tonlar.Renk(ton));
            sutun.Children.Add(ustYazi);
            sutun.Children.Add(cubuk);
            Grid.SetColumn(sutun, i);
            izgara.Children.Add(sutun);

            var altYazi = Yazi(etiket, true, 11, false, true);
            altYazi.TextAlignment = TextAlignment.Center;
            altYazi.Margin = new Thickness(2, 6, 2, 0);
            Grid.SetRow(altYazi, 1);
            Grid.SetColumn(altYazi, i);
            izgara.Children.Add(altYazi);
        }

        // The base line has no row set, so it sits in row 0 and spans every column, with its
        // bottom border under the bars. It is kept out of hit testing so it does not block the
        // bars' tooltips.
        var taban = new Border { BorderThickness = new Thickness(0, 0, 0, 1), IsHitTestVisible = false };
        taban.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Grid.SetColumnSpan(taban, liste.Count);
        izgara.Children.Add(taban);
        return izgara;
    }
}
