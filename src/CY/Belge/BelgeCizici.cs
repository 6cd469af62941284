/*
 * Turns a BelgeYazici's ordered element list into A4 PDF bytes with MigraDocCore. Pdf sets the
 * base style and one section with margins, then Ciz walks the elements, recursing into boxes and
 * columns, and builds paragraphs and borderless tables through Tablo and Paragraf. All text passes
 * through Isaretle, which resolves **bold** markup and escapes. YaziTipi picks a font file the
 * first time Aile is read and installs itself as PdfSharpCore's global font resolver. Pdf reads
 * Aile before rendering.
 */
using System.IO;
using System.Text;
using CY.Veri;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using static CY.Belge.BelgeYazici;

namespace CY.Belge;

/// <summary>BelgeYazici modelini MigraDocCore ile A4 PDF'e çizer.</summary>
internal static class BelgeCizici
{
    /// <summary>
    /// Soluk colours muted text, Cizgi thin rules, Zemin shaded fills and Vurgu accent borders in
    /// every element style below.
    /// </summary>
    static readonly Color Soluk = new(100, 116, 139), Cizgi = new(203, 213, 225), Zemin = new(238, 242, 247), Vurgu = new(67, 56, 202);

    /// <summary>Belgeyi PDF baytlarına çizer.</summary>
    public static byte[] Pdf(BelgeYazici y)
    {
        var belge = new Document();
        var normal = belge.Styles[StyleNames.Normal];
        // Reading Aile here runs YaziTipi's static initializer, so the resolver is in place before
        // RenderDocument needs fonts.
        normal.Font.Name = YaziTipi.Aile;
        normal.Font.Size = 9.5;
        var bolum = belge.AddSection();
        // The clone gives the section its own PageSetup to change.
        bolum.PageSetup = belge.DefaultPageSetup.Clone();
        bolum.PageSetup.PageFormat = PageFormat.A4;
        bolum.PageSetup.PageWidth = Unit.FromCentimeter(21);
        bolum.PageSetup.PageHeight = Unit.FromCentimeter(29.7);
        bolum.PageSetup.LeftMargin = bolum.PageSetup.RightMargin = Unit.FromCentimeter(1.8);
        bolum.PageSetup.TopMargin = bolum.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);
        // 17.4 cm is 21 cm minus two 1.8 cm margins, about 493 pt. Nested layouts split this width
        // further.
        Ciz(bolum.Elements, y, Unit.FromCentimeter(17.4).Point);
        // The true argument asks for Unicode text encoding, which Turkish letters outside the
        // standard encoding need.
        var cizici = new PdfDocumentRenderer(true) { Document = belge };
        cizici.RenderDocument();
        using var akis = new MemoryStream();
        // false keeps the stream open, so ToArray can still read it.
        cizici.PdfDocument.Save(akis, false);
        return akis.ToArray();
    }

    /// <summary>Öğeleri verilen genişlikte (punto) hedefe ekler.</summary>
    static void Ciz(DocumentElements h, BelgeYazici y, double w)
    {
        // Elements draw in insertion order. An ImzaOge with an empty signature array matches no
        // case and adds nothing.
        foreach (var oge in y.Ogeler)
        {
            switch (oge)
            {
                case UstOge u:
                    var ust = Paragraf(h, "", 12, kalin: true);
                    ust.AddText(u.Firma);
                    // A right tab stop at the full width w pushes the text after the tab to the
                    // right margin, opposite the firm name.
                    ust.Format.TabStops.AddTabStop(w, TabAlignment.Right);
                    ust.AddTab();
                    // A non-empty BelgeNo "A-7" gives "No: A-7 · " followed by the formatted date.
                    // A null or empty number gives only the date.
                    var sag = ust.AddFormattedText((u.BelgeNo is { Length: > 0 } no ? "No: " + no + " · " : "") + ValueFormatter.TarihBicim(u.Tarih));
                    sag.Bold = false; sag.Size = 9; sag.Color = Soluk;
                    var bas = Paragraf(h, "", 16, kalin: true);
                    bas.AddText(u.Baslik);
                    bas.Format.SpaceBefore = 6;
                    // With a subtitle, bas is reassigned, so the rule and spacing below attach
                    // under the subtitle instead of the title.
                    if (u.AltBaslik is { Length: > 0 }) { bas = Paragraf(h, "", 11, renk: Soluk); bas.AddText(u.AltBaslik); }
                    bas.Format.Borders.Bottom.Width = 1; bas.Format.Borders.Bottom.Color = Cizgi;
                    bas.Format.Borders.Distance = 4; bas.Format.SpaceAfter = 10;
                    break;
                case BolumOge b:
                    var bp = Paragraf(h, b.Baslik, 13, kalin: true);
                    // KeepWithNext stops a heading from being left alone at the bottom of a page.
                    bp.Format.SpaceBefore = 6; bp.Format.SpaceAfter = 6; bp.Format.KeepWithNext = true;
                    bp.Format.Borders.Bottom.Width = 1; bp.Format.Borders.Bottom.Color = Vurgu;
                    break;
                case KutuOge k:
                    var kp = Paragraf(h, k.Baslik, 10, kalin: true);
                    kp.Format.Shading.Color = Zemin; kp.Format.Borders.Left.Width = 3; kp.Format.Borders.Left.Color = Vurgu;
                    kp.Format.Borders.Distance = 3; kp.Format.SpaceBefore = 8; kp.Format.SpaceAfter = 4; kp.Format.KeepWithNext = true;
                    // Only the heading paragraph is shaded. The box content is added after it into
                    // the same container at full width.
                    Ciz(h, k.Icerik, w);
                    break;
                case IkiSutunOge s:
                    // There are three columns, and the middle one is a 12 pt gutter. At w ≈ 493.2,
                    // each half is (493.2 − 12) / 2 = 240.6.
                    double yari = (w - 12) / 2;
                    var st = Tablo(h, yari, 12, yari);
                    var sr = st.AddRow();
                    // Each side recurses with its half width, so nested tables size themselves to
                    // their cell.
                    Ciz(sr.Cells[0].Elements, s.Sol, yari);
                    Ciz(sr.Cells[2].Elements, s.Sag, yari);
                    break;
                case TanimOge t:
                    // The label column takes 38% of the width, capped at 130 pt. At 493.2 the cap
                    // wins. In a 240.6 half column it is 91.4.
                    double etiket = Math.Min(w * 0.38, 130);
                    var tt = Tablo(h, etiket, w - etiket);
                    tt.TopPadding = tt.BottomPadding = 2;
                    foreach (var (e, d) in t.Satirlar)
                    {
                        var r = tt.AddRow();
                        r.Borders.Bottom.Width = 0.5; r.Borders.Bottom.Color = Cizgi;
                        Paragraf(r.Cells[0].Elements, e, renk: Soluk);
                        Paragraf(r.Cells[1].Elements, d);
                    }
                    break;
                case TabloOge t:
                    // The column count covers the header and the longest row, so ragged rows keep
                    // every value. DefaultIfEmpty stops Max from throwing when there are no rows.
                    int n = Math.Max(t.Basliklar.Count, t.Satirlar.Select(x => x.Count).DefaultIfEmpty(0).Max());
                    // Each weight is the longest text in that column, header included, clamped to
                    // 4..40. Widths are proportional: lengths 2, 20 and 60 give weights 4, 20 and
                    // 40, so the first column gets w·4/64.
                    var agirlik = Enumerable.Range(0, n).Select(i => Math.Clamp(t.Satirlar.Prepend(t.Basliklar)
                        .Max(x => i < x.Count ? x[i].Length : 0), 4, 40)).ToArray();
                    var tb = Tablo(h, agirlik.Select(a => w * a / agirlik.Sum()).ToArray());
                    tb.Format.Font.Size = 8.5;
                    tb.TopPadding = tb.BottomPadding = 2;
                    // The header is prepended as row index 0.
                    foreach (var (satir, i) in t.Satirlar.Prepend(t.Basliklar).Select((x, i) => (x, i)))
                    {
                        var r = tb.AddRow();
                        r.Borders.Bottom.Width = 0.5; r.Borders.Bottom.Color = Cizgi;
                        // HeadingFormat repeats this row at the top of every page the table spans.
                        if (i == 0) { r.HeadingFormat = true; r.Format.Font.Bold = true; r.Shading.Color = Zemin; }
                        // Missing trailing cells in a short row stay empty. Column indexes in Saga
                        // are right-aligned.
                        for (int j = 0; j < satir.Count && j < n; j++)
                            Paragraf(r.Cells[j].Elements, satir[j]).Format.Alignment = t.Saga.Contains(j) ? ParagraphAlignment.Right : ParagraphAlignment.Left;
                    }
                    break;
                case ToplamOge t:
                    // Two columns take 45% and 22% of the width. Right row alignment moves the
                    // table to the right edge.
                    var tp = Tablo(h, w * 0.45, w * 0.22);
                    tp.Rows.Alignment = RowAlignment.Right;
                    tp.TopPadding = tp.BottomPadding = 2;
                    for (int i = 0; i < t.Satirlar.Count; i++)
                    {
                        var r = tp.AddRow();
                        r.Format.Alignment = ParagraphAlignment.Right;
                        Paragraf(r.Cells[0].Elements, t.Satirlar[i].Etiket, renk: Soluk);
                        Paragraf(r.Cells[1].Elements, t.Satirlar[i].Deger);
                        // Only the last row, the grand total, gets bold text and a top rule.
                        if (i == t.Satirlar.Count - 1) { r.Format.Font.Bold = true; r.Borders.Top.Width = 1; r.Borders.Top.Color = Cizgi; }
                    }
                    break;
                case ParagrafOge p:
                    // When boy and renk are null, the Normal style's 9.5 pt size and colour apply.
                    var pp = Paragraf(h, p.Metin, p.Kucuk ? 8 : null, renk: p.Kucuk ? Soluk : null);
                    pp.Format.SpaceAfter = 3;
                    // A left indent of 14 with a first-line indent of −14 starts the first line at
                    // the margin and indents the wrapped lines.
                    if (p.Hanglamali) { pp.Format.LeftIndent = 14; pp.Format.FirstLineIndent = -14; }
                    if (p.Not) { pp.Format.Font.Italic = true; pp.Format.SpaceBefore = 8; }
                    break;
                case ImzaOge im when im.Imzalar.Length > 0:
                    // Cells share the width equally: three signatures at 493.2 get 164.4 pt each.
                    double kutu = w / im.Imzalar.Length;
                    var it = Tablo(h, Enumerable.Repeat(kutu, im.Imzalar.Length).ToArray());
                    var ir = it.AddRow();
                    ir.TopPadding = 18;
                    ir.Format.Alignment = ParagraphAlignment.Center;
                    for (int i = 0; i < im.Imzalar.Length; i++)
                    {
                        var c = ir.Cells[i].Elements;
                        c.AddParagraph(im.Imzalar[i].Baslik).Format.Font.Bold = true;
                        // The names Imzalar(string[]) passes are empty, so only the title appears.
                        if (im.Imzalar[i].Ad.Length > 0) c.AddParagraph(im.Imzalar[i].Ad);
                        // This caption's top border serves as the signature line. SpaceBefore
                        // leaves room to sign, and the side indents make the line shorter than the
                        // cell.
                        var cizgi = c.AddParagraph("İmza");
                        cizgi.Format.SpaceBefore = 34; cizgi.Format.LeftIndent = cizgi.Format.RightIndent = 18;
                        cizgi.Format.Font.Size = 7.5; cizgi.Format.Font.Color = Soluk;
                        cizgi.Format.Borders.Top.Width = 0.75; cizgi.Format.Borders.Top.Color = Colors.Black;
                    }
                    break;
                case SayfaSonuOge:
                    h.AddPageBreak();
                    break;
            }
        }
    }

    /// <summary>Kenarlıksız, verilen sütun genişliklerinde (punto) tablo.</summary>
    static Table Tablo(DocumentElements h, params double[] sutunlar)
    {
        // No borders are set, and the column widths are in points.
        var t = h.AddTable();
        t.LeftPadding = t.RightPadding = 3;
        foreach (double s in sutunlar) t.AddColumn(Unit.FromPoint(s));
        return t;
    }

    /// <summary>İşaretlemesi çözülmüş metinle paragraf ekler.</summary>
    static Paragraph Paragraf(DocumentElements h, string metin, double? boy = null, bool kalin = false, Color? renk = null)
    {
        var p = h.AddParagraph();
        if (boy is { } b) p.Format.Font.Size = b;
        if (kalin) p.Format.Font.Bold = true;
        if (renk is { } r) p.Format.Font.Color = r;
        Isaretle(p, metin);
        return p;
    }

    /// <summary>**kalın** işaretlemesini çözer; \* ve \\ kaçışlarını düz yazar; satır sonlarını korur.</summary>
    static void Isaretle(Paragraph p, string metin)
    {
        var parca = new StringBuilder();
        bool kalin = false;
        // Bitir flushes the buffer in the current bold state. It drops \r, so CRLF and LF both
        // break lines. Empty segments still add breaks: "a\r\n\r\nb" gives a, break, break, b.
        void Bitir()
        {
            var satirlar = parca.ToString().Replace("\r", "").Split('\n');
            parca.Clear();
            for (int i = 0; i < satirlar.Length; i++)
            {
                if (i > 0) p.AddLineBreak();
                if (satirlar[i].Length == 0) continue;
                if (kalin) p.AddFormattedText(satirlar[i], TextFormat.Bold);
                else p.AddText(satirlar[i]);
            }
        }
        for (int i = 0; i < metin.Length; i++)
        {
            // '\0' stands in past the end, so a trailing backslash or single * matches neither
            // rule and stays as written.
            char c = metin[i], sonraki = i + 1 < metin.Length ? metin[i + 1] : '\0';
            // "\*" yields a literal * and "\\" a backslash. "**" flushes first, so earlier text
            // keeps the old weight. An unclosed "**" makes the rest bold.
            if (c == '\\' && sonraki is '\\' or '*') { parca.Append(sonraki); i++; }
            else if (c == '*' && sonraki == '*') { Bitir(); kalin = !kalin; i++; }
            else parca.Append(c);
        }
        // This flushes text after the last marker.
        Bitir();
    }
}

