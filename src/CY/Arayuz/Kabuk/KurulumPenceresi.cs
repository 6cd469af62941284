/*
 * Shows the first-run window when the database has no users. It either saves the organisation name
 * and creates the first administrator, or swaps the empty database file for a freshly built demo
 * database. Both paths try to log in and set DialogResult to true only when the login succeeds;
 * otherwise the window stays open with a message. The demo path disposes the original Uygulama and
 * replaces it. Callers must therefore read the Uygulama property after the dialog closes, not keep
 * the instance they passed in.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>İlk kurulum: kurum adı ve ilk yönetici hesabı; ya da demo verisiyle başlama.</summary>
internal sealed class KurulumPenceresi : Window
{
    /// <summary>Demo yönetici e-postası.</summary>
    public const string DemoEposta = "yonetici@demo.example";
    /// <summary>Demo yönetici parolası.</summary>
    public const string DemoSifre = "demo1234";

    readonly ArayuzSektoru sektor;
    /// <summary>
    /// Path of the main database file. The demo path deletes this file together with its -wal, -shm
    /// and -journal companions.
    /// </summary>
    readonly string dbYolu;
    readonly MetinAlani firma;
    readonly MetinAlani ad;
    readonly MetinAlani eposta;
    readonly PasswordBox sifre = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly TextBlock hata = KabukAraclari.HataYazisi();

    /// <summary>Açık veritabanı (demo seçilirse yenisiyle değişir).</summary>
    public Uygulama Uygulama { get; private set; }

    /// <summary>Pencereyi kurar; kurulum ve giriş tamamlanınca DialogResult true olur.</summary>
    public KurulumPenceresi(ArayuzSektoru sektor, Uygulama app, string dbYolu)
    {
        this.sektor = sektor;
        this.dbYolu = dbYolu;
        Uygulama = app;
        // When Marka is null the title starts directly with the separator.
        Title = (sektor.Marka?.Ad ?? "") + " — Kurulum";
        Width = 960;
        Height = 660;
        MinWidth = 780;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        firma = UiFactory.Metin(sektor.FirmaEtiketi + " *", "", sektor.FirmaOrnegi);
        ad = UiFactory.Metin("Ad soyad *", "");
        eposta = UiFactory.Metin("E-posta *", "");
        var kur = UiFactory.Buton("Kur ve başla", "ana", "onay", Kur);
        kur.HorizontalAlignment = HorizontalAlignment.Left;
        var demo = UiFactory.Buton("Demo verisiyle başla", "ikincil", "yildiz", DemoIleBasla);
        demo.HorizontalAlignment = HorizontalAlignment.Left;

        var form = UiFactory.Dikey(12,
            UiFactory.Yazi("Kurulum", false, 24, true),
            UiFactory.Yazi("Kurumunuzun adını ve ilk yönetici hesabını girin.", true, 13, false, true),
            firma,
            UiFactory.Yazi("İlk yönetici", false, 14, true),
            ad,
            eposta,
            UiFactory.Dikey(4, KabukAraclari.Etiket("Parola *"), sifre),
            hata,
            kur,
            UiFactory.Yazi("ya da", true, 12),
            demo,
            UiFactory.Yazi("Örnek verilerle dolu bir kurum kurulur. Demo hesabı: " + DemoEposta + " / " + DemoSifre, true, 12, false, true));
        form.Margin = new Thickness(48, 28, 48, 28);
        form.MaxWidth = 480;

        var kok = new Grid();
        // The brand panel sits in a fixed 380-unit column. The form takes the remaining width and
        // scrolls vertically when the window is short.
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var marka = MarkaPaneli.Olustur(sektor, false);
        var kaydirici = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = form };
        Grid.SetColumn(marka, 0);
        Grid.SetColumn(kaydirici, 1);
        kok.Children.Add(marka);
        kok.Children.Add(kaydirici);
        Content = kok;
    }

    void Kur()
    {
        // All four inputs are required. The text fields are trimmed after null becomes empty; the
        // password is only checked for length.
        var firmaAdi = (firma.Deger ?? "").Trim();
        var adSoyad = (ad.Deger ?? "").Trim();
        var posta = (eposta.Deger ?? "").Trim();
        if (firmaAdi.Length == 0 || adSoyad.Length == 0 || posta.Length == 0 || sifre.Password.Length == 0)
        {
            KabukAraclari.HataYaz(hata, "Tüm alanları doldurun.");
            return;
        }
        try
        {
            // The setting is written before the user is created. If KullaniciOlustur then throws a
            // Hata, firma_adi remains saved and the message is shown in the form.
            Uygulama.AyarYaz("firma_adi", firmaAdi);
            // The first account is created with role "yonetici" and the administrator flag set.
            Uygulama.KullaniciOlustur(adSoyad, posta, sifre.Password, "yonetici", yonetici: true);
            // Logs in with the credentials just entered. Setting DialogResult closes the modal
            // dialog and reports success to ShowDialog.
            if (!Uygulama.Kimlik.GirisYap(posta, sifre.Password))
            {
                KabukAraclari.HataYaz(hata, "Hesap oluşturuldu ama giriş yapılamadı.");
                return;
            }
            DialogResult = true;
        }
        catch (Hata h)
        {
            // Only Hata is caught here. Other exception types leave this method.
            KabukAraclari.HataYaz(hata, h.Message);
        }
    }

    void DemoIleBasla()
    {
        // Shows the wait cursor for the whole rebuild. The finally block resets it on every path.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The demo needs a fresh file: close the empty database and delete it first.
            Uygulama.Dispose();
            // Pooled SQLite connections can keep the file open even after Dispose. Clearing the
            // pools lets the deletes below succeed.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // The empty suffix is the main file. The others are SQLite's write-ahead log,
            // shared-memory and rollback-journal files.
            foreach (var ek in new[] { "", "-wal", "-shm", "-journal" })
                if (File.Exists(dbYolu + ek)) File.Delete(dbYolu + ek);
            // Builds a new demo database at the same path, with the demo administrator
            // credentials.
            Uygulama = Baslat.DemoKur(sektor, dbYolu, DemoEposta, DemoSifre);
            if (!Uygulama.Kimlik.GirisYap(DemoEposta, DemoSifre))
            {
                KabukAraclari.HataYaz(hata, "Demo kuruldu ama giriş yapılamadı.");
                return;
            }
            DialogResult = true;
        }
        catch (Exception ex) when (ex is Hata or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            KabukAraclari.HataYaz(hata, "Demo kurulamadı: " + ex.Message);
            // The previous instance is already disposed, so a new one is opened on the same path
            // and the window can continue after the error message.
            Uygulama = Baslat.UygulamaAc(sektor, dbYolu);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }
}
