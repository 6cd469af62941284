/*
 * Labelled input controls for forms: text, number, choice and date. Each is a StackPanel with an
 * optional caption from AlanParcalari.Etiket above its control, and each exposes a typed value
 * property. SecimAlani and TarihAlani also raise Degisti when their selection changes. SayiAlani
 * reads comma or dot decimals and rewrites its text to the rounded, clamped value with a comma.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

/// <summary>Etiketli metin kutusu; tek ya da çok satırlı, boşken ipucu gösterir.</summary>
public class MetinAlani : StackPanel
{
    private readonly TextBox _kutu;

    internal MetinAlani(string? baslik, string? deger, string? ipucu, bool cokSatir)
    {
        AlanParcalari.Etiket(this, baslik);
        _kutu = AlanParcalari.Kutu();
        // Multi-line mode lets Enter insert new lines, wraps the text, and grows from 96 to 260
        // units before scrolling.
        if (cokSatir)
        {
            _kutu.AcceptsReturn = true;
            _kutu.TextWrapping = TextWrapping.Wrap;
            _kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _kutu.VerticalContentAlignment = VerticalAlignment.Top;
            _kutu.MinHeight = 96;
            _kutu.MaxHeight = 260;
        }

        // Null becomes empty text both here and in the Deger setter.
        _kutu.Text = deger ?? string.Empty;
        // Multi-line boxes get the hint at the top instead of vertically centred.
        Children.Add(AlanParcalari.IpucuylaSar(_kutu, ipucu, cokSatir));
    }

    /// <summary>Kutudaki metin.</summary>
    public string Deger
    {
        get => _kutu.Text;
        set => _kutu.Text = value ?? string.Empty;
    }
}

/// <summary>Etiketli sayı kutusu: virgül ya da nokta ondalık; değer basamağa yuvarlanır, en az/en çok sınırına çekilir.</summary>
public class SayiAlani : StackPanel
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly TextBox _kutu;
    private readonly int _basamak;
    private readonly decimal? _min;
    private readonly decimal? _max;

    internal SayiAlani(string? baslik, decimal? deger, int basamak, decimal? min, decimal? max)
    {
        // Math.Round on decimal accepts only 0 to 28 decimals, so the count is clamped into that
        // range.
        _basamak = Math.Clamp(basamak, 0, 28);
        _min = min;
        _max = max;
        AlanParcalari.Etiket(this, baslik);
        _kutu = AlanParcalari.Kutu();
        _kutu.TextAlignment = TextAlignment.Right;
        // Blocks typed text containing anything other than ASCII digits, comma, dot or minus.
        // Deger treats any text it cannot read as no value.
        _kutu.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(c => char.IsAsciiDigit(c) || c is ',' or '.' or '-');
        // Odak çıkınca metin sınırlanmış ve yuvarlanmış değere çekilir.
        _kutu.LostFocus += (_, _) => Deger = Deger;
        // The initial value goes through the setter, so it is rounded and clamped as well.
        Deger = deger;
        Children.Add(_kutu);
    }

    /// <summary>Sayı; boş ya da okunamayan metinde null.</summary>
    public decimal? Deger
    {
        // The getter also clamps, so a value read before focus leaves is already in range.
        // Unreadable text gives null.
        get => KabukAraclari.SayiCoz(_kutu.Text) is { } d ? Sinirla(d) : null;
        // For two decimals the format is "0.##", so 2.50 shows as "2,5". With zero decimals "0"
        // shows whole numbers. The dot is then swapped for a comma.
        set => _kutu.Text = value is { } d
            ? Sinirla(d).ToString(_basamak > 0 ? "0." + new string('#', _basamak) : "0", Inv).Replace('.', ',')
            : string.Empty;
    }

    /// <summary>Metin boş değil ama sayı olarak okunamıyor.</summary>
    internal bool Okunamaz => !string.IsNullOrWhiteSpace(_kutu.Text) && Deger is null;

    private decimal Sinirla(decimal d)
    {
        // Rounds first, then applies the bounds to the rounded value. Midpoints go away from zero,
        // so 2.5 becomes 3 and -2.5 becomes -3. With basamak 0 and minimum 1, an input of 0.4
        // rounds to 0 and is raised to 1.
        d = Math.Round(d, _basamak, MidpointRounding.AwayFromZero);
        if (_min is { } enAz && d < enAz)
        {
            d = enAz;
        }

        if (_max is { } enCok && d > enCok)
        {
            d = enCok;
        }

        return d;
    }
}

/// <summary>Etiketli açılır seçim; boş seçenek seçiliyken SeciliDeger null.</summary>
public class SecimAlani : StackPanel
{
    private readonly ComboBox _kutu;
    private readonly SecimOgesi? _bos;

    internal SecimAlani(string? baslik, IEnumerable<SecimOgesi> ogeler, string? secili, string? bosSecenek)
    {
        AlanParcalari.Etiket(this, baslik);
        var liste = new List<SecimOgesi>();
        // The optional empty option has value "" but is recognised by reference, so a real option
        // whose value is "" still counts as a value.
        if (bosSecenek is not null)
        {
            _bos = new SecimOgesi(string.Empty, bosSecenek);
            liste.Add(_bos);
        }

        liste.AddRange(ogeler);
        _kutu = new ComboBox
        {
            ItemsSource = liste,
            DisplayMemberPath = nameof(SecimOgesi.Etiket),
            MinHeight = 30,
            FontSize = 13,
            VerticalContentAlignment = VerticalAlignment.Center,
            // Uzun listeler (öğrenciler) açılırken yalnız görünen öğeler çizilsin.
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel))),
        };
        // Typing on the closed box jumps to items by their label text.
        TextSearch.SetTextPath(_kutu, nameof(SecimOgesi.Etiket));
        // Verilen değer yoksa boş seçenek, o da yoksa ilk öğe seçilir.
        _kutu.SelectedItem = liste.FirstOrDefault(o => !ReferenceEquals(o, _bos) && o.Deger == secili) ?? liste.FirstOrDefault();
        // The initial selection is set before this subscription, so it does not raise Degisti.
        _kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Children.Add(_kutu);
    }

    /// <summary>Seçili öğenin değeri; boş seçenek ya da seçimsizlikte null.</summary>
    public string? SeciliDeger => _kutu.SelectedItem is SecimOgesi o && !ReferenceEquals(o, _bos) ? o.Deger : null;

    /// <summary>Kullanıcı seçimi değiştirdi.</summary>
    public event EventHandler? Degisti;
}

/// <summary>Etiketli tarih seçici.</summary>
public class TarihAlani : StackPanel
{
    private readonly DatePicker _secici;

    internal TarihAlani(string? baslik, DateTime? deger)
    {
        AlanParcalari.Etiket(this, baslik);
        _secici = new DatePicker { SelectedDate = deger, FontSize = 13, MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center };
        // Changes are re-raised with this field, not the picker, as sender.
        _secici.SelectedDateChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Children.Add(_secici);
    }

    /// <summary>Seçili tarih.</summary>
    public DateTime? Deger
    {
        get => _secici.SelectedDate;
        set => _secici.SelectedDate = value;
    }

    /// <summary>Tarih değişti.</summary>
    public event EventHandler? Degisti;
}

/// <summary>Alan kutularının ortak parçaları.</summary>
internal static class AlanParcalari
{
    /// <summary>Başlık verildiyse üstüne küçük soluk etiket koyar.</summary>
    internal static void Etiket(Panel panel, string? baslik)
    {
        // A null or empty caption adds nothing, so the input becomes the panel's first child.
        if (string.IsNullOrEmpty(baslik))
        {
            return;
        }

        // Long captions are cut with an ellipsis instead of wrapping.
        var etiket = new TextBlock { Text = baslik, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4), TextTrimming = TextTrimming.CharacterEllipsis };
        // A resource reference makes the colour follow the theme's MutedBrush.
        etiket.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        panel.Children.Add(etiket);
    }

    /// <summary>Temalı tek satırlık metin kutusu.</summary>
    internal static TextBox Kutu()
    {
        var kutu = new TextBox { FontSize = 13, MinHeight = 30, Padding = new Thickness(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center };
        kutu.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
        return kutu;
    }

    /// <summary>Kutu boşken üstünde soluk ipucu yazısı gösterir.</summary>
    internal static UIElement IpucuylaSar(TextBox kutu, string? ipucu, bool ustte)
    {
        if (string.IsNullOrEmpty(ipucu))
        {
            return kutu;
        }

        // The hint ignores hit testing so clicks reach the box underneath. Multi-line hints sit at
        // the top and wrap, while single-line hints are centred on one line.
        var yazi = new TextBlock
        {
            Text = ipucu,
            FontSize = kutu.FontSize,
            IsHitTestVisible = false,
            Margin = new Thickness(9, ustte ? 7 : 0, 9, 0),
            VerticalAlignment = ustte ? VerticalAlignment.Top : VerticalAlignment.Center,
            TextWrapping = ustte ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        yazi.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        // The hint shows only while the box is empty. The call below sets the right state for the
        // starting text.
        void Guncelle() => yazi.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        kutu.TextChanged += (_, _) => Guncelle();
        Guncelle();
        // Both children occupy the same grid cell, so the hint is drawn over the box.
        var kap = new Grid();
        kap.Children.Add(kutu);
        kap.Children.Add(yazi);
        return kap;
    }
}
