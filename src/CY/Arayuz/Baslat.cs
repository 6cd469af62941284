/*
 * Picks the program's mode from the command-line arguments and supplies the shared steps for
 * opening a database with the sector's definition and behaviours. DemoKur builds on UygulamaAc: it
 * deletes any existing file and seeds the new one inside a single Db.Islem call. TestleriCalistir
 * builds one seeded template through DemoKur and then gives each test its own copy of it, so every
 * test starts from identical data and never sees another test's changes. The temporary folder
 * holding the template and the copies is deleted at the end, whether the tests passed or failed.
 */
using System.IO;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Programın başlangıcı: masaüstü, öz test ya da ekran görüntüleri.</summary>
public static class Baslat
{
    /// <summary>Argümanlara göre kipi seçer; çıkış kodu döner.</summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        // "--test" is recognised only as the first argument. "--ekran" also needs a second
        // argument, which is passed on as is. A lone "--ekran" falls through to the desktop mode.
        if (args.Length > 0 && args[0] == "--test") return TestleriCalistir(sektor, Console.Out);
        if (args.Length > 1 && args[0] == "--ekran") return Masaustu.EkranlariCiz(sektor, args[1]);
        return Masaustu.Calistir(sektor);
    }

    /// <summary>Kurumun varsayılan veritabanı dosyası (yerel uygulama verisi altında).</summary>
    public static string VarsayilanDbYolu(ArayuzSektoru sektor)
    {
        // Falls back to "Uygulama" when Marka is null or its AsciiAd is null or empty. The folder
        // and the lowercased file name both come from this value, so AsciiAd "Okul" gives
        // LocalApplicationData\Okul\okul.db.
        var ad = sektor.Marka?.AsciiAd is { Length: > 0 } a ? a : "Uygulama";
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ad, ad.ToLowerInvariant() + ".db");
    }

    /// <summary>Sektörün tanımı ve davranışlarıyla veritabanını açar.</summary>
    public static Uygulama UygulamaAc(ArayuzSektoru sektor, string dbYolu)
    {
        var d = new Davranis();
        // The sector fills the behaviours before Uygulama is constructed, so they are already in
        // place when the database opens.
        sektor.Davranislar(d);
        return new Uygulama(dbYolu, sektor.TanimJson, d);
    }

    /// <summary>Taze veritabanına demo verisini kurar: kurum adı, yönetici hesabı, oturumsuz demo yükleyiciler.</summary>
    public static Uygulama DemoKur(ArayuzSektoru sektor, string dbYolu, string yoneticiEposta = "yonetici@demo.example", string yoneticiSifre = "demo1234")
    {
        // Deleting first means the demo always starts from an empty database, never from leftover
        // data.
        if (File.Exists(dbYolu)) File.Delete(dbYolu);
        var app = UygulamaAc(sektor, dbYolu);
        app.Db.Islem(() =>
        {
            app.AyarYaz("firma_adi", sektor.DemoFirmaAdi);
            app.KullaniciOlustur("Demo Yönetici", yoneticiEposta, yoneticiSifre, "yonetici", true);
            // Signs out after creating the administrator, so the demo loaders that follow run with
            // no signed-in user.
            app.Kimlik.Cikis();
            foreach (var yukle in app.Davranis.DemoYukleyiciler) yukle(app);
        });
        return app;
    }

    /// <summary>Öz testleri, her biri taze demo veritabanının kopyasında çalıştırır; "N passed, N failed" ile kapanır.</summary>
    public static int TestleriCalistir(ArayuzSektoru sektor, TextWriter cikti)
    {
        var klasor = Path.Combine(Path.GetTempPath(), "kr-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        try
        {
            var sablon = Path.Combine(klasor, "demo.db");
            List<(string Ad, Action<Uygulama> Govde)> testler;
            // The demo app is disposed before any copying starts, so the template file is closed
            // by then; only its test list is kept.
            using (var demo = DemoKur(sektor, sablon)) testler = demo.Davranis.Testler;
            int gecen = 0, kalan = 0;
            for (int i = 0; i < testler.Count; i++)
            {
                var dosya = Path.Combine(klasor, $"test-{i}.db");
                // The index in the file name keeps each test's copy distinct within the folder.
                File.Copy(sablon, dosya);
                using var app = UygulamaAc(sektor, dosya);
                // Anything a test exports is written into the temporary folder and is removed
                // along with it.
                app.DisaAktarmaKlasoru = klasor;
                try
                {
                    testler[i].Govde(app);
                    gecen++;
                    cikti.WriteLine("PASS " + testler[i].Ad);
                }
                catch (Exception ex)
                {
                    kalan++;
                    cikti.WriteLine($"FAIL {testler[i].Ad}: {ex.GetType().Name}: {ex.Message}");
                }
            }
            cikti.WriteLine($"{gecen} passed, {kalan} failed");
            // The exit code is 0 only when no test failed, including the case where there are no
            // tests at all.
            return kalan == 0 ? 0 : 1;
        }
        finally
        {
            // An IOException during cleanup is swallowed, so it neither changes the exit code nor
            // hides an exception from the try block.
            try { Directory.Delete(klasor, true); } catch (IOException) { }
        }
    }
}
