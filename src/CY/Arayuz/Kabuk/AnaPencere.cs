using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Ana pencere: kabuk alanını taşır; çıkış istenirse kapanır.</summary>
internal sealed class AnaPencere : Window
{
    /// <summary>Pencerenin içi.</summary>
    public KabukAlani Kabuk { get; }
    /// <summary>Pencere kullanıcı çıkışıyla mı kapandı.</summary>
    public bool CikisIstendi { get; private set; }

    /// <summary>Oturum açmış kullanıcı için ana pencere.</summary>
    public AnaPencere(ArayuzSektoru sektor, Uygulama app)
    {
        var firma = app.Ayar("firma_adi");
        Title = (sektor.Marka?.Ad ?? "") + (string.IsNullOrWhiteSpace(firma) ? "" : " — " + firma);
        Width = 1320;
        Height = 860;
        MinWidth = 960;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Kabuk = new KabukAlani(sektor, app);
        Kabuk.CikisIstendi += () =>
        {
            CikisIstendi = true;
            Close();
        };
        Content = Kabuk;
        Closed += (_, _) => Kabuk.Birak();
    }
}