/// <summary>PDF yazı tipi: Türkçe harfler ve ₺ içeren bir TrueType; Linux'ta DejaVu Sans, Windows'ta Segoe UI ya da Arial.</summary>
internal sealed class YaziTipi(string normal, string kalin) : IFontResolver
{
    /// <summary>Belgenin yazı tipi ailesi; ilk kullanımda çözücüyü kurar.</summary>
    public static string Aile { get; } = Kur();

    /// <summary>
    /// Candidates are tried in order, and the first whose regular file exists wins. A missing bold
    /// file falls back to the regular one, and ResolveTypeface then simulates bold.
    /// </summary>
    static string Kur()
    {
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        (string, string, string)[] adaylar =
        [
            ("DejaVu Sans", "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"),
            ("Segoe UI", Path.Combine(win, "segoeui.ttf"), Path.Combine(win, "segoeuib.ttf")),
            ("Arial", Path.Combine(win, "arial.ttf"), Path.Combine(win, "arialbd.ttf")),
        ];
        foreach (var (aile, n, k) in adaylar)
        {
            // Where the Fonts folder path is empty, Path.Combine yields a relative name, and the
            // rooted check skips it.
            if (!Path.IsPathRooted(n) || !File.Exists(n)) continue;
            // The resolver is process-wide. Aile's initializer runs once, so it is set once.
            GlobalFontSettings.FontResolver = new YaziTipi(n, File.Exists(k) ? k : n);
            return aile;
        }
        // If no candidate is found, no resolver is installed and only the family name is returned.
        return "Arial"; // PdfSharpCore'un kendi çözücüsü sistem klasörlerinde arar.
    }

    /// <summary>Varsayılan aile.</summary>
    public string DefaultFontName => Aile;
    /// <summary>Her aileyi bu yazı tipine çözer; kalın dosyası yoksa kalını taklit eder.</summary>
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
        new(isBold ? kalin : normal, isBold && kalin == normal, isItalic);
    /// <summary>Yazı tipi dosyasının baytları.</summary>
    public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);
}
