/*
 * Builds the coloured left panel used by the setup and login windows from the sector's brand. The
 * icon, name, optional slogan and optional sector line sit at the top. An optional list of feature
 * lines follows, and the version text is pinned to the bottom. When Marka is null, only the icon
 * slot and an empty name are added, on the background colour chosen by Vurgu.
 */
using System.Windows.Documents;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Kurulum ve giriş pencerelerinin sol paneli: markanın rengi, simgesi, adı, sloganı, maddeleri ve sürümü.</summary>
internal static class MarkaPaneli
{
    /// <summary>Marka paneli; maddeler isteğe bağlı ("ikon|metin").</summary>
    public static UIElement Olustur(ArayuzSektoru sektor, bool maddeler)
    {
        var marka = sektor.Marka;
        // With LastChildFill off, the last child (the version text) stays at its docked bottom
        // edge instead of filling the middle.
        var dock = new DockPanel { LastChildFill = false };

        var ust = new StackPanel();
        ust.Children.Add(Simge(marka?.Ikon, 40));
        ust.Children.Add(Yazi(marka?.Ad ?? "", 30, FontWeights.Bold, 1, 8));
        if (!string.IsNullOrWhiteSpace(marka?.Slogan)) ust.Children.Add(Yazi(marka!.Slogan, 15, FontWeights.Normal, 0.9, 6));
        if (!string.IsNullOrWhiteSpace(marka?.Sektor)) ust.Children.Add(Yazi(marka!.Sektor, 12, FontWeights.Normal, 0.75, 4));

        if (maddeler && marka is not null)
        {
            var liste = new StackPanel { Margin = new Thickness(0, 28, 0, 0) };
            foreach (var madde in marka.GirisMaddeleri)
            {
                // Items use "icon|text" and are split at the first bar only. For example,
                // "onay|Hızlı | kolay" gives icon "onay" and text "Hızlı | kolay". Without a bar,
                // the whole item is the text and the icon name is empty.
                var parca = madde.Split('|', 2);
                var ikon = parca.Length > 1 ? parca[0] : "";
                var metin = parca.Length > 1 ? parca[1] : parca[0];
                var satir = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
                var simge = Simge(ikon, 15);
                // A fixed icon width lines up the text of every row.
                simge.Width = 28;
                DockPanel.SetDock(simge, Dock.Left);
                satir.Children.Add(simge);
                satir.Children.Add(Yazi(metin, 14, FontWeights.Normal, 0.95));
                liste.Children.Add(satir);
            }
            ust.Children.Add(liste);
        }
        DockPanel.SetDock(ust, Dock.Top);
        dock.Children.Add(ust);

        if (!string.IsNullOrWhiteSpace(marka?.Surum))
        {
            var surum = Yazi("Sürüm " + marka!.Surum, 11, FontWeights.Normal, 0.7);
            DockPanel.SetDock(surum, Dock.Bottom);
            dock.Children.Add(surum);
        }

        return new Border
        {
            Background = new SolidColorBrush(KabukAraclari.Vurgu(marka)),
            Padding = new Thickness(36, 40, 36, 24),
            Child = dock,
        };
    }

    static FrameworkElement Simge(string? ad, double boyut)
    {
        var simge = Simgeler.Olustur(ad, boyut);
        simge.HorizontalAlignment = HorizontalAlignment.Left;
        // Sets the inherited foreground to white so that icon content drawn with the foreground
        // appears white on the brand colour.
        TextElement.SetForeground(simge, Brushes.White);
        return simge;
    }

    /// <summary>
    /// Opacity dims secondary lines against the panel colour, and ust is the top margin above the
    /// line.
    /// </summary>
    static TextBlock Yazi(string metin, double boyut, FontWeight kalinlik, double opaklik, double ust = 0) => new()
    {
        Text = metin,
        FontSize = boyut,
        FontWeight = kalinlik,
        Foreground = Brushes.White,
        Opacity = opaklik,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, ust, 0, 0),
    };
}
