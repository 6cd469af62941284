/*
 * Login dialog with the brand panel in a fixed 380-pixel left column and, on the right, the title,
 * the optional sector line and company name, and the e-mail and password inputs. GirisYap requires
 * both inputs to be non-empty, then asks app.Kimlik.GirisYap. On success it closes the dialog with
 * DialogResult true; on any failure it shows an error and clears the password. Enter pressed
 * anywhere in the window runs the same attempt as the button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Giriş penceresi: marka, giriş başlığı, sektör satırı, maddeler; e-posta ve parola.</summary>
internal sealed class GirisPenceresi : Window
{
    readonly Uygulama app;
    readonly MetinAlani eposta;
    readonly PasswordBox sifre = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly TextBlock hata = KabukAraclari.HataYazisi();

    /// <summary>Pencereyi kurar; başarılı girişte DialogResult true olur.</summary>
    public GirisPenceresi(ArayuzSektoru sektor, Uygulama app)
    {
        this.app = app;
        Title = (sektor.Marka?.Ad ?? "") + " — Giriş";
        Width = 940;
        Height = 600;
        MinWidth = 760;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        eposta = UiFactory.Metin("E-posta", "", "ornek@kurum.com");
        var giris = UiFactory.Buton("Giriş yap", "ana", "ileri", GirisYap);
        giris.HorizontalAlignment = HorizontalAlignment.Left;

        var firma = app.Ayar("firma_adi");
        var baslik = UiFactory.Yazi(sektor.GirisBasligi, false, 24, true, true);
        var form = UiFactory.Dikey(12,
            baslik,
            string.IsNullOrWhiteSpace(sektor.SektorSatiri) ? null : UiFactory.Yazi(sektor.SektorSatiri, true, 13, false, true),
            string.IsNullOrWhiteSpace(firma) ? null : UiFactory.Yazi(firma, false, 15, true, true),
            eposta,
            UiFactory.Dikey(4, KabukAraclari.Etiket("Parola"), sifre),
            hata,
            giris);
        form.Margin = new Thickness(48, 32, 48, 32);
        form.VerticalAlignment = VerticalAlignment.Center;
        form.MaxWidth = 460;

        var kok = new Grid();
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var marka = MarkaPaneli.Olustur(sektor, true);
        Grid.SetColumn(marka, 0);
        Grid.SetColumn(form, 1);
        kok.Children.Add(marka);
        kok.Children.Add(form);
        Content = kok;

        // Enter in any field signs in.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // The key is marked handled so that the focused control does not process Enter as
            // well.
            e.Handled = true;
            GirisYap();
        };
    }

    void GirisYap()
    {
        // The e-mail is trimmed; the password is used exactly as typed.
        var posta = (eposta.Deger ?? "").Trim();
        if (posta.Length == 0 || sifre.Password.Length == 0)
        {
            KabukAraclari.HataYaz(hata, "E-posta ve parolayı yazın.");
            return;
        }
        try
        {
            // A false result means the credentials did not match. A Hata is shown with its own
            // message instead.
            if (app.Kimlik.GirisYap(posta, sifre.Password))
            {
                DialogResult = true;
                return;
            }
            KabukAraclari.HataYaz(hata, "E-posta ya da parola hatalı.");
        }
        catch (Hata h)
        {
            KabukAraclari.HataYaz(hata, h.Message);
        }
        // Reached after both kinds of failure, so the password is cleared every time; success
        // returns before this line.
        sifre.Clear();
    }
}
