/*
 * Builds the administrator's users screen. The top card is a table of existing users with readable
 * role labels. The bottom card is a form that creates a new user. Ciz reads the user list and the
 * role definitions again on every draw. The create button checks the inputs, runs KullaniciOlustur
 * inside KayitIslemleri.Dene, and only on success shows a notice and asks the shell to redraw this
 * same screen.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kullanıcılar (yönetici): liste ve yeni kullanıcı formu (ad, e-posta, parola, rol, yönetici).</summary>
internal static class KullanicilarEkrani
{
    /// <summary>Kullanıcılar ekranı.</summary>
    public static Ekran Olustur(KabukAlani kabuk)
    {
        // The draw callback needs the Ekran it belongs to, so the variable is declared before the
        // constructor and captured by the lambda. It is assigned before any draw can run, which is
        // why ekran! is used. The last predicate always answers false, so this screen is redrawn
        // only by the explicit kabuk.Yenile call below.
        Ekran? ekran = null;
        ekran = new Ekran("kullanicilar", "Kullanıcılar", () => Ciz(kabuk, ekran!), (_, _) => false);
        return ekran;
    }

    /// <summary>
    /// Falls back to the raw role key when the role is not defined or its label is empty. For
    /// example, an unknown key "x" is shown as "x".
    /// </summary>
    static string RolEtiketi(Uygulama app, string rol) =>
        app.Tanim.Roller.TryGetValue(rol, out var rt) && rt.Etiket.Length > 0 ? rt.Etiket : rol;

    static Gorunum Ciz(KabukAlani kabuk, Ekran ekran)
    {
        var app = kabuk.App;
        var kullanicilar = app.Kullanicilar();
        var tablo = UiFactory.Tablo(
            new[] { new TabloSutunu("Ad soyad"), new TabloSutunu("E-posta"), new TabloSutunu("Rol"), new TabloSutunu("Yönetici") },
            kullanicilar.Select(u => new object?[] { u.AdSoyad, u.Eposta, RolEtiketi(app, u.Rol), u.Yonetici ? "Evet" : "Hayır" }).ToList(),
            bosMetin: "Kullanıcı yok.");

        var ad = UiFactory.Metin("Ad soyad *", "");
        var eposta = UiFactory.Metin("E-posta *", "");
        var sifre = new PasswordBox { Padding = new Thickness(6, 5, 6, 5) };
        var sifreKutusu = UiFactory.Dikey(4, KabukAraclari.Etiket("Parola *"), sifre);
        var roller = app.Tanim.Roller.Select(r => new SecimOgesi(r.Key, r.Value.Etiket.Length > 0 ? r.Value.Etiket : r.Key)).ToList();
        // With no roles defined, a single "yonetici" option is added so that roller[0] exists for
        // the default selection and for the fallback at save time.
        if (roller.Count == 0) roller.Add(new SecimOgesi("yonetici", "Yönetici"));
        var rol = UiFactory.Secim("Rol", roller, roller[0].Deger);
        var yonetici = new CheckBox { Content = "Yönetici (her şeye erişir)", Margin = new Thickness(0, 22, 0, 0) };
        var hata = KabukAraclari.HataYazisi();

        var olustur = UiFactory.Buton("Kullanıcı oluştur", "ana", "ekle", () =>
        {
            // Deger may be null, and trimming makes whitespace-only input count as empty. The
            // password is checked as typed and is not trimmed.
            var adSoyad = (ad.Deger ?? "").Trim();
            var posta = (eposta.Deger ?? "").Trim();
            if (adSoyad.Length == 0 || posta.Length == 0 || sifre.Password.Length == 0)
            {
                KabukAraclari.HataYaz(hata, "Ad soyad, e-posta ve parola gerekli.");
                return;
            }
            // Clears any earlier message before the save is attempted.
            KabukAraclari.HataYaz(hata, null);
            // When nothing is selected, the first role option is used. The notice and the redraw
            // happen only when Dene returns true.
            if (KayitIslemleri.Dene(app, () => app.KullaniciOlustur(adSoyad, posta, sifre.Password, rol.SeciliDeger ?? roller[0].Deger, yonetici.IsChecked == true)))
            {
                app.Bildir("basari", "Kullanıcı oluşturuldu: " + adSoyad);
                // The redraw rebuilds the table, so the new user and the updated count appear, and
                // it also builds a fresh, empty form.
                kabuk.Yenile(ekran);
            }
        });
        olustur.HorizontalAlignment = HorizontalAlignment.Left;

        var form = UiFactory.Dikey(12,
            UiFactory.Form((ad, AlanGenisligi.Yari), (eposta, AlanGenisligi.Yari), (sifreKutusu, AlanGenisligi.Yari),
                (rol, AlanGenisligi.Yari), (yonetici, AlanGenisligi.Yari)),
            hata,
            olustur);

        return new Gorunum
        {
            Baslik = "Kullanıcılar",
            AltBaslik = kullanicilar.Count + " kullanıcı",
            Icerik = UiFactory.Dikey(16, UiFactory.Kart(tablo, "Kullanıcılar"), UiFactory.Kart(form, "Yeni kullanıcı")),
        };
    }
}
