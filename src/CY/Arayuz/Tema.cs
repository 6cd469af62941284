/*
 * Builds the shared colour resources and the "SegmentToggle" RadioButton style, and writes them
 * into a given resource dictionary under fixed string keys. The accent colour comes from the
 * brand's Renk, with VarsayilanVurgu as the fallback. HoverBrush and the "ana" tone brushes are
 * blended from that accent with Karistir. Each named tone in Paletler yields three keys: Ton.x,
 * TonZemin.x and TonYazi.x. Elements elsewhere look these keys up by resource reference, so
 * writing a key again replaces the brush they show.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Ekran parçalarının fırçaları ve stilleri; kabuk Application.Current.Resources'a uygular.</summary>
public static class Tema
{
    /// <summary>
    /// Passed to RenkAraclari.Coz as the fallback accent; it is the same colour as the default of
    /// Marka.Renk.
    /// </summary>
    internal static readonly Color VarsayilanVurgu = Color.FromRgb(0x43, 0x38, 0xCA);

    // Ton → (güçlü renk, açık zemin, zemin üstü yazı).
    private static readonly Dictionary<string, (string Renk, string Zemin, string Yazi)> Paletler = new()
    {
        ["gri"] = ("#64748B", "#F1F5F9", "#334155"),
        ["kirmizi"] = ("#DC2626", "#FEE2E2", "#991B1B"),
        ["sari"] = ("#D97706", "#FEF3C7", "#92400E"),
        ["yesil"] = ("#16A34A", "#DCFCE7", "#166534"),
        ["mavi"] = ("#2563EB", "#DBEAFE", "#1E40AF"),
        ["mor"] = ("#7C3AED", "#EDE9FE", "#5B21B6"),
        ["turuncu"] = ("#EA580C", "#FFEDD5", "#9A3412"),
        ["turkuaz"] = ("#0D9488", "#CCFBF1", "#115E59"),
    };

    /// <summary>Fırçaları (vurgu rengi Marka.Renk'ten) ve "SegmentToggle" stilini kaynaklara ekler; var olanların üstüne yazar.</summary>
    public static void Uygula(ResourceDictionary kaynaklar, Marka? marka)
    {
        var vurgu = RenkAraclari.Coz(marka?.Renk, VarsayilanVurgu);
        Firca(kaynaklar, "AccentBrush", vurgu);
        Firca(kaynaklar, "OnAccentBrush", Colors.White);
        // Hover tint is 93% of the way to white, so with the default accent the red channel 0x43
        // (67) becomes round(67 + 188 × 0.93) = 242.
        Firca(kaynaklar, "HoverBrush", Karistir(vurgu, Colors.White, 0.93));
        Firca(kaynaklar, "TextBrush", "#0F172A");
        Firca(kaynaklar, "MutedBrush", "#64748B");
        Firca(kaynaklar, "PageBrush", "#F4F6FA");
        Firca(kaynaklar, "CardBrush", "#FFFFFF");
        Firca(kaynaklar, "CardAltBrush", "#F8FAFC");
        Firca(kaynaklar, "HeaderBrush", "#F1F5F9");
        Firca(kaynaklar, "LineBrush", "#E2E8F0");
        Firca(kaynaklar, "DangerBrush", "#DC2626");

        // The "ana" tone is not in Paletler; its three keys are derived from the accent, so they
        // follow the brand colour.
        Firca(kaynaklar, "Ton.ana", vurgu);
        Firca(kaynaklar, "TonZemin.ana", Karistir(vurgu, Colors.White, 0.88));
        // Text on the "ana" ground is the accent made 20% darker: the default blue channel 202
        // becomes round(202 − 202 × 0.2) = 162.
        Firca(kaynaklar, "TonYazi.ana", Karistir(vurgu, Colors.Black, 0.2));
        foreach (var (ton, (renk, zemin, yazi)) in Paletler)
        {
            Firca(kaynaklar, "Ton." + ton, renk);
            Firca(kaynaklar, "TonZemin." + ton, zemin);
            Firca(kaynaklar, "TonYazi." + ton, yazi);
        }

        // Stored under a string key rather than the RadioButton type, so only elements that ask
        // for "SegmentToggle" get the segment look.
        kaynaklar["SegmentToggle"] = SegmentStili();
    }

    /// <summary>
    /// Palette strings go through Coz with Magenta as the fallback colour.
    /// </summary>
    private static void Firca(ResourceDictionary kaynaklar, string anahtar, string renk) =>
        Firca(kaynaklar, anahtar, RenkAraclari.Coz(renk, Colors.Magenta));

    private static void Firca(ResourceDictionary kaynaklar, string anahtar, Color renk)
    {
        var firca = new SolidColorBrush(renk);
        // Frozen brushes are immutable, so one instance can be shared by every element and thread
        // that reads the key.
        firca.Freeze();
        kaynaklar[anahtar] = firca;
    }

    // a'dan b'ye oran kadar karışım (0 = a, 1 = b).
    private static Color Karistir(Color a, Color b, double oran)
    {
        // Linear per-channel blend rounded to the nearest byte; callers pass ratios inside 0–1, so
        // results stay within 0–255.
        byte K(byte x, byte y) => (byte)Math.Round(x + (y - x) * oran);
        return Color.FromRgb(K(a.R, b.R), K(a.G, b.G), K(a.B, b.B));
    }

    // Bölmeli düğme gibi görünen RadioButton: seçili olan vurgu renginde dolar.
    private static Style SegmentStili()
    {
        // Named "kenar" so the trigger setters below can target the border with TargetName.
        var kenar = new FrameworkElementFactory(typeof(Border), "kenar");
        kenar.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        kenar.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        kenar.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        kenar.AppendChild(icerik);

        var sablon = new ControlTemplate(typeof(RadioButton)) { VisualTree = kenar };
        var uzerinde = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        uzerinde.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("HoverBrush"), "kenar"));
        var secili = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        secili.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush"), "kenar"));
        // There is no TargetName here, so this sets the RadioButton's own Foreground, which the
        // presented content inherits. As a template trigger it outranks the style's TextBrush
        // setter.
        secili.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("OnAccentBrush")));
        var pasif = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        pasif.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        // Sonraki tetikleyici öncekini ezer: seçili, üzerinde olmaya baskın.
        sablon.Triggers.Add(uzerinde);
        sablon.Triggers.Add(secili);
        sablon.Triggers.Add(pasif);

        var stil = new Style(typeof(RadioButton));
        stil.Setters.Add(new Setter(Control.TemplateProperty, sablon));
        stil.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 4, 10, 4)));
        stil.Setters.Add(new Setter(Control.FontSizeProperty, 12.5));
        stil.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
        stil.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        return stil;
    }
}
