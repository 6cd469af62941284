using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CY.Arayuz;

/// <summary>28 simge adı: Segoe Fluent Icons / Segoe MDL2 Assets glifleri, "para" için ₺, "hedef" ve "alev" için küçük çizimler.</summary>
internal static class Simgeler
{
    private static readonly FontFamily IkonYazisi = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    // Segoe MDL2 Assets kod noktaları (Segoe Fluent Icons aynı noktaları taşır).
    private static readonly Dictionary<string, char> Glifler = new()
    {
        ["belge"] = '\uE8A5',        // Document
        ["cuzdan"] = '\uE8C7',       // PaymentCard
        ["ekle"] = '\uE710',         // Add
        ["filtre"] = '\uE71C',       // Filter
        ["geri"] = '\uE72B',         // Back
        ["grafik"] = '\uE9D2',       // AreaChart
        ["hesap"] = '\uE8EF',        // Calculator
        ["ileri"] = '\uE72A',        // Forward
        ["indir"] = '\uE896',        // Download
        ["kalkan"] = '\uEA18',       // Shield
        ["kaydet"] = '\uE74E',       // Save
        ["kep"] = '\uE7BE',          // Education
        ["kullanicilar"] = '\uE716', // People
        ["liste"] = '\uEA37',        // List
        ["mesaj"] = '\uE8BD',        // Message
        ["muzik"] = '\uE8D6',        // Audio
        ["onay"] = '\uE8FB',         // Accept
        ["takvim"] = '\uE787',       // Calendar
        ["tik"] = '\uE73E',          // CheckMark
        ["uyari"] = '\uE7BA',        // Warning
        ["whatsapp"] = '\uE8F2',     // ChatBubbles
        ["yazdir"] = '\uE749',       // Print
        ["yenile"] = '\uE72C',       // Refresh
        ["yildiz"] = '\uE735',       // FavoriteStarFill
        ["yukle"] = '\uE898',        // Upload
    };

    /// <summary>Simgeyi çizer; rengi üstteki yazı renginden (TextElement.Foreground) alır. Bilinmeyen ad küçük bir nokta olur.</summary>
    internal static FrameworkElement Olustur(string? ad, double boyut)
    {
        switch (ad)
        {
            case "para":
                return new TextBlock { Text = "₺", FontSize = boyut * 1.05, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            case "hedef":
                return Hedef(boyut);
            case "alev":
                return Alev(boyut);
        }

        var yazi = new TextBlock { FontSize = boyut, FontWeight = FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        if (ad is not null && Glifler.TryGetValue(ad, out var glif))
        {
            yazi.Text = glif.ToString();
            yazi.FontFamily = IkonYazisi;
        }
        else
        {
            yazi.Text = "•";
        }

        return yazi;
    }

    // İç içe üç halka.
    private static FrameworkElement Hedef(double boyut)
    {
        var kutu = new Grid { Width = boyut, Height = boyut, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var kalinlik = Math.Max(1, boyut / 10);
        foreach (var (oran, dolu) in new[] { (0.92, false), (0.55, false), (0.2, true) })
        {
            var halka = new Ellipse { Width = boyut * oran, Height = boyut * oran, StrokeThickness = dolu ? 0 : kalinlik };
            Renklendir(halka, dolu ? Shape.FillProperty : Shape.StrokeProperty);
            kutu.Children.Add(halka);
        }

        return kutu;
    }

    // Dış alev ve içi boş küçük alev (EvenOdd dolgu).
    private static FrameworkElement Alev(double boyut)
    {
        var yol = new Path
        {
            Data = Geometry.Parse("M12,2 C12,2 5,9.5 5,14.5 A7,7 0 0 0 19,14.5 C19,9.5 12,2 12,2 Z M12,21 A3,3 0 0 1 9,18 C9,15.5 12,12.5 12,12.5 C12,12.5 15,15.5 15,18 A3,3 0 0 1 12,21 Z"),
            Stretch = Stretch.Uniform,
            Width = boyut * 0.9,
            Height = boyut * 0.9,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Renklendir(yol, Shape.FillProperty);
        return yol;
    }

    private static void Renklendir(Shape sekil, DependencyProperty ozellik) =>
        sekil.SetBinding(ozellik, new Binding { Path = new PropertyPath(TextElement.ForegroundProperty), RelativeSource = RelativeSource.Self });
}
