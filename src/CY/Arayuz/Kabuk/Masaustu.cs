/*
 * Entry points for the WPF desktop shell. Calistir creates the Application, applies the theme,
 * opens the database, and shows setup when there are no users or login otherwise. It then
 * alternates the main window and the login window until the user leaves without logging out.
 * EkranlariCiz builds a temporary demo database, shows the main window off-screen, and renders
 * each sector screen scenario to a PNG file, printing each path.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>WPF masaüstü kabuğu.</summary>
public static class Masaustu
{
    /// <summary>Pencereli programı çalıştırır.</summary>
    public static int Calistir(ArayuzSektoru sektor)
    {
        // Explicit shutdown keeps the closing of each modal window from ending the application.
        // Both methods call Shutdown themselves.
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Tema.Uygula(wpf.Resources, sektor.Marka);
        // Unhandled exceptions on the UI thread show a message box and are marked handled, so the
        // program keeps running.
        wpf.Dispatcher.UnhandledException += (_, e) =>
        {
            MessageBox.Show("Beklenmeyen hata: " + e.Exception.Message, sektor.Marka?.Ad ?? "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };
        Ileti.Acici = KabukAraclari.DosyaAc;

        var dbYolu = Baslat.VarsayilanDbYolu(sektor);
        Uygulama app;
        try
        {
            var klasor = Path.GetDirectoryName(dbYolu);
            // GetDirectoryName can return an empty or null directory for a bare file name. The
            // folder is created only when there is one.
            if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
            app = Baslat.UygulamaAc(sektor, dbYolu);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Veritabanı açılamadı:\n" + dbYolu + "\n\n" + ex.Message, sektor.Marka?.Ad ?? "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            wpf.Shutdown();
            // Returns exit code 1 when the database cannot be opened.
            return 1;
        }

        try
        {
            bool girdi;
            // No users means a first run, so the setup window is shown instead of login.
            if (app.Kullanicilar().Count == 0)
            {
                var kurulum = new KurulumPenceresi(sektor, app, dbYolu);
                girdi = kurulum.ShowDialog() == true;
                // The demo path may have replaced the instance, so the returned one is used from
                // here on and is the one disposed in the finally block.
                app = kurulum.Uygulama;
            }
            else
            {
                girdi = new GirisPenceresi(sektor, app).ShowDialog() == true;
            }

            // Each pass shows the main window modally. The loop ends unless CikisIstendi is set;
            // on logout the session is cleared and login is shown again, and cancelling login ends
            // the loop.
            while (girdi)
            {
                var ana = new AnaPencere(sektor, app);
                ana.ShowDialog();
                if (!ana.CikisIstendi) break;
                app.Kimlik.Cikis();
                girdi = new GirisPenceresi(sektor, app).ShowDialog() == true;
            }
        }
        finally
        {
            app.Dispose();
            wpf.Shutdown();
        }
        return 0;
    }

    /// <summary>Ekran senaryolarını PNG olarak çizer.</summary>
    public static int EkranlariCiz(ArayuzSektoru sektor, string klasor)
    {
        const int genislik = 1280, yukseklik = 860;
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Tema.Uygula(wpf.Resources, sektor.Marka);
        Directory.CreateDirectory(klasor);
        // A unique temporary folder per run holds the demo database and exports. It is deleted in
        // the finally block.
        var gecici = Path.Combine(Path.GetTempPath(), "ekran-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(gecici);
        try
        {
            using var app = Baslat.DemoKur(sektor, Path.Combine(gecici, "demo.db"), KurulumPenceresi.DemoEposta, KurulumPenceresi.DemoSifre);
            // Export output goes inside the temporary folder, so files written while rendering are
            // deleted with it.
            app.DisaAktarmaKlasoru = Path.Combine(gecici, "disa");
            app.Kimlik.GirisYap(KurulumPenceresi.DemoEposta, KurulumPenceresi.DemoSifre);

            // Borderless, not activated, not in the taskbar, and placed far off-screen, so it lays
            // out without appearing. The fixed size matches the bitmap size.
            var pencere = new AnaPencere(sektor, app)
            {
                Width = genislik,
                Height = yukseklik,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000,
                Top = -20000,
            };
            pencere.Show();
            try
            {
                foreach (var s in sektor.EkranSenaryolari(app).ToList())
                {
                    // Only targets beginning with "s:" are handled. Others are reported on the
                    // error stream and skipped, and the prefix is removed before the page name is
                    // passed to SayfaGoster.
                    if (!s.Hedef.StartsWith("s:", StringComparison.Ordinal))
                    {
                        Console.Error.WriteLine(s.Ad + ": bilinmeyen hedef " + s.Hedef);
                        continue;
                    }
                    var b = s.Parametreler is null ? new SayfaBaglami() : new SayfaBaglami(s.Parametreler);
                    pencere.Kabuk.SayfaGoster(s.Hedef[2..], b);
                    // Waits for queued layout and rendering to finish so the page is drawn before
                    // it is captured.
                    Bekle();
                    var yol = Path.Combine(klasor, s.Ad + ".png");
                    PngYaz(pencere.Kabuk, genislik, yukseklik, yol);
                    Console.WriteLine(yol);
                }
            }
            finally
            {
                pencere.Close();
            }
        }
        finally
        {
            // Clears pooled SQLite connections so the database file can be deleted. Delete
            // failures from I/O or access errors are ignored.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try
            {
                Directory.Delete(gecici, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            wpf.Shutdown();
        }
        return 0;
    }

    /// <summary>Kuyruktaki yerleşim ve çizim işleri bitene dek bekler.</summary>
    static void Bekle() => Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);

    static void PngYaz(FrameworkElement oge, int genislik, int yukseklik, string yol)
    {
        // Measure and Arrange at the target size force the shell to exactly the bitmap size. At 96
        // DPI each unit is one pixel, so 1280×860 gives a 1280×860 image.
        oge.Measure(new Size(genislik, yukseklik));
        oge.Arrange(new Rect(0, 0, genislik, yukseklik));
        oge.UpdateLayout();
        var resim = new RenderTargetBitmap(genislik, yukseklik, 96, 96, PixelFormats.Pbgra32);
        resim.Render(oge);
        var kodlayici = new PngBitmapEncoder();
        kodlayici.Frames.Add(BitmapFrame.Create(resim));
        using var akis = File.Create(yol);
        kodlayici.Save(akis);
    }
}
